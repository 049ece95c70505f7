/*
 * Base class for one journal schema step. Subclasses override UpdateJournal (or UpdateModelPart)
 * with their SQL, run through ExecuteSql. They then call UpdatePragma to stamp the target version
 * that DatabaseCreator reads to pick the next step.
 */
using System.Data;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;

namespace PilotFilesListener.Operations
{
    internal abstract class DatabaseUpdateScript
	{
        /// <summary>
        /// Written into user_version after the step runs. DatabaseCreator uses it as the key for
        /// the next script, so it must differ from the version this script is registered under.
        /// </summary>
        public abstract int PragmaToVersion { get; }

        public virtual void UpdateModelPart(SQLiteConnection connection)
        { }

        [SuppressMessage("Minor Code Smell", "S1133:Deprecated code should be removed", Justification = "Актуально при выбранном сценарии миграции")]
        public virtual void UpdateJournal(SQLiteConnection journalConnection)
        { }

        public void UpdatePragma(SQLiteConnection connection)
        {
			ExecuteSql(connection, $"PRAGMA user_version = {PragmaToVersion};");
        }

        protected void ExecuteSql(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
        }
    }
}
