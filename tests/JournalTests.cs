/*
 * Exercises the SQLite-backed operations journal directly. A LogOperationsManager over a
 * LogOperationAdapter on a temporary file creates operations and changes their statuses. Each
 * change notifies the callback. The journal lists operations newest change first, answers cancel
 * requests by status, and on reopening turns unfinished operations into NotProcessed. Each test
 * uses a new file name, and Dispose deletes it.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using PilotFilesListener;
using PilotFilesListener.Operations;
using Xunit;

namespace PilotFilesListener.Tests
{
    public class JournalTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dbp");

        /// <summary>
        /// Counts the change notifications, so the test can check that each create and each status
        /// change reports once.
        /// </summary>
        private class CountingCallback : IBimOperationsCallback
        {
            public int Count;
            public void OnServerOperationsChanged() => Count++;
        }

        [Fact]
        public void OperationsAreWrittenAndReadBackNewestFirst()
        {
            var callback = new CountingCallback();
            using (var adapter = new LogOperationAdapter(Logger.Instance, _file))
            {
                var manager = new LogOperationsManager(adapter, callback);
                var first = manager.CreateOperation(7, "a.dwg", Guid.NewGuid(), Guid.NewGuid());
                // The pauses give the steps different times, so the order can be checked. The
                // first operation is changed last, so it comes first: a.dwg then b.dwg.
                Thread.Sleep(20);
                var second = manager.CreateOperation(7, "b.dwg", Guid.NewGuid(), Guid.NewGuid());
                Thread.Sleep(20);
                first.ChangeStatus(ServerOperationStatus.Complete);

                var recent = manager.GetRecentServerOperations(10);
                Assert.Equal(new[] { "a.dwg", "b.dwg" }, recent.Select(o => o.FileName));
                Assert.Equal(ServerOperationStatus.Complete, recent[0].Status);
                Assert.Equal(first.GetOperationId(), recent[0].Id);
                Assert.Equal(7, recent[0].UserId);
                // Limit 1 with offset 1 skips the newest entry and leaves b.dwg.
                Assert.Equal("b.dwg", manager.GetRecentServerOperations(1, 1).Single().FileName);
                // Three notifications: two creations and one status change.
                Assert.Equal(3, callback.Count);
                // A cancel request on an operation that is still open gives Canceling. On a
                // Complete one it gives back Complete unchanged.
                Assert.Equal(ServerOperationStatus.Canceling, manager.RequestCancelOperation(second.GetOperationId()));
                Assert.Equal(ServerOperationStatus.Complete, manager.RequestCancelOperation(first.GetOperationId()));
            }
        }

        [Fact]
        public void AtStartUnfinishedOperationsBecomeNotProcessed()
        {
            Guid running, done;
            using (var adapter = new LogOperationAdapter(Logger.Instance, _file))
            {
                var manager = new LogOperationsManager(adapter, new CountingCallback());
                // ChangeStatus returns the operation, so the id can be taken in the same chain.
                running = manager.CreateOperation(1, "a.dwg", Guid.NewGuid(), Guid.NewGuid()).ChangeStatus(ServerOperationStatus.Execution).GetOperationId();
                done = manager.CreateOperation(1, "b.dwg", Guid.NewGuid(), Guid.NewGuid()).ChangeStatus(ServerOperationStatus.Complete).GetOperationId();
            }

            // Reopening the same file marks the operation left in Execution as NotProcessed, while
            // the Complete one keeps its status.
            using (var adapter = new LogOperationAdapter(Logger.Instance, _file))
            {
                var manager = new LogOperationsManager(adapter, new CountingCallback());
                Assert.Equal(ServerOperationStatus.NotProcessed, manager.GetOperation(running).Status);
                Assert.Equal(ServerOperationStatus.Complete, manager.GetOperation(done).Status);
            }

            // Reads the schema version stored in the database header and compares it with the
            // value the adapter is expected to write.
            using (var connection = new DatabaseConnector().Connect(_file))
            using (var command = new SQLiteCommand("PRAGMA user_version", connection))
                Assert.Equal(20201013L, (long)command.ExecuteScalar());
        }

        public void Dispose() => File.Delete(_file);
    }
}
