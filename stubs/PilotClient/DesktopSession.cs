// Part of the stand-in desktop client: one signed-in session with the stand-in server, which
// uploads files, sends the listener's remote commands and receives notifications.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;

namespace PilotClient
{
    /// <summary>The listener's handler of external tasks, as the listener names it.</summary>
    public interface IExternalTasksListenersContainer
    {
        Task ProcessExternalTaskAsync(DExternalTask externalTask);
        Task CancelTaskAsync(Guid id);
    }

    public class DesktopSession : IServerCallback, IDisposable
    {
        /// <summary>The name under which the listener registers its command processor.</summary>
        public const string PROCESSOR = "CAD Farm";

        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<(string, ServerCommandResult)>> _requests =
            new ConcurrentDictionary<Guid, TaskCompletionSource<(string, ServerCommandResult)>>();
        private readonly FileSystemStorageProvider _storage = new FileSystemStorageProvider(Path.Combine(Path.GetTempPath(), "pilot-client-storage"));

        public DesktopSession(string url, string database, string login, string password)
        {
            Client = new HttpPilotClient(url);
            Client.Connect(false);
            Client.GetAuthenticationApi().Login(database, login, password, false, 0);
            Api = Client.GetServerApi(this);
            Backend = new Backend(Api, null, new ChangesetUploader(Client.GetFileArchiveApi(), _storage, null), null);
        }

        public HttpPilotClient Client { get; }
        public IServerApi Api { get; }
        public Backend Backend { get; }

        /// <summary>Name and method of each custom notification received.</summary>
        public event Action<string, string> Notified;

        public Guid Upload(Guid parentId, string path)
        {
            var modifier = new Modifier(Backend);
            var id = Guid.NewGuid();
            modifier.CreateProjectFile(id, parentId, Path.GetFileName(path)).AddFile(new DocumentInfo(path, path), _storage);
            modifier.Apply();
            return id;
        }

        public byte[] Download(DFile file)
        {
            var archive = Client.GetFileArchiveApi();
            var position = archive.GetFilePosition(file.Id);
            var body = new MemoryStream();
            while (body.Length < file.Size)
                body.Write(archive.GetFileChunk(file.Id, position + body.Length, (int)Math.Min(1 << 20, file.Size - body.Length)));
            return body.ToArray();
        }

        /// <summary>An external task for an object, or, for InitServerOperation, for an operation.</summary>
        public DExternalTask ExternalTask(BimExternalTaskType type, Guid id, Guid taskId)
        {
            var isOperation = type == BimExternalTaskType.InitServerOperation;
            var data = new FileProcessInitTaskData
            {
                ExternalTaskType = type,
                OperationId = isOperation ? id : (Guid?)null,
                Change = type == BimExternalTaskType.FileProcess ? new DChange(null, Backend.GetObject(id).Dto) : null
            };
            return new DExternalTask { Id = taskId, ObjectId = isOperation ? (Guid?)null : id, TaskData = ProtoSerializer.Serialize(data) };
        }

        /// <summary>Sends one call as a server command to the listener; the answer is JSON or the error's message.</summary>
        public (string Text, ServerCommandResult Result) Command<T>(Action<T> call)
        {
            byte[] data = null;
            call(CallUtility.CreateCallProxy<T>(bytes => data = bytes));
            var requestId = Guid.NewGuid();
            var answer = _requests[requestId] = new TaskCompletionSource<(string, ServerCommandResult)>();
            Api.InvokeServerCommand(PROCESSOR, requestId, data);
            if (!answer.Task.Wait(TimeSpan.FromSeconds(60)))
                throw new TimeoutException("No answer from the listener");
            return answer.Task.Result;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            if (_requests.TryRemove(requestId, out var answer))
                answer.SetResult((Encoding.UTF8.GetString(data ?? new byte[0]), result));
        }

        public void NotifyCustomNotification(string name, byte[] data) => Notified?.Invoke(name, CallData.Read(data).Method);

        public void Dispose() => Client.Disconnect();
    }
}
