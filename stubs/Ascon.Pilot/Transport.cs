// Stand-in for the server library's transport part (Ascon.Pilot.Transport): transport errors,
// the events that the stand-in server pushes to a session, and CallUtility, which turns calls on
// an interface into bytes and back.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ascon.Pilot.Transport
{
    public class TransportException : Exception
    {
        public TransportException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ProtoExceptionInfo
    {
        public string Message { get; set; }
    }

    /// <summary>One thing the server tells a session: a changeset, a custom notification, a command or a command's result.</summary>
    public class ServerEvent
    {
        public const string Changeset = "changeset", Custom = "custom", Command = "command", CommandResult = "commandResult";
        public string Kind { get; set; }
        public DChangeset ChangesetData { get; set; }
        public string Name { get; set; }
        public Guid RequestId { get; set; }
        public byte[] Data { get; set; }
        public ServerCommandResult Result { get; set; }
    }

    /// <summary>A call in bytes: the interface's name, the method's name and the arguments as JSON.</summary>
    public class CallData
    {
        public string Interface { get; set; }
        public string Method { get; set; }
        public JArray Args { get; set; }

        public static CallData Read(byte[] data) => JsonConvert.DeserializeObject<CallData>(Encoding.UTF8.GetString(data));
    }

    public static class CallUtility
    {
        /// <summary>Each call on the proxy becomes bytes handed to send; the proxy returns empty results.</summary>
        public static T CreateCallProxy<T>(Action<byte[]> send)
        {
            var proxy = DispatchProxy.Create<T, CallProxy>();
            ((CallProxy)(object)proxy).Send = send;
            ((CallProxy)(object)proxy).Interface = typeof(T).Name;
            return proxy;
        }

        public static string GetCallbackName<T>() => typeof(T).Name;

        /// <summary>Calls the method that data names on target, as the interface type declares it, and awaits it.</summary>
        public static async Task<object> InvokeAsync(Type type, object target, CallData call)
        {
            var method = new[] { type }.Concat(type.GetInterfaces()).SelectMany(t => t.GetMethods())
                .FirstOrDefault(m => m.Name == call.Method && m.GetParameters().Length == call.Args.Count)
                ?? throw new MissingMethodException(type.Name, call.Method);
            var args = method.GetParameters().Select((p, i) => call.Args[i].ToObject(p.ParameterType)).ToArray();
            object result;
            try
            {
                result = method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }

            if (!(result is Task task))
                return result;
            await task;
            return method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
        }

        public class CallProxy : DispatchProxy
        {
            internal Action<byte[]> Send;
            internal string Interface;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                var call = new CallData { Interface = Interface, Method = targetMethod.Name, Args = JArray.FromObject(args ?? new object[0]) };
                Send(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(call)));
                var type = targetMethod.ReturnType;
                if (type == typeof(Task))
                    return Task.CompletedTask;
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    var resultType = type.GetGenericArguments()[0];
                    return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(resultType)
                        .Invoke(null, new[] { resultType.IsValueType ? Activator.CreateInstance(resultType) : null });
                }
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }
    }
}

namespace Ascon.Pilot.BimConverters.Core
{
    using System.Collections.Concurrent;
    using Ascon.Pilot.Transport;

    /// <summary>
    /// Registers a command processor under its name with the server; each incoming command is
    /// turned back into a call on the handler registered for the interface it names, and the
    /// result, or the error, is sent back.
    /// </summary>
    public class RemoteCommandsApi : IRemoteCommandsApi, IServerCommandCallback
    {
        private readonly ConcurrentDictionary<string, (Type type, object handler)> _handlers = new ConcurrentDictionary<string, (Type, object)>();
        private readonly IServerCommandApi _api;

        public RemoteCommandsApi(Func<IServerCommandCallback, IServerCommandApi> getApi, string processorName)
        {
            _api = getApi(this);
            _api.RegisterServerCommand(processorName);
        }

        public void RegisterCommandHandler<T>(T handler) => _handlers[typeof(T).Name] = (typeof(T), handler);

        public void NotifyServerCommand(string name, Guid requestId, byte[] data)
        {
            Task.Run(async () =>
            {
                byte[] answer;
                var result = ServerCommandResult.Success;
                try
                {
                    var call = CallData.Read(data);
                    if (!_handlers.TryGetValue(call.Interface, out var entry))
                        throw new InvalidOperationException($"No handler for {call.Interface}");
                    var value = await CallUtility.InvokeAsync(entry.type, entry.handler, call);
                    answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, new Newtonsoft.Json.Converters.StringEnumConverter()));
                }
                catch (Exception e)
                {
                    result = ServerCommandResult.Failed;
                    answer = Encoding.UTF8.GetBytes(e.Message);
                }

                try
                {
                    _api.SendServerCommandResult(requestId, answer, result);
                }
                catch (Exception)
                {
                    // the connection is gone; the caller gets no answer
                }
            });
        }
    }
}
