/*
 * Handles one change under a matched rule, tagged with the identity of its changeset.
 */
using Ascon.Pilot.DataClasses;
using System;

namespace PilotFilesListener
{
    internal interface IChangeProcessor
    {
        void Process(DChange change, DRule rule, Guid changesetDataIdentity);
    }
}
