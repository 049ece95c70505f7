/*
 * Writes an operation into server_operations with one prepared INSERT OR REPLACE command. The
 * command is built once per connection, and only its parameter values are changed per call.
 * LogDatabaseWriter calls Update under its lock, and the command is released through Dispose. The
 * owner keeps the connection.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System;
using System.Data;
using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    internal class ServerLogUpdater : IDisposable
    {
        /// <summary>
        /// Reused for every write. Its parameters are stored in fields so Update can set values
        /// without looking them up by name.
        /// </summary>
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _paramId;
        private readonly SQLiteParameter _paramStatusCode;
        private readonly SQLiteParameter _paramKindCode;
        private readonly SQLiteParameter _paramFileName;
        private readonly SQLiteParameter _paramFileId;
        private readonly SQLiteParameter _paramUserId;
        private readonly SQLiteParameter _paramProgressValue;
        private readonly SQLiteParameter _paramError;
        private readonly SQLiteParameter _paramSettingsSource;

        public ServerLogUpdater(SQLiteConnection connection)
        {
            // OR REPLACE matches rows by the id primary key. It deletes the old row and inserts a
            // new one, so time_stamp, which is not in the column list, gets the current time again
            // on every update. For example, an operation queued and later marked Complete shows
            // the completion time.
            _command = new SQLiteCommand(connection)
            {
                CommandText = "INSERT OR REPLACE INTO [server_operations] (id, status_code, kind_code, file_name, file_id, user_id, progress_value, error, settings_source) VALUES (@id, @status_code, @kind_code, @file_name, @file_id, @user_id, @progress_value, @error, @settings_source)"
            };

            _paramId = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@id" };
            _paramStatusCode = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@status_code" };
            _paramKindCode = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@kind_code" };
            _paramFileName = new SQLiteParameter { DbType = DbType.String, ParameterName = "@file_name" };
            _paramFileId = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@file_id" };
            _paramUserId = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@user_id" };
            _paramError = new SQLiteParameter { DbType = DbType.String, ParameterName = "@error" };
            _paramProgressValue = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@progress_value" };
            _paramSettingsSource = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@settings_source" };

            // Parameters bind by name, so adding them in a different order from the SQL column
            // list has no effect.
            _command.Parameters.Add(_paramId);
            _command.Parameters.Add(_paramStatusCode);
            _command.Parameters.Add(_paramKindCode);
            _command.Parameters.Add(_paramFileName);
            _command.Parameters.Add(_paramFileId);
            _command.Parameters.Add(_paramUserId);
            _command.Parameters.Add(_paramError);
            _command.Parameters.Add(_paramProgressValue);
            _command.Parameters.Add(_paramSettingsSource);
        }

        /// <summary>
        /// Every column is overwritten from the object each time. A caller must pass the whole
        /// current state, not just the changed fields.
        /// </summary>
        public void Update(ServerOperation cadOperation)
        {
            _paramId.Value = cadOperation.Id;
            _paramStatusCode.Value = (int)cadOperation.Status;
            _paramKindCode.Value = (int)cadOperation.Kind;
            _paramFileName.Value = cadOperation.FileName;
            _paramFileId.Value = cadOperation.IfcObjectId;
            _paramUserId.Value = cadOperation.UserId;
            _paramProgressValue.Value = cadOperation.ProgressValue;
            _paramError.Value = cadOperation.Error;
            _paramSettingsSource.Value = cadOperation.SettingsSource;

            _command.ExecuteNonQuery();
        }

        /// <summary>
        /// Only the command is disposed; the connection belongs to the caller.
        /// </summary>
        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
