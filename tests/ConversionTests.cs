/*
 * Drives the listener's work as a desktop client would, through a local PilotServer started per
 * test. The client listens with the server's settings, and a DesktopSession uploads sources and
 * sends external tasks or operation commands. The tests then poll the operations journal until
 * each operation reaches an end status, and read the result through the source's IFC_SOURCE
 * relation. The tests cover creating a result, adding a version, canceling, repeating by operation
 * id and a failing tool. Each test gets its own server, factory, client and session, and Dispose
 * releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Newtonsoft.Json;
using PilotClient;
using PilotFilesListener.Operations;
using Xunit;

namespace PilotFilesListener.Tests
{
    /// <summary>The listener's jobs as a desktop client drives them through the stand-in server.</summary>
    [Collection("listener")]
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// End statuses. WaitFor(id, Ended) returns once an operation has succeeded, failed or been
        /// canceled.
        /// </summary>
        private static readonly ServerOperationStatus[] Ended =
            { ServerOperationStatus.UploadingResultCompleted, ServerOperationStatus.HasErrors, ServerOperationStatus.CancelTaskExecution };
        private readonly StandInServer _server = new StandInServer();
        private readonly OperationManagerFactory _factory = new OperationManagerFactory();
        private readonly Client _client;
        private readonly DesktopSession _session;
        private readonly List<string> _notifications = new List<string>();

        /// <summary>
        /// The client starts listening before the session opens, so tasks the session sends find a
        /// running listener.
        /// </summary>
        public ConversionTests()
        {
            Assert.NotNull(TestEnvironment.RepositoryRoot);
            _client = StandInServer.Listener(_factory);
            _client.StartListen(_server.Settings());
            _session = _server.Session();
            // The test reads this list under the same lock, because the handler may still be
            // adding to it while the test reads.
            _session.Notified += (name, method) => { lock (_notifications) _notifications.Add(name + "." + method); };
        }

        /// <summary>
        /// Each upload goes into its own new temporary folder, so the same file name can be used
        /// again without a clash.
        /// </summary>
        private Guid Upload(string name, string content)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            File.WriteAllText(Path.Combine(dir.FullName, name), content);
            return _session.Upload(StandInServer.FolderId, Path.Combine(dir.FullName, name));
        }

        /// <summary>
        /// Every command sent this way must come back as Success, otherwise the test fails at once.
        /// </summary>
        private void Send<T>(Action<T> call) => Assert.Equal(ServerCommandResult.Success, _session.Command(call).Result);

        private void SendTask(BimExternalTaskType type, Guid id, Guid taskId) =>
            Send<IExternalTasksListenersContainer>(m => m.ProcessExternalTaskAsync(_session.ExternalTask(type, id, taskId)));

        /// <summary>
        /// Deserializes the JSON text the manager returns. Limit and offset page through the
        /// journal, newest first.
        /// </summary>
        private List<ServerOperation> Journal(int limit = 10, int offset = 0) => JsonConvert.DeserializeObject<List<ServerOperation>>(
            _session.Command<ICadFarmOperationManager>(m => m.GetRecentServerOperations(limit, offset)).Text);

        private ServerOperation WaitFor(Guid operationId, params ServerOperationStatus[] statuses)
        {
            ServerOperation operation = null;
            // The assignment inside the lambda keeps the last entry read so it can be returned. An
            // id that is not yet in the journal counts as Create, so polling goes on unless Create
            // was asked for.
            StandInServer.WaitFor(() => statuses.Contains((operation = Journal().FirstOrDefault(o => o.Id == operationId))?.Status ?? ServerOperationStatus.Create));
            return operation;
        }

        private DObject Result(Guid sourceId)
        {
            // The result object is found through the single relation named IFC_SOURCE on the
            // source. There is none when no result was uploaded.
            var relation = _session.Backend.GetObject(sourceId).Relations.Single(r => r.Name == "IFC_SOURCE");
            return _session.Backend.GetObject(relation.TargetId).Dto;
        }

        [Fact]
        public void ExternalTasksConvertToAnIfcBesideTheSourceThenAddAVersion()
        {
            var source = Upload("plan.dwg", "LINE 0 0 1 1");
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            // InitFileProcess creates the IFC object beside the source. The later FileProcess task
            // adds a version to that object.
            SendTask(BimExternalTaskType.InitFileProcess, source, first);
            Assert.Equal(ServerOperationStatus.UploadingResultCompleted, WaitFor(first, Ended).Status);

            var result = Result(source);
            Assert.Equal("plan.ifc", (string)result.Attributes["$Title"]);
            Assert.Equal(StandInServer.FolderId, result.ParentId);
            var ifc = Encoding.UTF8.GetString(_session.Download(result.ActualFileSnapshot.Files.Single()));
            // The converted file is expected to carry the SHA-256 hex of the source text, which
            // ties the output to this upload.
            Assert.Contains(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("LINE 0 0 1 1"))), ifc);

            SendTask(BimExternalTaskType.FileProcess, source, second);
            Assert.Equal(ServerOperationStatus.UploadingResultCompleted, WaitFor(second, Ended).Status);
            var updated = Result(source);
            // The second task reuses the object: the id stays the same and the first file becomes
            // the one previous snapshot.
            Assert.Equal(result.Id, updated.Id);
            Assert.Single(updated.PreviousFileSnapshots);

            // Newest first: the second task leads. With limit 1 and offset 1, the page holds only
            // the first task.
            Assert.Equal(new[] { second, first }, Journal().Select(o => o.Id));
            Assert.Equal(first, Journal(1, 1).Single().Id);
            lock (_notifications)
                Assert.Contains("IBimOperationsCallback.OnServerOperationsChanged", _notifications);
        }

        [Fact]
        public void CancelWhileConvertingUploadsNothing()
        {
            // The delay variable keeps the conversion in Execution long enough for the cancel to
            // arrive. It is cleared in finally so other tests are not slowed.
            Environment.SetEnvironmentVariable("CAD2IFC_DELAY", "3");
            try
            {
                var source = Upload("slow.dwg", "ARC 1 2 3");
                var task = Guid.NewGuid();
                SendTask(BimExternalTaskType.InitFileProcess, source, task);
                WaitFor(task, ServerOperationStatus.Execution);
                Send<IExternalTasksListenersContainer>(m => m.CancelTaskAsync(task));
                Assert.Equal(ServerOperationStatus.CancelTaskExecution, WaitFor(task, Ended).Status);
                // A canceled conversion leaves the source without a result relation.
                Assert.Empty(_session.Backend.GetObject(source).Relations);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CAD2IFC_DELAY", null);
            }
        }

        [Fact]
        public void RepeatByOperationIdConvertsAgain()
        {
            var source = Upload("repeat.dwg", "TEXT hello");
            // ProcessAsync does not return the operation id, so the test waits until the journal
            // holds exactly one entry and takes that.
            Send<IFileOperationManager>(m => m.ProcessAsync(source));
            StandInServer.WaitFor(() => Journal().Count == 1);
            var first = WaitFor(Journal().Single().Id, Ended);
            Send<ICadFarmOperationManager>(m => m.RequestRepeatProcessing(first.Id));
            StandInServer.WaitFor(() => Journal().Count == 2);
            // After the repeat, Journal()[0] is the newer operation. Its success adds a version,
            // so the result has one previous snapshot.
            Assert.Equal(ServerOperationStatus.UploadingResultCompleted, WaitFor(Journal()[0].Id, Ended).Status);
            Assert.Single(Result(source).PreviousFileSnapshots);
        }

        [Fact]
        public void FailingToolLeavesHasErrorsWithItsMessage()
        {
            // An empty source makes the tool fail. The operation must end in HasErrors with a
            // non-empty message and no result relation.
            var source = Upload("empty.dwg", "");
            var task = Guid.NewGuid();
            SendTask(BimExternalTaskType.InitFileProcess, source, task);
            var operation = WaitFor(task, Ended);
            Assert.Equal(ServerOperationStatus.HasErrors, operation.Status);
            Assert.NotEmpty(operation.Error);
            Assert.Empty(_session.Backend.GetObject(source).Relations);
        }

        /// <summary>
        /// Tears down in reverse order of set-up. The server goes last because the session and
        /// client still talk to it.
        /// </summary>
        public void Dispose()
        {
            _session.Dispose();
            _client.Dispose();
            _factory.Dispose();
            _server.Dispose();
        }
    }
}
