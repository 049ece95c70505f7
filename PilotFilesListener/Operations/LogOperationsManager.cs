/*
 * Journal-facing operation manager. Writes go through an adapter wrapped to notify the callback,
 * while reads use the inner adapter's reader directly. On construction it marks every unfinished
 * operation left in the journal as NotProcessed. Callers then create operations, receiving a
 * builder for later status changes. They can request cancellation and poll for it by reading the
 * stored status back from the database.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PilotFilesListener.Operations
{
    internal class LogOperationsManager : ILogOperationsManager
    {
        private readonly ILogDatabaseReader _reader;
        private readonly ILogOperationAdapter _adapter;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="adapter">Адаптер взаимодействия с журналом.</param>
        /// <param name="callback">Обратный вызов.</param>
        public LogOperationsManager(ILogOperationAdapter adapter, IBimOperationsCallback callback)
        {
            _adapter = new LogOperationAdapterCallbackWrapper(adapter, callback);
            // The reader comes from the unwrapped adapter, because reads need no change
            // notification.
            _reader = adapter.GetReader();

            // Runs before any new operation is created, so only rows from an earlier run are
            // reset.
            Initialize();
        }

        public IOperationBuilder CreateOperation(int creatorId, string filename, Guid ifcObjectId, Guid operationId)
        {
            var serverOperation = new ServerOperation
            {
                Id = operationId,
                Kind = ServerOperationKind.NotFile,
                Status = ServerOperationStatus.InQueue,
                UserId = creatorId,
                FileName = filename,
                IfcObjectId = ifcObjectId
            };

            // The queued row is written, and observers notified, before the builder is returned.
            // The builder keeps updating this same object.
            _adapter.UpdateServerOperation(serverOperation);
            return new OperationBuilder(serverOperation, _adapter);
        }

        /// <summary>
        /// Finished operations keep their status and are not rewritten. Any other status becomes
        /// Canceling, and the returned object is the boxed status.
        /// </summary>
        public object RequestCancelOperation(Guid id)
        {
            var operation = _reader.GetOperation(id);
            if (operation.Status.IsCompleteStatus())
            {
                return operation.Status;
            }

            operation.Status = ServerOperationStatus.Canceling;
            _adapter.UpdateServerOperation(operation);

            return operation.Status;
        }

        public IReadOnlyList<ServerOperation> GetRecentServerOperations(int limit, int offset = 0)
        {
            return _reader.GetRecentOperations(limit, offset).ToList();
        }

        /// <summary>
        /// Cancellation is cooperative: the worker polls this, and each call queries the database.
        /// </summary>
        public bool IsOperationCancellationRequested(Guid operationId)
        {
            return _reader.GetOperation(operationId).Status == ServerOperationStatus.Canceling;
        }

        public ServerOperation GetOperation(Guid operationId)
        {
            return _reader.GetOperation(operationId);
        }

        /// <summary>
        /// Statuses that are not complete are exactly those a stopped process may have left in
        /// flight. Each matching row is rewritten as NotProcessed, and each write raises a
        /// callback.
        /// </summary>
        private void Initialize()
        {
            var statuses = Enum.GetValues(typeof(ServerOperationStatus)).Cast<ServerOperationStatus>()
                .Where(value => !value.IsCompleteStatus())
                .ToArray();

            foreach (var cadOperation in _reader.GetOperationsByStatus(statuses))
            {
                cadOperation.Status = ServerOperationStatus.NotProcessed;
                _adapter.UpdateServerOperation(cadOperation);
            }
        }
    }
}
