/*
 * Wraps the journal file in two classes. The reader pools select commands over one connection. The
 * writer serializes INSERT OR REPLACE writes over its own separate connection. Each constructor
 * first runs DatabaseCreator, so a reader or writer always opens a file whose schema is created
 * and migrated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal class LogDatabaseReader : ILogDatabaseReader
    {
        private readonly SQLiteConnection _connection;
        private readonly ReadCommandPool<ServerLogSelector> _serverLogSelector;
        private readonly ReadCommandPool<ServerOperationSelector> _operationSelector;

        /// <summary>
        /// DatabaseCreator opens and closes its own connection. Only after that does this class
        /// open the long-lived one it keeps.
        /// </summary>
        public LogDatabaseReader(string filename)
        {
            var creator = new DatabaseCreator();
            creator.CreateDatabase(filename);

            var connector = new DatabaseConnector();
            _connection = connector.Connect(filename);
            // The pool's argument is ignored. Every pooled selector shares _connection and is
            // disposed with the pool.
            _serverLogSelector = new ReadCommandPool<ServerLogSelector>(p => new ServerLogSelector(_connection));
            _operationSelector = new ReadCommandPool<ServerOperationSelector>(p => new ServerOperationSelector(_connection));
        }

        public IReadOnlyList<ServerOperation> GetRecentOperations(int limit, int offset = 0)
        {
            return _serverLogSelector.ReadList(x => x.SelectRecent(limit, offset));
        }

        /// <summary>
        /// This selector is not pooled. A new one is built and disposed on each call.
        /// </summary>
        public IReadOnlyList<ServerOperation> GetOperationsByStatus(ServerOperationStatus[] statuses)
        {
            using (var selector = new ServerLogOperationsByStatusSelector(_connection))
            {
                return selector.Select(statuses);
            }
        }

        public ServerOperation GetOperation(Guid operationId)
        {
            return _operationSelector.ReadDto(x => x.Select(operationId));
        }

        /// <summary>
        /// The pools are disposed before the connection, so their commands are released while it is
        /// still open.
        /// </summary>
        public void Dispose()
        {
            _serverLogSelector.Dispose();
            _operationSelector.Dispose();
            _connection.Dispose();
        }
    }

    internal class LogDatabaseWriter : ILogDatabaseWriter
    {
        private readonly SQLiteConnection _connection;
        private readonly ServerLogUpdater _serverLogUpdater;
        /// <summary>
        /// Serializes use of the single connection and its one reused update command across
        /// threads.
        /// </summary>
        private readonly object _writeLock = new object();

        public LogDatabaseWriter(string filename)
        {
            var creator = new DatabaseCreator();
            creator.CreateDatabase(filename);

            var connector = new DatabaseConnector();
            _connection = connector.Connect(filename);
            _serverLogUpdater = new ServerLogUpdater(_connection);
        }

        /// <summary>
        /// The lock covers only starting the transaction. Commands run under it afterwards are not
        /// held by this lock.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            lock (_writeLock)
            {
                return _connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }
        }

        public void UpdateServerOperation(ServerOperation cadOperation)
        {
            lock (_writeLock)
            {
                _serverLogUpdater.Update(cadOperation);
            }
        }

        public void Dispose()
        {
            lock (_writeLock)
            {
                _serverLogUpdater.Dispose();
                _connection.Dispose();
            }
        }
    }
}
