/*
 * Implements the external tasks contract by building one CadFarmQueueListener from the given
 * services and forwarding every task and cancellation to it.
 */
using System;
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.ExternalTasks
{
    internal interface IExternalTasksListenersContainer
    {
        Task ProcessExternalTaskAsync(DExternalTask externalTask);
        Task CancelTaskAsync(Guid id);
    }

    public class ExternalTasksListenersContainer : IExternalTasksListenersContainer
    {
        private readonly CadFarmQueueListener _cadFarmQueueListener;

        public ExternalTasksListenersContainer(IRepeatProcessingService repeatProcessingService, ICadFarmOperationManager cadFarmManager)
        {
            _cadFarmQueueListener = new CadFarmQueueListener(repeatProcessingService, cadFarmManager);
        }

        public async Task ProcessExternalTaskAsync(DExternalTask externalTask)
        {
            // The listener throws synchronously, but inside this async method its exceptions come
            // back as a faulted task. Its bool result is discarded.
            await _cadFarmQueueListener.ExternalTaskReceivedAsync(externalTask);
        }

        public async Task CancelTaskAsync(Guid id)
        {
            await _cadFarmQueueListener.CancelReceivedAsync(id);
        }
    }
}
