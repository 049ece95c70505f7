/*
 * Disposable read access to the operations journal: a page of recent operations by limit and
 * offset, operations matching any of several statuses, or one operation by id.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal interface ILogDatabaseReader : IDisposable
    {
        IReadOnlyList<ServerOperation> GetRecentOperations(int limit, int offset);
        IReadOnlyList<ServerOperation> GetOperationsByStatus(ServerOperationStatus[] statuses);
        ServerOperation GetOperation(Guid operationId);
    }
}
