using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using PilotFilesListener.Operations.UpdateScripts;
using System.Collections.Generic;
using System.Globalization;

namespace PilotFilesListener.Operations
{
	internal class DatabaseCreator
    {
        /// <summary>
        /// Логирует программу.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(DatabaseCreator));

        /// <summary>
        /// time_stamp defaults to SQLite's current UTC time with fractional seconds, so rows get it
        /// without the writer supplying a value.
        /// </summary>
        private string CreateServerLogDatabaseScript =>
            @"
            CREATE TABLE [server_operations] (
                [id] GUID PRIMARY KEY,
                [status_code] INTEGER,
                [kind_code] INTEGER,
                [file_name] TEXT,
                [file_id] GUID,
                [time_stamp] TIMESTAMP DATETIME DEFAULT(STRFTIME('%Y-%m-%d %H:%M:%f', 'NOW')),
                [user_id] INTEGER,
                [progress_value] INTEGER,
                [error] TEXT
            );
            ";

        /// <summary>
        /// The schema must exist before UpdateJournalDatabase runs, because update scripts alter
        /// the table this creates. The using block closes this connection, so callers open their
        /// own afterwards.
        /// </summary>
        public void CreateDatabase(string filename)
        {
            var connector = new DatabaseConnector();
            using (var sqLiteConnection = connector.Connect(filename))
            {
                if (!HasSchema(sqLiteConnection))
                {
                    ApplySchema(CreateServerLogDatabaseScript, sqLiteConnection);
                }

                UpdateJournalDatabase(sqLiteConnection);
            }
        }

        /// <summary>
        /// Any table in the file counts as an existing schema; the check does not look for
        /// server_operations by name.
        /// </summary>
        private bool HasSchema(SQLiteConnection connection)
        {
            using (var dataTable = connection.GetSchema("Tables"))
            {
                return dataTable.Rows.Count > 0;
            }
        }

        private void ApplySchema(string databaseScript, SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(databaseScript, connection))
            {
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
        }

        private void UpdateJournalDatabase(SQLiteConnection journalConnection)
        {
            var currentDbVersion = DatabaseVersion(journalConnection);
            var scripts = GetUpdateJournalSchema();
            using (var transaction = journalConnection.BeginTransaction())
            {
                while (scripts.ContainsKey(currentDbVersion))
                {
                    Logger.Info("Запущен скрипт обновления базы " + journalConnection.DataSource + " до версии " + currentDbVersion.ToString(CultureInfo.InvariantCulture));

                    try
                    {
                        var script = scripts[currentDbVersion];
                        script.UpdateJournal(journalConnection);
                        script.UpdatePragma(journalConnection);

                        currentDbVersion = DatabaseVersion(journalConnection);
                        Logger.Info("База " + journalConnection.DataSource + " успешно обновлена до версии " + currentDbVersion.ToString(CultureInfo.InvariantCulture));
                    }
                    catch (Exception error)
                    {
                        Logger.Fatal("При обновлении базы " + journalConnection.DataSource + " до версии " + currentDbVersion.ToString(CultureInfo.InvariantCulture) + " произошла ошибка.", error);
                        // The exception is rethrown, so Commit is skipped. Disposing the
                        // uncommitted transaction rolls back every script applied in this call.
                        throw;
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// SQLite reports user_version as 0 for a file that has never set it. System.Data.SQLite
        /// returns it as a long, hence the cast.
        /// </summary>
        private long DatabaseVersion(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand("PRAGMA user_version", connection))
            {
                return (long)command.ExecuteScalar();
            }
        }

        [SuppressMessage("Minor Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "Будет дорабатываться при реализации обновления журнала работы конвертера")]
        private static Dictionary<long, DatabaseUpdateScript> GetUpdateJournalSchema()
        {
            return new Dictionary<long, DatabaseUpdateScript>
            {
                { 0, new SJ20201013() }
            };
        }
    }
}
