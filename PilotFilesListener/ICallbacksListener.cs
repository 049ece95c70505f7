/*
 * Receives server callbacks: changed object changesets, completion of an asynchronous change
 * notification, and errors tied to a Guid identity.
 */
using System;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Transport;

namespace PilotFilesListener
{
    public interface ICallbacksListener
    {
        void OnObjectsChange(DChangeset changeset);
        void OnNotifyChangeAsyncCompleted(DChangeset changeSet);
        void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception);
    }
}
