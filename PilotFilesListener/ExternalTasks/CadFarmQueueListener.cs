/*
 * Decodes the protobuf payload of an external task and dispatches it by task type. File-init and
 * file-process tasks start repeat processing of an object. Server-operation tasks ask the cad farm
 * manager to repeat an operation by id. Cancellations are forwarded by task id. The method is not
 * async, so each check throws directly to the caller, and it returns an already-completed true
 * without waiting for the work it starts.
 */
using System.Threading.Tasks;
using Ascon.Pilot.BimConverters.Core.ExternalQueue.ExternalTask;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataClasses.RabbitMq.Interfaces;

namespace PilotFilesListener.ExternalTasks
{
    internal class CadFarmQueueListener : IExternalTasksListener
    {
        private readonly IRepeatProcessingService _repeatService;
        private readonly ICadFarmOperationManager _cadFarmManager;

        public CadFarmQueueListener(IRepeatProcessingService repeatService, ICadFarmOperationManager cadFarmManager)
        {
            _repeatService = repeatService;
            _cadFarmManager = cadFarmManager;
        }

        public Task<bool> ExternalTaskReceivedAsync(DExternalTask externalTask)
        {
            // The payload is checked before deserialization, since there is nothing to decode
            // without it.
            if (externalTask.TaskData == null)
                throw new System.ArgumentNullException(nameof(externalTask.TaskData));

            var fileTaskData = ProtoSerializer.Deserialize<FileProcessInitTaskData>(externalTask.TaskData);
            switch (fileTaskData.ExternalTaskType)
            {
                case BimExternalTaskType.InitFileProcess:
                    if (!externalTask.ObjectId.HasValue)
                        throw new System.ArgumentNullException(nameof(externalTask.ObjectId));

                    // The object id comes from the task itself, and the task id is passed along.
                    // The return value of ProcessAsync is discarded.
                    _repeatService.ProcessAsync(externalTask.ObjectId.Value, externalTask.Id);
                    break;
                case BimExternalTaskType.InitServerOperation:
                    if (!fileTaskData.OperationId.HasValue)
                        throw new System.ArgumentNullException(nameof(fileTaskData.OperationId));

                    // Here the id comes from the decoded payload, not from the task.
                    _cadFarmManager.RequestRepeatProcessing(fileTaskData.OperationId.Value);
                    break;
                case BimExternalTaskType.FileProcess:
                    if (!externalTask.ObjectId.HasValue)
                        throw new System.ArgumentNullException(nameof(externalTask.ObjectId));

                    // The processed id is that of the new state in the change carried by the
                    // payload.
                    _repeatService.ProcessAsync(fileTaskData.Change.New.Id, externalTask.Id);
                    break;
                default:
                    // Any task type other than the three handled ones is rejected.
                    throw new System.ArgumentOutOfRangeException();
            }

            return Task.FromResult(true);
        }

        public Task CancelReceivedAsync(System.Guid taskId)
        {
            // The task id is passed as is to the manager's cancellation request.
            _cadFarmManager.RequestCancelProcessing(taskId);
            return Task.CompletedTask;
        }
    }
}
