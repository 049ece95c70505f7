/*
 * Fluent updater for one server operation: each status, error, progress or settings-source change
 * returns the builder so calls chain, and GetOperationId returns its id.
 */
using System;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    public interface IOperationBuilder
    {
        IOperationBuilder ChangeStatus(ServerOperationStatus status);
        IOperationBuilder SetErrorStatus(Exception exception);
        IOperationBuilder ChangeProgress(ServerOperationStatus status, int value);
        IOperationBuilder SetSettingsSource(Guid targetSettingsObjectId);
        Guid GetOperationId();
    }
}
