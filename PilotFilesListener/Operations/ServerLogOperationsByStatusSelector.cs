/*
 * Selects journal rows whose status code is in a given set by expanding one placeholder into a
 * parameter per status. The command is created once with a template and rebuilt on each call.
 */
using System;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;

namespace PilotFilesListener.Operations
{
    internal class ServerLogOperationsByStatusSelector : IDisposable
    {
        /// <summary>
        /// {status} is not SQL. AddArrayParameters replaces it with the generated parameter names.
        /// </summary>
        private const string SelectByStatusSql = @"SELECT * FROM [server_operations] WHERE status_code IN ({status})";

        private readonly SQLiteCommand _command;

        public ServerLogOperationsByStatusSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = SelectByStatusSql
            };
        }
        
        public IReadOnlyList<ServerOperation> Select(ServerOperationStatus[] statuses)
        {
            // An empty set returns at once without querying, because the expansion would leave "IN
            // ()". A null array throws from Any.
            if (!statuses.Any())
                return Array.Empty<ServerOperation>();

            // The previous call replaced the placeholder and added parameters, so the template is
            // restored and the old parameters are cleared first. For example, two statuses produce
            // "IN (@status1,@status2)".
            _command.CommandText = SelectByStatusSql;
            _command.Parameters.Clear();
            // Statuses are cast to their int values and each bound with DbType.String.
            _command.AddArrayParameters("status", statuses.Cast<int>(), System.Data.DbType.String);

            using (var reader = _command.ExecuteReader())
            {
                var result = new List<ServerOperation>();
                while (reader.Read())
                {
                    // Each row is mapped by the shared static reader, so every selector builds
                    // ServerOperation the same way.
                    result.Add(ServerOperationSelector.Read(reader));
                }

                return result;
            }
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
