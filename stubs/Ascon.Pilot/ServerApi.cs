// Stand-in for the server library's client (Ascon.Pilot.Server.Api): the APIs that the listener
// and the stand-in client call, and HttpPilotClient, which calls the stand-in document server
// over HTTP and receives its events by long polling.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using Newtonsoft.Json;

namespace Ascon.Pilot.Server.Api.Contracts
{
    public enum ServerCommandResult { Success, Failed }

    public interface IServerCallback
    {
        void NotifyChangeset(DChangeset changeset);
        void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
        void NotifyCustomNotification(string name, byte[] data);
    }

    public interface IServerCommandCallback
    {
        void NotifyServerCommand(string name, Guid requestId, byte[] data);
    }

    public interface IAuthenticationApi
    {
        void Login(string databaseName, string login, string protectedPassword, bool useWindowsAuth, int licenseCode);
    }

    public interface IServerApi
    {
        DDatabaseInfo OpenDatabase();
        DMetadata GetMetadata();
        DObject[] GetObjects(Guid[] ids);
        void Change(DChangeset changeset);
        void SendCustomNotification(string name, byte[] data);
        /// <summary>The answer comes back through IServerCallback.NotifyCommandResult.</summary>
        void InvokeServerCommand(string processorName, Guid requestId, byte[] data);
    }

    public interface IServerCommandApi
    {
        void RegisterServerCommand(string processorName);
        void SendServerCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public interface IFileArchiveApi
    {
        /// <summary>Where the file's body starts in the archive.</summary>
        long GetFilePosition(Guid fileId);
        byte[] GetFileChunk(Guid fileId, long position, int count);
        /// <summary>Writes part of a file's body before the change that adds the file is applied.</summary>
        void PutFileChunk(Guid fileId, byte[] buffer, long position);
    }

    public interface IMessagesApi { }
    public interface IMessageCallback { }
    public interface IExternalTasksAsyncApi { }

    public class NullableMessagesCallback : IMessageCallback { }
}

namespace Ascon.Pilot.Server.Api
{
    public interface IConnectionLostListener
    {
        void ConnectionLost(Exception ex = null);
    }

    public class PilotServerOfflineException : Exception
    {
        public PilotServerOfflineException(string message) : base(message) { }
    }

    public class ConnectionCredentials
    {
        public string Server { get; private set; }
        public string DatabaseName { get; private set; }
        public string Username { get; private set; }
        public string ProtectedPassword { get; private set; }
        public bool UseWindowsAuth { get; private set; }

        public static ConnectionCredentials GetConnectionCredentials(ConnectionParams connectionParams) => new ConnectionCredentials
        {
            Server = connectionParams.Server,
            DatabaseName = connectionParams.Database,
            Username = connectionParams.UserName,
            ProtectedPassword = connectionParams.Password,
            UseWindowsAuth = connectionParams.UseWindowsAuth
        };

        public string GetConnectionString() => Server.TrimEnd('/');

        public IWebProxy GetConnectionProxy() => null;
    }

    /// <summary>
    /// One session with the server. Connect opens it, Login signs in and starts the event poll;
    /// a failed poll calls ConnectionLost on the poll's thread. Connect may be called again after
    /// Disconnect or Dispose.
    /// </summary>
    public class HttpPilotClient : IDisposable, IAuthenticationApi, IServerApi, IServerCommandApi, IFileArchiveApi,
        IMessagesApi, IExternalTasksAsyncApi
    {
        private readonly string _url;
        private readonly HttpClient _http;
        private IConnectionLostListener _connectionLostListener;
        private IServerCallback _callback;
        private IServerCommandCallback _commandCallback;
        private string _session;
        private int _generation;

        public HttpPilotClient(string url, IWebProxy proxy = null, bool useCompression = false)
        {
            _url = url.TrimEnd('/');
            _http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null }) { Timeout = TimeSpan.FromSeconds(60) };
        }

        public void SetConnectionLostListener(IConnectionLostListener listener) => _connectionLostListener = listener;

        public void Connect(bool useCompression)
        {
            _session = null;
            _session = Call<string>("connect");
        }

        public IAuthenticationApi GetAuthenticationApi() => this;
        public IFileArchiveApi GetFileArchiveApi() => this;
        public IMessagesApi GetMessagesApi(IMessageCallback callback) => this;
        public IExternalTasksAsyncApi GetExternalTasksAsyncApi() => this;

