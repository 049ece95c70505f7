/*
 * Fans each operation update out to three sinks, in this order: the SQLite journal, the console
 * and the log file. It also hands out a reader over the same journal file for queries.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Адаптер взаимодействия с журналом.
    /// </summary>
    internal class LogOperationAdapter : ILogOperationAdapter
    {
        private readonly ILogDatabaseWriter _databaseWriter;
        private readonly ILogWriter _consoleWriter;
        private readonly ILogWriter _fileWriter;
        private readonly ILogDatabaseReader _reader;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="logger"> Логгер.</param>
        /// <param name="filename">Имя файла базы.</param>
        public LogOperationAdapter(log4net.ILog logger, string filename)
        {
            // The writer is built first, so its DatabaseCreator run creates or migrates the file.
            // The reader's run then finds the schema in place.
            _databaseWriter = new LogDatabaseWriter(filename);
            _consoleWriter = new LogConsoleWriter();
            _fileWriter = new LogFileWriter(logger);
            _reader = new LogDatabaseReader(filename);
        }
        /// <summary>
        /// Предоставить читатель базы журнала.
        /// </summary>
        public ILogDatabaseReader GetReader()
        {
            return _reader;
        }

        public void UpdateServerOperation(ServerOperation operation)
        {
            // If the database write throws, the console and file writers are not called for this
            // update.
            _databaseWriter.UpdateServerOperation(operation);
            _consoleWriter.UpdateServerOperation(operation);
            _fileWriter.UpdateServerOperation(operation);
        }


        /// <summary>
        /// Only the database writer and reader hold connections. The console and file writers are
        /// left to the garbage collector.
        /// </summary>
        public void Dispose()
        {
            _databaseWriter?.Dispose();
            _reader?.Dispose();
        }
    }
}
