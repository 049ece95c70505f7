using System.Data.SQLite;

namespace PilotFilesListener.Operations.UpdateScripts
{
    /// <summary>
    /// Adds the nullable settings_source column. Existing rows get NULL, which the reader maps to
    /// Guid.Empty.
    /// </summary>
    internal class SJ20201013 : DatabaseUpdateScript
    {
        private string Sql => @"ALTER TABLE [server_operations] ADD COLUMN [settings_source] GUID;";

        public override int PragmaToVersion => 20201013;

        public override void UpdateJournal(SQLiteConnection journalConnection)
        {
            ExecuteSql(journalConnection, Sql);
        }
    }
}