        public IServerApi GetServerApi(IServerCallback callback)
        {
            if (callback != null)
                _callback = callback;
            return this;
        }

        public IServerCommandApi GetServerCommandApi(IServerCommandCallback callback)
        {
            _commandCallback = callback;
            return this;
        }

        public void Disconnect()
        {
            Interlocked.Increment(ref _generation);
            try
            {
                if (_session != null)
                    Call<object>("disconnect");
            }
            finally
            {
                _session = null;
            }
        }

        public void Dispose()
        {
            Interlocked.Increment(ref _generation);
            _session = null;
        }

        public void Login(string databaseName, string login, string protectedPassword, bool useWindowsAuth, int licenseCode)
        {
            Call<object>("login", databaseName, login, protectedPassword, useWindowsAuth, licenseCode);
            var generation = Interlocked.Increment(ref _generation);
            new Thread(() => Poll(generation)) { IsBackground = true, Name = "server events" }.Start();
        }

        public DDatabaseInfo OpenDatabase() => Call<DDatabaseInfo>("openDatabase");
        public DMetadata GetMetadata() => Call<DMetadata>("getMetadata");
        public DObject[] GetObjects(Guid[] ids) => Call<DObject[]>("getObjects", ids);
        public void Change(DChangeset changeset) => Call<object>("change", changeset);
        public void SendCustomNotification(string name, byte[] data) => Call<object>("sendCustomNotification", name, data);
        public void InvokeServerCommand(string processorName, Guid requestId, byte[] data) => Call<object>("invokeServerCommand", processorName, requestId, data);
        public void RegisterServerCommand(string processorName) => Call<object>("registerServerCommand", processorName);
        public void SendServerCommandResult(Guid requestId, byte[] data, ServerCommandResult result) => Call<object>("sendServerCommandResult", requestId, data, result);
        public long GetFilePosition(Guid fileId) => Call<long>("getFilePosition", fileId);
        public byte[] GetFileChunk(Guid fileId, long position, int count) => Call<byte[]>("getFileChunk", fileId, position, count);
        public void PutFileChunk(Guid fileId, byte[] buffer, long position) => Call<object>("putFileChunk", fileId, buffer, position);

        private void Poll(int generation)
        {
            while (generation == _generation)
            {
                List<ServerEvent> events;
                try
                {
                    events = Call<List<ServerEvent>>("events");
                }
                catch (Exception e)
                {
                    if (Interlocked.CompareExchange(ref _generation, generation + 1, generation) != generation)
                        return;
                    try
                    {
                        _connectionLostListener?.ConnectionLost(e);
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine(error.Message);
                    }
                    return;
                }

                foreach (var e in events.TakeWhile(_ => generation == _generation))
                {
                    try
                    {
                        Dispatch(e);
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine(error.Message);
                    }
                }
            }
        }

        private void Dispatch(ServerEvent e)
        {
            switch (e.Kind)
            {
                case ServerEvent.Changeset: _callback?.NotifyChangeset(e.ChangesetData); break;
                case ServerEvent.Custom: _callback?.NotifyCustomNotification(e.Name, e.Data); break;
                case ServerEvent.CommandResult: _callback?.NotifyCommandResult(e.RequestId, e.Data, e.Result); break;
                case ServerEvent.Command: _commandCallback?.NotifyServerCommand(e.Name, e.RequestId, e.Data); break;
            }
        }

        /// <summary>
        /// A server that can't be reached gives TransportException; a refused sign-in
        /// UnauthorizedAccessException; any other refusal InvalidOperationException with the server's message.
        /// </summary>
        private T Call<T>(string method, params object[] args)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/api/{method}")
            {
                Content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, "application/json")
            };
            if (_session != null)
                request.Headers.Add("X-Session", _session);
            HttpResponseMessage response;
            string body;
            try
            {
                response = _http.Send(request);
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.IO.IOException)
            {
                throw new TransportException($"The server {_url} can't be reached: {e.Message}", e);
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK: return JsonConvert.DeserializeObject<T>(body);
                case HttpStatusCode.Forbidden: throw new UnauthorizedAccessException(body);
                case HttpStatusCode.Unauthorized: throw new TransportException(body);
                default: throw new InvalidOperationException(body);
            }
        }
    }
}
