/*
 * Pages through the journal newest first. The command and its two parameters are built once, and
 * each call only sets their values before executing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    internal class ServerLogSelector : IDisposable
    {
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _limitParameter;
        private readonly SQLiteParameter _offsetParameter;

        public ServerLogSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = @"SELECT * FROM [server_operations] ORDER BY time_stamp DESC LIMIT @limit OFFSET @offset"
            };

            _limitParameter = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@limit" };
            _offsetParameter = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@offset" };

            _command.Parameters.Add(_limitParameter);
            _command.Parameters.Add(_offsetParameter);
        }

        public IReadOnlyList<ServerOperation> SelectRecent(int limit, int offset = 0)
        {
            // The values are set on the same parameter objects already attached to the command, so
            // no rebuilding is needed.
            _limitParameter.Value = limit;
            _offsetParameter.Value = offset;

            // All rows are read into a list before the reader is disposed, so the result does not
            // depend on the open reader.
            using (var reader = _command.ExecuteReader())
            {
                var result = new List<ServerOperation>();
                while (reader.Read())
                {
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
