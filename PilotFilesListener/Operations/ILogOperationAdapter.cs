/*
 * Hands out journal readers and writes operation updates, and is disposable.
 */
using System;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal interface ILogOperationAdapter : IDisposable
    {
        ILogDatabaseReader GetReader();
        void UpdateServerOperation(ServerOperation operation);
    }
}
