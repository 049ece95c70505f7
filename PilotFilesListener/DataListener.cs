/*
 * Receives server callbacks and forwards the ids of changed objects in each changeset to listeners
 * subscribed through the Notifier. Async completion and error callbacks are accepted and ignored.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Transport;

namespace PilotFilesListener
{
    internal class DataListener : IDataSource, ICallbacksListener
    {
        private readonly Notifier _objectNotifier = new Notifier();

        public void OnObjectsChange(DChangeset changeSet)
        {
            // Only the changeset's Changed ids are forwarded, and listeners are matched by those
            // ids.
            _objectNotifier.Notify(changeSet.Changed);
        }

        public void OnNotifyChangeAsyncCompleted(DChangeset changeSet)
        {
        }

        public void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception)
        {
        }

        public void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            _objectNotifier.Subscribe(ids, listener);
        }

        public void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            _objectNotifier.Unsubscribe(ids, listener);
        }
    }
}
