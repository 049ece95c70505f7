/*
 * Holds one ServerOperation and changes it through fluent calls. Each call except GetOperationId
 * writes the whole object back through the adapter at once. Every step is saved to the journal and
 * passed to the console, log file and callback.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System;

namespace PilotFilesListener.Operations
{
    internal class OperationBuilder : IOperationBuilder
    {
        /// <summary>
        /// The same instance is also held by whoever created it, so changes made here are visible
        /// to them.
        /// </summary>
        private readonly ServerOperation _operation;
        private readonly ILogOperationAdapter _operationsWriter;

        public OperationBuilder(ServerOperation operation, ILogOperationAdapter operationsWriter)
        {
            _operation = operation;
            _operationsWriter = operationsWriter;
        }

        public IOperationBuilder ChangeStatus(ServerOperationStatus status)
        {
            _operation.Status = status;

            Apply();
            return this;
        }

        public IOperationBuilder SetErrorStatus(Exception exception)
        {
            _operation.Status = ServerOperationStatus.HasErrors;
            // Only the exception message is kept; the stack trace and inner exceptions are
            // dropped.
            _operation.Error = exception.Message;

            Apply();
            return this;
        }

        public IOperationBuilder ChangeProgress(ServerOperationStatus status, int value)
        {
            _operation.ProgressValue = value;
            _operation.Status = status;

            Apply();
            return this;
        }

        public IOperationBuilder SetSettingsSource(Guid targetSettingsObjectId)
        {
            _operation.SettingsSource = targetSettingsObjectId;

            Apply();
            return this;
        }

        public Guid GetOperationId()
        {
            return _operation.Id;
        }

        /// <summary>
        /// Writes the full row each time, so fields set by earlier calls are kept in the journal.
        /// </summary>
        private void Apply()
        {
            _operationsWriter.UpdateServerOperation(_operation);
        }
    }
}
