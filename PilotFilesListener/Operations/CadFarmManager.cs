/*
 * Exposes the conversion farm's operation calls as tasks. The version comes from the executing
 * assembly. Journal reads and cancellation go to the log operations manager. A repeat looks up the
 * stored operation and passes its IfcObjectId to the repeat processing service. Every method
 * finishes synchronously and returns a task that is already complete.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace PilotFilesListener.Operations
{
    internal class CadFarmManager : ICadFarmOperationManager
    {
        private readonly ILogOperationsManager _operationsManager;
        private readonly IRepeatProcessingService _repeatProcessingService;

        public CadFarmManager(ILogOperationsManager operationsManager, IRepeatProcessingService repeatProcessingService)
        {
            _operationsManager = operationsManager;
            _repeatProcessingService = repeatProcessingService;
        }

        public Task<string> GetVersion() =>
            Task.FromResult(Assembly.GetExecutingAssembly().GetName().Version.ToString());

        public Task<IReadOnlyList<ServerOperation>> GetRecentServerOperations(int limit, int offset) =>
             Task.FromResult(_operationsManager.GetRecentServerOperations(limit, offset));

        public Task RequestCancelProcessing(Guid operationId) =>
            Task.FromResult(_operationsManager.RequestCancelOperation(operationId));

        /// <summary>
        /// The returned task is complete at once. The one-argument ProcessAsync starts the repeat
        /// under a new task id, and its task is not awaited here.
        /// </summary>
        public Task RequestRepeatProcessing(Guid operationId)
        {
            var operation = _operationsManager.GetOperation(operationId);
            _repeatProcessingService.ProcessAsync(operation.IfcObjectId);
            
            return Task.CompletedTask;
        }
    }
}
