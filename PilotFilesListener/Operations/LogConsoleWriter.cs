/*
 * Prints an operation's file name and status to the console when the operation is cancelled, or
 * when it is created with no settings source.
 */
using System;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal class LogConsoleWriter : ILogWriter
    {
        public void UpdateServerOperation(ServerOperation cadOperation)
        {
            // && binds tighter than ||, so the SettingsSource test applies only to the Create
            // status.
            if (cadOperation.Status == ServerOperationStatus.Create && cadOperation.SettingsSource == Guid.Empty
                || cadOperation.Status == ServerOperationStatus.Cancelled)
            {
                Console.WriteLine($"{cadOperation.FileName} {cadOperation.Status}");
            }
        }
    }
}
