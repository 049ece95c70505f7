/*
 * Receives server callbacks and relays changesets, async change completions and async change
 * errors to every registered listener; all other notifications are ignored. Listeners are kept in
 * a set, so registering the same one twice has no effect, and there is no way to remove one.
 * Client registers a DataListener here before building the rest of the pipeline.
 */
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using log4net;
using System;

namespace PilotFilesListener
{
    internal class ServerCallback : IServerCallback
    {
        public void RegisterListener(ICallbacksListener listener)
        {
            // A listener already in the set is not added again, so it won't be called twice for
            // one changeset.
            _listeners.Add(listener);
        }

        public void NotifyChangeset(Ascon.Pilot.DataClasses.DChangeset changeset)
        {
            // Each listener receives the same changeset instance in turn.
            foreach (var callbackListener in _listeners)
            {
                callbackListener.OnObjectsChange(changeset);
            }
        }

        public void NotifyOrganisationUnitChangeset(Ascon.Pilot.DataClasses.OrganisationUnitChangeset changeset)
        {
        }

        public void NotifyPersonChangeset(Ascon.Pilot.DataClasses.PersonChangeset changeset)
        {
        }

        public void NotifyDMetadataChangeset(Ascon.Pilot.DataClasses.DMetadataChangeset changeset)
        {
        }

        public void NotifySearchResult(Ascon.Pilot.DataClasses.DSearchResult searchResult)
        {
        }

        public void NotifyGeometrySearchResult(Ascon.Pilot.DataClasses.DGeometrySearchResult searchResult)
        {
        }

        public void NotifyDNotificationChangeset(Ascon.Pilot.DataClasses.DNotificationChangeset changeset)
        {
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
        }

        public void NotifyChangeAsyncCompleted(Ascon.Pilot.DataClasses.DChangeset changeset)
        {
            foreach (var callbackListener in _listeners)
            {
                callbackListener.OnNotifyChangeAsyncCompleted(changeset);
            }
        }

        public void NotifyChangeAsyncError(Guid identity, ProtoExceptionInfo exception)
        {
            foreach (var callbackListener in _listeners)
            {
                callbackListener.NotifyChangeAsyncError(identity, exception);
            }
        }

        public void NotifyCustomNotification(string name, byte[] data)
        {
        }

        public void NotifyAccessChangeset(Guid objectId)
        {
        }

        public void NotifySettingsChangeset(string settingKey)
        {
        }

        /// <summary>
        /// Declared after the methods that use it; field initialisers still run before any of them.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ICallbacksListener> _listeners =
            new System.Collections.Generic.HashSet<ICallbacksListener>();
    }
}
