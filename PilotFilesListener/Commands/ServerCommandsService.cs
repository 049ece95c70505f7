/*
 * At startup, makes sure every file extension named in the converter's rules is routed to the
 * "pilot.cadfarm.file.process" processor in the global settings. It then registers the
 * repeat-processing service, the cad farm manager and the external tasks container as remote
 * command handlers. Settings are written only for extensions whose stored processor differs.
 */
using System.Linq;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using PilotFilesListener.Converters;
using PilotFilesListener.ExternalTasks;

namespace PilotFilesListener.Commands
{
    internal class ServerCommandsService
    {
        private readonly IRemoteCommandsApi _remoteCommandsApi;
        private readonly IRepeatProcessingService _repeatProcessingService;
        private readonly ICadFarmOperationManager _cadFarmManager;
        private readonly IExternalTasksListenersContainer _externalTasksListenersContainer;
        private readonly IGlobalSettings _settingsReader;
        private readonly ICadFarmConverter _converter;

        public ServerCommandsService(IRemoteCommandsApi remoteCommandsApi, IRepeatProcessingService repeatProcessingService, ICadFarmOperationManager cadFarmManager, IExternalTasksListenersContainer externalTasksListenersContainer, IGlobalSettings settingsReader, ICadFarmConverter converter)
        {
            _remoteCommandsApi = remoteCommandsApi;
            _repeatProcessingService = repeatProcessingService;
            _cadFarmManager = cadFarmManager;
            _externalTasksListenersContainer = externalTasksListenersContainer;
            _settingsReader = settingsReader;
            _converter = converter;
        }

        public void RegisterCommands()
        {
            // Leading dots are trimmed to match the settings keys, so ".ifc" and "ifc" become one
            // key. Distinct keeps rules that share an extension from checking the same key twice.
            var fileExtensions = _converter.Rules
                .Select(r => r.FileExtension.TrimStart('.'))
                .Distinct();

            foreach (var fileExtension in fileExtensions)
            {
                var commandProcessorName = _settingsReader.GetCommandProcessor(fileExtension);
                // An unset extension returns null, which also differs, so it gets registered. Each
                // mismatch costs one settings write.
                if (commandProcessorName != "pilot.cadfarm.file.process")
                {
                    _settingsReader.RegisterCommandProcessor(fileExtension, "pilot.cadfarm.file.process");
                }
            }

            // The explicit cast decides which handler interface the repeat service is registered
            // as. It throws InvalidCastException if the instance does not implement
            // IFileOperationManager.
            _remoteCommandsApi.RegisterCommandHandler((IFileOperationManager)_repeatProcessingService);
            _remoteCommandsApi.RegisterCommandHandler(_cadFarmManager);
            _remoteCommandsApi.RegisterCommandHandler(_externalTasksListenersContainer);
        }
    }
}
