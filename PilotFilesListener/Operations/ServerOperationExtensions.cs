/*
 * Complete, Error and Cancelled count as final statuses, and any other status returns false.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    public static class ServerOperationExtensions
    {
        public static bool IsCompleteStatus(this ServerOperationStatus status) => 
            status == ServerOperationStatus.Complete || status == ServerOperationStatus.Error || status == ServerOperationStatus.Cancelled;
    }
}
