/*
 * Writes one debug line to the log per operation update. The fields chosen depend on the status:
 * file name and kind when queued, progress value, settings source, or just the status for
 * finishing states.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
    internal class LogFileWriter : ILogWriter
    {
        private readonly log4net.ILog _logger;

        public LogFileWriter(log4net.ILog logger)
        {
            _logger = logger;
        }

        public void UpdateServerOperation(ServerOperation cadOperation)
        {
            // Statuses with no case, such as HasErrors, produce no line, so error text is not
            // logged here.
            switch (cadOperation.Status)
            {
                case ServerOperationStatus.InQueue:
                    {
                        _logger.Debug($"{cadOperation.IfcObjectId} {cadOperation.FileName} {cadOperation.Kind}");
                        break;
                    }

                case ServerOperationStatus.Progress:
                    {
                        _logger.Debug($"{cadOperation.IfcObjectId} {cadOperation.Status} {cadOperation.ProgressValue}");
                        break;
                    }

                case ServerOperationStatus.Create:
                    {
                        _logger.Debug($"{cadOperation.IfcObjectId} {cadOperation.Status} {cadOperation.SettingsSource}");
                        break;
                    }

                case ServerOperationStatus.NotProcessed:
                case ServerOperationStatus.Cancelled:
                case ServerOperationStatus.Canceling:
                case ServerOperationStatus.Skipped:
                case ServerOperationStatus.Complete:
                    {
                        _logger.Debug($"{cadOperation.IfcObjectId} {cadOperation.Status}");
                        break;
                    }
            }
        }
    }
}
