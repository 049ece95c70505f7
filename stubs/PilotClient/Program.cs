// Stand-in for the desktop client: commands a person runs against the stand-in document server,
// and through it against the listener. The server and account come from PILOT_URL,
// PILOT_DATABASE, PILOT_LOGIN and PILOT_PASSWORD (defaults: http://127.0.0.1:5080, demo, admin, admin).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.Server.Api.Contracts;
using Newtonsoft.Json;

namespace PilotClient
{
    public static class Program
    {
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

        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine(USAGE);
                return 1;
            }
            try
            {
                using (var session = new DesktopSession(Env("PILOT_URL", "http://127.0.0.1:5080"), Env("PILOT_DATABASE", "demo"), Env("PILOT_LOGIN", "admin"), Env("PILOT_PASSWORD", "admin")))
                {
                    session.Notified += (name, method) => Console.WriteLine($"notification {name}: {method}");
                    return Execute(session, args[0], args.Skip(1).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static int Execute(DesktopSession session, string command, string[] a)
        {
            switch (command)
            {
                case "upload":
                    Console.WriteLine(session.Upload(Guid.Parse(a[0]), a[1]));
                    return 0;
                case "show": return Show(session, Guid.Parse(a[0]));
                case "download":
                    var file = session.Backend.GetObject(Guid.Parse(a[0]))?.ActualFileSnapshot.Files.FirstOrDefault() ?? throw new InvalidOperationException($"Object {a[0]} has no file");
                    File.WriteAllBytes(a[1], session.Download(file));
                    Console.WriteLine($"{file.Name}: {file.Size} bytes written to {a[1]}");
                    return 0;
                case "process": return Print(session.Command<IFileOperationManager>(m => m.ProcessAsync(Guid.Parse(a[0]))));
                case "journal": return Print(session.Command<ICadFarmOperationManager>(m => m.GetRecentServerOperations(a.Length > 0 ? int.Parse(a[0]) : 20, a.Length > 1 ? int.Parse(a[1]) : 0)));
                case "version": return Print(session.Command<ICadFarmOperationManager>(m => m.GetVersion()));
                case "cancel": return Print(session.Command<ICadFarmOperationManager>(m => m.RequestCancelProcessing(Guid.Parse(a[0]))));
                case "repeat": return Print(session.Command<ICadFarmOperationManager>(m => m.RequestRepeatProcessing(Guid.Parse(a[0]))));
                case "task":
                    var task = session.ExternalTask(Enum.Parse<BimExternalTaskType>(a[0]), Guid.Parse(a[1]), a.Length > 2 ? Guid.Parse(a[2]) : Guid.NewGuid());
                    Console.WriteLine($"task {task.Id}");
                    return Print(session.Command<IExternalTasksListenersContainer>(m => m.ProcessExternalTaskAsync(task)));
                case "task-cancel": return Print(session.Command<IExternalTasksListenersContainer>(m => m.CancelTaskAsync(Guid.Parse(a[0]))));
                case "listen":
                    Console.WriteLine("Listening; Ctrl+C ends.");
                    Thread.Sleep(a.Length > 0 ? int.Parse(a[0]) * 1000 : Timeout.Infinite);
                    return 0;
                default:
                    Console.WriteLine(USAGE);
                    return 1;
            }
        }

        private static int Show(DesktopSession session, Guid id)
        {
            var obj = session.Backend.GetObject(id)?.Dto ?? throw new InvalidOperationException($"Object {id} not found");
            Console.WriteLine($"{(string)obj.Attributes.GetValueOrDefault("$Title")} ({session.Backend.GetType(obj.TypeId)?.Name}) {obj.Id}, parent {obj.ParentId}, state {obj.StateInfo.State}");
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

        private static int Print((string Text, ServerCommandResult Result) answer)
        {
            if (answer.Result != ServerCommandResult.Success)
            {
                Console.WriteLine($"failed: {answer.Text}");
                return 1;
            }
            Console.WriteLine(answer.Text == "null" ? "ok" : JsonConvert.SerializeObject(JsonConvert.DeserializeObject(answer.Text), Formatting.Indented));
            return 0;
        }
    }
}
