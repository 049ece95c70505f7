/*
 * Builds one journal-backed operations manager per call. It creates a folder named by the database
 * id under the operations log folder, opens a LogOperationAdapter on the journal file there, and
 * wraps it in a LogOperationsManager. Every adapter is remembered so that disposing the factory
 * disposes them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.Operations
{
    public class OperationManagerFactory : IOperationManagerFactory, IDisposable
    {
        private readonly HashSet<IDisposable> _disposables = new HashSet<IDisposable>();

        public ILogOperationsManager CreateOperationsManager(DDatabaseInfo dDatabaseInfo, IBimOperationsCallback bimOperationsCallback)
        {
            // CreateDirectory also succeeds when the folder already exists, returning its
            // DirectoryInfo.
            var operationsLogDirectory = Directory.CreateDirectory(Path.Combine(SpecialDirectoryProvider.LogOperationsFolder, dDatabaseInfo.DatabaseId.ToString()));
            var journalDatabaseFile = Path.Combine(operationsLogDirectory.FullName, SpecialDirectoryProvider.DATABASE_OPERATIONS_NAME);

            var logOperationAdapter = new LogOperationAdapter(Logger.Instance, journalDatabaseFile);
            // Each call creates a new adapter, so two calls for the same database open two
            // adapters on the same journal file, and both are tracked here.
            _disposables.Add(logOperationAdapter);
            return new LogOperationsManager(logOperationAdapter, bimOperationsCallback);
        }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                // The null-conditional call skips null entries.
                disposable?.Dispose();
            }
        }
    }
}
