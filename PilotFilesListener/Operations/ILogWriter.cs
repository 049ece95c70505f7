/*
 * Persists the current state of a server operation.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal interface ILogWriter
    {
        void UpdateServerOperation(ServerOperation cadOperation);
    }
}
