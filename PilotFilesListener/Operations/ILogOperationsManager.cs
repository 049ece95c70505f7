/*
 * Tracks server operations. Creating one returns a builder for its later updates. Cancellation can
 * be requested and checked by id, single operations fetched, and recent ones paged with offset
 * defaulting to zero.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    public interface ILogOperationsManager
    {
        IOperationBuilder CreateOperation(int creatorId, string filename, Guid ifcObjectId, Guid operationId);
        object RequestCancelOperation(Guid id);
        IReadOnlyList<ServerOperation> GetRecentServerOperations(int limit, int offset = 0);
        bool IsOperationCancellationRequested(Guid operationId);
        ServerOperation GetOperation(Guid operationId);
    }
}
