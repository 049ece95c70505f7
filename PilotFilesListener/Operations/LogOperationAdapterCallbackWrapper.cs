/*
 * Decorates another adapter so that each operation update is followed by a change notification to
 * the callback. Reads and disposal pass straight through.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;

namespace PilotFilesListener.Operations
{
	/// <summary>
	/// Реализует обратные вызовы операций журнала.
	/// </summary>
	internal class LogOperationAdapterCallbackWrapper : ILogOperationAdapter
	{
		private readonly ILogOperationAdapter _adapter;
		private readonly IBimOperationsCallback _callback;

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="adapter">Адаптер.</param>
		/// <param name="callback">Обратный вызов.</param>
		public LogOperationAdapterCallbackWrapper(ILogOperationAdapter adapter, IBimOperationsCallback callback)
		{
			_adapter = adapter;
			_callback = callback;
		}

		public void UpdateServerOperation(ServerOperation operation)
		{
			// finally sends the notification even when the write fails, and the exception still
			// reaches the caller.
			try
			{
				_adapter.UpdateServerOperation(operation);
			}
			finally
			{
				_callback.OnServerOperationsChanged();
			}
		}

		public ILogDatabaseReader GetReader()
		{
			return _adapter.GetReader();
		}

        public void Dispose() { _adapter.Dispose(); }

    }
}
