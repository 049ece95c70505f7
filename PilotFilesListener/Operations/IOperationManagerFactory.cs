/*
 * Builds an operations manager for one database, wired to the given callback for BIM operation
 * events.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.Operations
{
    public interface IOperationManagerFactory
    {
        ILogOperationsManager CreateOperationsManager(DDatabaseInfo dDatabaseInfo, IBimOperationsCallback bimOperationsCallback);
    }
}
