using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Opens a connection to a journal file; the file is created when it does not exist.
    /// </summary>
    internal class DatabaseConnector
    {
        public SQLiteConnection Connect(string filename)
        {
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = filename }.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
