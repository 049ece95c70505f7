/*
 * Looks up one journal operation by id with a reusable parameterized command. It also provides the
 * static Read that maps the current row of any reader into a ServerOperation, which the list
 * selectors share.
 */
using System;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    internal class ServerOperationSelector : IDisposable
    {
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _idParameter;

        public ServerOperationSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = @"SELECT * FROM [server_operations] WHERE id = @id"
            };

            _idParameter = new SQLiteParameter { DbType = System.Data.DbType.Guid, ParameterName = "@id" };
            _command.Parameters.Add(_idParameter);
        }

        public ServerOperation Select(Guid operationId)
        {
            _idParameter.Value = operationId;
            using (var reader = _command.ExecuteReader())
            {
                // Null when no row matches. Only the first row is read.
                return reader.Read() ? Read(reader) : null;
            }
        }

        public void Dispose() => _command.Dispose();

        /// <summary>
        /// Columns are read by name from the current row. Status and kind pass through
        /// Convert.ToInt32 before the enum cast, and time_stamp is parsed from its text with
        /// DateTime.Parse using the current culture.
        /// </summary>
        public static ServerOperation Read(SQLiteDataReader reader)
        {
            return new ServerOperation
            {
                Id = (Guid)reader["id"],
                Status = (ServerOperationStatus)Convert.ToInt32(reader["status_code"]),
                Kind = (ServerOperationKind)Convert.ToInt32(reader["kind_code"]),
                FileName = reader["file_name"].ToString(),
                IfcObjectId = (Guid)reader["file_id"],
                TimeStampUtc = DateTime.Parse(reader["time_stamp"].ToString()),
                UserId = Convert.ToInt32(reader["user_id"]),
                ProgressValue = Convert.ToInt32(reader["progress_value"]),
                Error = reader["error"].ToString(),
                SettingsSource = reader.IsDBNull(reader.GetOrdinal("settings_source")) ? Guid.Empty : (Guid)reader["settings_source"]
            };
        }
    }
}
