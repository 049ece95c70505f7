// Stand-in for the desktop client: commands a person runs against the stand-in document server,
// and through it against the listener. The server and account come from PILOT_URL,
// PILOT_DATABASE, PILOT_LOGIN and PILOT_PASSWORD (defaults: http://127.0.0.1:5080, demo, admin, admin).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Newtonsoft.Json;

namespace PilotClient
{
    /// <summary>The listener's handler of external tasks, as the listener names it.</summary>
    public interface IExternalTasksListenersContainer
    {
        Task ProcessExternalTaskAsync(DExternalTask externalTask);
        Task CancelTaskAsync(Guid id);
    }

    public class Program : IServerCallback
    {
        /// <summary>The name under which the listener registers its command processor.</summary>
        private const string PROCESSOR = "CAD Farm";
        private const string USAGE = @"commands:
  upload <parentId> <file>         upload a local file as a file object under the parent
  show <objectId>                  title, attributes, relations, children and files of an object
  download <objectId> <file>       save the object's current file
  process <objectId>               ask the listener to convert the object's file
  journal [limit] [offset]         the listener's recent operations, newest first
  version                          the listener's version
  cancel <operationId>             cancel an operation
  repeat <operationId>             process an operation's file again
  task <InitFileProcess|FileProcess> <objectId> [taskId]
  task InitServerOperation <operationId> [taskId]
                                   send an external task
  task-cancel <taskId>             cancel an external task
  listen [seconds]                 print the notifications that reach this session";

        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<(byte[] Data, ServerCommandResult Result)>> _requests =
            new ConcurrentDictionary<Guid, TaskCompletionSource<(byte[], ServerCommandResult)>>();
        private HttpPilotClient _client;
        private IServerApi _api;
        private Backend _backend;
        private readonly FileSystemStorageProvider _storage = new FileSystemStorageProvider(Path.Combine(Path.GetTempPath(), "pilot-client-storage"));

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(USAGE);
                return 1;
            }
            try
            {
                return new Program().Run(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        private int Run(string[] args)
        {
            _client = new HttpPilotClient(Env("PILOT_URL", "http://127.0.0.1:5080"));
            _client.Connect(false);
            _client.GetAuthenticationApi().Login(Env("PILOT_DATABASE", "demo"), Env("PILOT_LOGIN", "admin"), Env("PILOT_PASSWORD", "admin"), false, 0);
            _api = _client.GetServerApi(this);
            _backend = new Backend(_api, null, new ChangesetUploader(_client.GetFileArchiveApi(), _storage, null), null);
            try
            {
                return Execute(args[0], args.Skip(1).ToArray());
            }
            finally
            {
                _client.Disconnect();
            }
        }

        private int Execute(string command, string[] a)
        {
            switch (command)
            {
                case "upload": return Upload(Guid.Parse(a[0]), a[1]);
                case "show": return Show(Guid.Parse(a[0]));
                case "download": return Download(Guid.Parse(a[0]), a[1]);
                case "process": return Command<IFileOperationManager>(m => m.ProcessAsync(Guid.Parse(a[0])));
                case "journal": return Command<ICadFarmOperationManager>(m => m.GetRecentServerOperations(a.Length > 0 ? int.Parse(a[0]) : 20, a.Length > 1 ? int.Parse(a[1]) : 0));
                case "version": return Command<ICadFarmOperationManager>(m => m.GetVersion());
                case "cancel": return Command<ICadFarmOperationManager>(m => m.RequestCancelProcessing(Guid.Parse(a[0])));
                case "repeat": return Command<ICadFarmOperationManager>(m => m.RequestRepeatProcessing(Guid.Parse(a[0])));
                case "task": return Task(Enum.Parse<BimExternalTaskType>(a[0]), Guid.Parse(a[1]), a.Length > 2 ? Guid.Parse(a[2]) : Guid.NewGuid());
                case "task-cancel": return Command<IExternalTasksListenersContainer>(m => m.CancelTaskAsync(Guid.Parse(a[0])));
                case "listen":
                    Console.WriteLine("Listening; Ctrl+C ends.");
                    Thread.Sleep(a.Length > 0 ? int.Parse(a[0]) * 1000 : Timeout.Infinite);
                    return 0;
                default:
                    Console.WriteLine(USAGE);
                    return 1;
            }
        }

        private int Upload(Guid parentId, string path)
        {
            var modifier = new Modifier(_backend);
            var id = Guid.NewGuid();
            modifier.CreateProjectFile(id, parentId, Path.GetFileName(path)).AddFile(new DocumentInfo(path, path), _storage);
            modifier.Apply();
            Console.WriteLine(id);
            return 0;
        }

        private int Show(Guid id)
        {
            var obj = _backend.GetObject(id)?.Dto ?? throw new InvalidOperationException($"Object {id} not found");
            Console.WriteLine($"{(string)obj.Attributes.GetValueOrDefault("$Title")} ({_backend.GetType(obj.TypeId)?.Name}) {obj.Id}, parent {obj.ParentId}, state {obj.StateInfo.State}");
            foreach (var attribute in obj.Attributes)
                Console.WriteLine($"  attribute {attribute.Key} = {attribute.Value}");
            foreach (var relation in obj.Relations)
                Console.WriteLine($"  relation {relation.Name} ({relation.Type}) -> {relation.TargetId}");
            foreach (var child in obj.Children)
                Console.WriteLine($"  child {child.ObjectId}");
            foreach (var file in obj.ActualFileSnapshot.Files)
                Console.WriteLine($"  file {file.Name} {file.Size} bytes, by user {file.CreatorId}");
            if (obj.ActualFileSnapshot.Files.Count > 0)
                Console.WriteLine($"  versions: {obj.PreviousFileSnapshots.Count + 1}");
            return 0;
        }

        private int Download(Guid id, string path)
        {
            var file = _backend.GetObject(id)?.ActualFileSnapshot.Files.FirstOrDefault() ?? throw new InvalidOperationException($"Object {id} has no file");
            var archive = _client.GetFileArchiveApi();
            var position = archive.GetFilePosition(file.Id);
            using (var output = File.Create(path))
                for (long done = 0; done < file.Size;)
                {
                    var chunk = archive.GetFileChunk(file.Id, position + done, (int)Math.Min(1 << 20, file.Size - done));
                    output.Write(chunk);
                    done += chunk.Length;
                }
            Console.WriteLine($"{file.Name}: {file.Size} bytes written to {path}");
            return 0;
        }

        private int Task(BimExternalTaskType type, Guid id, Guid taskId)
        {
            var isOperation = type == BimExternalTaskType.InitServerOperation;
            var data = new FileProcessInitTaskData
            {
                ExternalTaskType = type,
                OperationId = isOperation ? id : (Guid?)null,
                Change = type == BimExternalTaskType.FileProcess ? new DChange(null, _backend.GetObject(id).Dto) : null
            };
            var task = new DExternalTask { Id = taskId, ObjectId = isOperation ? (Guid?)null : id, TaskData = ProtoSerializer.Serialize(data) };
            Console.WriteLine($"task {taskId}");
            return Command<IExternalTasksListenersContainer>(m => m.ProcessExternalTaskAsync(task));
        }

        /// <summary>Sends one call as a server command to the listener and prints its answer.</summary>
        private int Command<T>(Action<T> call)
        {
            byte[] data = null;
            call(CallUtility.CreateCallProxy<T>(bytes => data = bytes));
            var requestId = Guid.NewGuid();
            var answer = _requests[requestId] = new TaskCompletionSource<(byte[], ServerCommandResult)>();
            _api.InvokeServerCommand(PROCESSOR, requestId, data);
            if (!answer.Task.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("No answer from the listener");
            var (result, status) = answer.Task.Result;
            var text = Encoding.UTF8.GetString(result ?? new byte[0]);
            if (status != ServerCommandResult.Success)
            {
                Console.WriteLine($"failed: {text}");
                return 1;
            }
            Console.WriteLine(JsonConvert.SerializeObject(JsonConvert.DeserializeObject(text), Formatting.Indented));
            return 0;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            if (_requests.TryRemove(requestId, out var answer))
                answer.SetResult((data, result));
        }

        public void NotifyCustomNotification(string name, byte[] data) =>
            Console.WriteLine($"notification {name}: {CallData.Read(data).Method}");
    }
}
