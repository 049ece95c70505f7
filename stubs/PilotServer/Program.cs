// Stand-in for the document server: sessions and sign-in, database info and types, objects and
// changes, a file archive, server commands routed between sessions and custom notifications.
// Every session polls POST /api/events for what the server tells it. The data lives in memory,
// seeded from database.json beside the program (or the file given with --seed).
using System.Threading.Channels;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotServer
{
    public static class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>Builds the server; --urls binds it, --seed names the database file.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var store = new Store(Seed.Load(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "database.json")), app.Lifetime.ApplicationStopping);
            app.MapPost("/api/{method}", async (HttpContext context, string method) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                var args = string.IsNullOrEmpty(body) ? new JArray() : JArray.Parse(body);
                var session = context.Request.Headers["X-Session"].ToString();
                try
                {
                    var result = method == "events"
                        ? await store.Events(session, context.RequestAborted)
                        : store.Call(session, method, args);
                    return Results.Text(JsonConvert.SerializeObject(result), "application/json");
                }
                catch (UnauthorizedAccessException e)
                {
                    return Results.Text(e.Message, statusCode: 403);
                }
                catch (SessionException e)
                {
                    return Results.Text(e.Message, statusCode: 401);
                }
                catch (Exception e)
                {
                    return Results.Text(e.Message, statusCode: 400);
                }
            });
            return app;
        }
    }

    public class SessionException : Exception
    {
        public SessionException(string message) : base(message) { }
    }

    public class SeedUser
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
    }

    public class Seed
    {
        public Guid DatabaseId { get; set; }
        public string DatabaseName { get; set; }
        public List<SeedUser> Users { get; set; }
        public List<DType> Types { get; set; }
        public List<DObject> Objects { get; set; }

        public static Seed Load(string path) => JsonConvert.DeserializeObject<Seed>(File.ReadAllText(path));
    }

    internal class Session
    {
        public Guid Id { get; } = Guid.NewGuid();
        public SeedUser User { get; set; }
        public int LicenseCode { get; set; }
        public Channel<ServerEvent> Events { get; } = Channel.CreateUnbounded<ServerEvent>();
    }

    internal class Store
    {
        private readonly object _lock = new object();
        private readonly Seed _seed;
        private readonly Dictionary<Guid, DObject> _objects;
        private readonly Dictionary<Guid, Session> _sessions = new Dictionary<Guid, Session>();
        private readonly MemoryStream _archive = new MemoryStream();
        private readonly Dictionary<Guid, (long Start, long Length)> _files = new Dictionary<Guid, (long, long)>();
        private readonly Dictionary<Guid, MemoryStream> _pendingFiles = new Dictionary<Guid, MemoryStream>();
        private readonly Dictionary<string, Guid> _processors = new Dictionary<string, Guid>();
        private readonly Dictionary<Guid, Guid> _commandCallers = new Dictionary<Guid, Guid>();

        private readonly CancellationToken _stopping;

        public Store(Seed seed, CancellationToken stopping)
        {
            _seed = seed;
            _stopping = stopping;
            _objects = seed.Objects.ToDictionary(o => o.Id);
            foreach (var obj in seed.Objects.Where(o => _objects.ContainsKey(o.ParentId)))
                _objects[obj.ParentId].Children.Add(new DChild { ObjectId = obj.Id, TypeId = obj.TypeId });
        }

        public async Task<object> Events(string sessionId, CancellationToken aborted)
        {
            Session session;
            lock (_lock)
                session = SignedIn(sessionId);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(aborted, _stopping);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var events = new List<ServerEvent>();
            try
            {
                await session.Events.Reader.WaitToReadAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
            }
            while (session.Events.Reader.TryRead(out var e))
                events.Add(e);
            lock (_lock)
                SignedIn(sessionId);
            return events;
        }

        public object Call(string sessionId, string method, JArray args)
        {
            lock (_lock)
            {
                if (method == "connect")
                {
                    var created = new Session();
                    _sessions[created.Id] = created;
                    return created.Id.ToString();
                }

                if (method == "login")
                    return Login(Find(sessionId), (string)args[0], (string)args[1], (string)args[2], (int)args[4]);

                var session = SignedIn(sessionId);
                switch (method)
                {
                    case "disconnect":
                        _sessions.Remove(session.Id);
                        foreach (var name in _processors.Where(p => p.Value == session.Id).Select(p => p.Key).ToList())
                            _processors.Remove(name);
                        return null;
                    case "openDatabase":
                        return new DDatabaseInfo { DatabaseId = _seed.DatabaseId, DatabaseName = _seed.DatabaseName };
                    case "getMetadata":
                        return new DMetadata { Types = _seed.Types };
                    case "getObjects":
                        return args[0].ToObject<Guid[]>().Where(_objects.ContainsKey).Select(id => _objects[id]).ToArray();
                    case "change":
                        return Change(session, args[0].ToObject<DChangeset>());
                    case "sendCustomNotification":
                        foreach (var other in _sessions.Values.Where(s => s != session && s.User != null))
                            other.Events.Writer.TryWrite(new ServerEvent { Kind = ServerEvent.Custom, Name = (string)args[0], Data = args[1].ToObject<byte[]>() });
                        return null;
                    case "registerServerCommand":
                        _processors[(string)args[0]] = session.Id;
                        return null;
                    case "invokeServerCommand":
                        return InvokeCommand(session, (string)args[0], args[1].ToObject<Guid>(), args[2].ToObject<byte[]>());
                    case "sendServerCommandResult":
                        var requestId = args[0].ToObject<Guid>();
                        if (_commandCallers.Remove(requestId, out var callerId) && _sessions.TryGetValue(callerId, out var caller))
                            caller.Events.Writer.TryWrite(new ServerEvent { Kind = ServerEvent.CommandResult, RequestId = requestId, Data = args[1].ToObject<byte[]>(), Result = args[2].ToObject<ServerCommandResult>() });
                        return null;
                    case "getFilePosition":
                        return ArchivedFile(args[0].ToObject<Guid>()).Start;
                    case "getFileChunk":
                        return ReadChunk(args[0].ToObject<Guid>(), (long)args[1], (int)args[2]);
                    case "putFileChunk":
                        var fileId = args[0].ToObject<Guid>();
                        if (_files.ContainsKey(fileId))
                            throw new InvalidOperationException($"File {fileId} is already in the archive");
                        var pending = _pendingFiles.TryGetValue(fileId, out var stream) ? stream : _pendingFiles[fileId] = new MemoryStream();
                        pending.Position = (long)args[2];
                        pending.Write(args[1].ToObject<byte[]>());
                        return null;
                    default:
                        throw new InvalidOperationException($"Unknown method {method}");
                }
            }
        }

        private Session Find(string sessionId) =>
            Guid.TryParse(sessionId, out var id) && _sessions.TryGetValue(id, out var session)
                ? session
                : throw new SessionException("Unknown session");

        private Session SignedIn(string sessionId)
        {
            var session = Find(sessionId);
            return session.User != null ? session : throw new SessionException("Not signed in");
        }

        private object Login(Session session, string database, string login, string password, int licenseCode)
        {
            if (!string.Equals(database, _seed.DatabaseName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"Database '{database}' not found");
            session.User = _seed.Users.FirstOrDefault(u => u.Login == login && u.Password == password)
                           ?? throw new UnauthorizedAccessException("Invalid login or password");
            session.LicenseCode = licenseCode;
            return null;
        }

        private object InvokeCommand(Session caller, string processorName, Guid requestId, byte[] data)
        {
            if (_processors.TryGetValue(processorName, out var processorId) && _sessions.TryGetValue(processorId, out var processor))
            {
                _commandCallers[requestId] = caller.Id;
                processor.Events.Writer.TryWrite(new ServerEvent { Kind = ServerEvent.Command, Name = processorName, RequestId = requestId, Data = data });
            }
            else
            {
                caller.Events.Writer.TryWrite(new ServerEvent
                {
                    Kind = ServerEvent.CommandResult, RequestId = requestId, Result = ServerCommandResult.Failed,
                    Data = System.Text.Encoding.UTF8.GetBytes($"No command processor '{processorName}' is registered")
                });
            }
            return null;
        }

        /// <summary>
        /// Files new to the archive must have been uploaded; they are stored and stamped with the
        /// session's user. Objects are replaced whole, except their children, which the server
        /// keeps. Every session is told which objects changed.
        /// </summary>
        private object Change(Session session, DChangeset changeset)
        {
            var newFiles = changeset.Changes.SelectMany(c => c.New.ActualFileSnapshot.Files).Where(f => !_files.ContainsKey(f.Id)).ToList();
            var missing = newFiles.FirstOrDefault(f => !_pendingFiles.ContainsKey(f.Id));
            if (missing != null)
                throw new InvalidOperationException($"File {missing.Name} ({missing.Id}) was not uploaded");
            foreach (var change in changeset.Changes.Where(c => c.New.ParentId != Guid.Empty && !_objects.ContainsKey(c.New.ParentId)))
                throw new InvalidOperationException($"Parent {change.New.ParentId} of {change.New.Id} not found");

            foreach (var file in newFiles)
            {
                var body = _pendingFiles[file.Id];
                _pendingFiles.Remove(file.Id);
                _files[file.Id] = (_archive.Length, body.Length);
                _archive.Position = _archive.Length;
                body.WriteTo(_archive);
                file.Size = body.Length;
                file.CreatorId = session.User.Id;
                file.Created = DateTime.UtcNow;
            }

            var changed = new List<DChange>();
            foreach (var change in changeset.Changes)
            {
                var obj = change.New;
                if (_objects.TryGetValue(obj.Id, out var existing))
                {
                    obj.Children = existing.Children;
                    obj.CreatorId = existing.CreatorId;
                }
                else
                {
                    obj.Children = new List<DChild>();
                    obj.CreatorId = session.User.Id;
                    obj.Created = DateTime.UtcNow;
                    if (_objects.TryGetValue(obj.ParentId, out var parent))
                    {
                        parent.Children.Add(new DChild { ObjectId = obj.Id, TypeId = obj.TypeId });
                        changed.Add(new DChange(null, parent));
                    }
                }
                _objects[obj.Id] = obj;
                changed.Add(new DChange(existing, obj));
            }

            var notification = new DChangeset { Identity = changeset.Identity, Source = changeset.Source, Changes = changed };
            foreach (var other in _sessions.Values.Where(s => s.User != null))
                other.Events.Writer.TryWrite(new ServerEvent { Kind = ServerEvent.Changeset, ChangesetData = notification });
            return null;
        }

        private (long Start, long Length) ArchivedFile(Guid fileId) =>
            _files.TryGetValue(fileId, out var file) ? file : throw new InvalidOperationException($"File {fileId} is not in the archive");

        /// <summary>Reads at an archive position, which must lie within the file.</summary>
        private byte[] ReadChunk(Guid fileId, long position, int count)
        {
            var file = ArchivedFile(fileId);
            if (position < file.Start || count < 0 || position + count > file.Start + file.Length)
                throw new InvalidOperationException($"Position {position} and count {count} lie outside file {fileId}");
            var chunk = new byte[count];
            Array.Copy(_archive.GetBuffer(), position, chunk, 0, count);
            return chunk;
        }
    }
}
