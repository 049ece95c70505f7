/*
 * Decides whether a given object change is one this service can process.
 */
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener
{
    internal interface IFileProcessingService
    {
        bool CanProcessChange(INChange change);
    }
}
