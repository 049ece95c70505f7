/*
 * Owns the server connection and wires up the conversion pipeline each time the connection is
 * made. StartListen creates the storage folder and the HTTP client, then asks the connection
 * service to connect. That service calls back Connected, which opens the database and builds the
 * operations manager, backend, file controller and settings provider. Connected also creates one
 * converting queue per converter, maps every rule of that converter to it, and registers remote
 * commands for each converter. Disconnected and Dispose both go through Clear, which deactivates
 * converters, disposes the queues and empties the rule map so that the next Connected can fill it
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;
using log4net;
using PilotFilesListener.Commands;
using PilotFilesListener.Converters;
using PilotFilesListener.ExternalTasks;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    public class Client : IConnectionListener, IDisposable
    {
        private readonly ILog _logger;
        /// <summary>
        /// One queue per converter, shared by all of its rules; ChangeProcessor receives this same
        /// instance. Add throws if two converters, or one converter twice, list an equal rule.
        /// </summary>
        private readonly Dictionary<DRule, ConvertingQueue> _queueList = new Dictionary<DRule, ConvertingQueue>();
        private PilotHttpClientWrapper _client;
        private ListenerSettings _settings;
        private readonly IConnectionService _connectionService;
        private readonly IOperationManagerFactory _operationManagerFactory;
        private FileProcessingService _fileProcessingService;

        /// <summary>
        /// Local folder for downloaded and converted files, which Dispose deletes recursively.
        /// </summary>
        private readonly string _storageFilesPath = SpecialDirectoryProvider.CadFarmStoragePath;

        public Client(ILog logger, IEnumerable<ICadFarmConverter> supportedConverters, IOperationManagerFactory operationManagerFactory)
        {
            _logger = logger;
            SupportedConverters = supportedConverters;
            _operationManagerFactory = operationManagerFactory;
            _connectionService = new ConnectionService(logger);
        }

        public bool IsConnected => _connectionService.IsConnected;
        
        public bool IsListening => _connectionService.IsConnected;

        public IEnumerable<ICadFarmConverter> SupportedConverters { get;  }

        /// <summary>
        /// Must run before Connected, which reads the _client and _settings set here.
        /// </summary>
        public void StartListen(ListenerSettings settings)
        {
            if (!Directory.Exists(_storageFilesPath))
            {
                Directory.CreateDirectory(_storageFilesPath);
            }
            
            _settings = settings;
            var credentials = ConnectionCredentials.GetConnectionCredentials(_settings.ConnectionParams);
            _client = new PilotHttpClientWrapper(credentials.GetConnectionString(), credentials.GetConnectionProxy());
            _connectionService.Init(_client, credentials, this);
            _connectionService.Connect();
        }

        /// <summary>
        /// Handlers attach directly to the connection service's event, so they receive the
        /// Connecting, Connected and Disconnected states it raises.
        /// </summary>
        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged
        {
            add => _connectionService.ConnectionStateChanged += value;
            remove => _connectionService.ConnectionStateChanged -= value;
        }

        /// <summary>
        /// Clear runs again through Disconnect, which calls the listener's Disconnected on every
        /// path; the second pass finds the rule map already empty.
        /// </summary>
        public void Dispose()
        {
            Clear();
            _connectionService.Disconnect();
            Directory.Delete(_storageFilesPath, true);
        }

        /// <summary>
        /// Setting IsActive may throw from the converter. The error is only logged, so the loop in
        /// Connected still registers commands for that converter.
        /// </summary>
        public void ActivateConverter(ICadFarmConverter converter, bool clearQueue)
        {
            try
            {
                converter.IsActive = true;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void DeactivateConverter(ICadFarmConverter converter)
        {
            converter.IsActive = false;
        }

        public void Connected()
        {
            _logger.Debug("Connected.");
            // This API instance has no callback and is used to open the database and send custom
            // notifications, while serverApi below receives changesets through callback.
            var fakeApi = _client.GetServerApi(null);
            var externalTaskApi = _client.GetExternalTasksAsyncApi();
            var databaseInfo = fakeApi.OpenDatabase();
            var callback = new ServerCallback();

            // Each call made on the IBimOperationsCallback proxy is sent as a custom notification
            // under that interface's callback name.
            var operationCallback = CallUtility.CreateCallProxy<IBimOperationsCallback>(data =>
                fakeApi.SendCustomNotification(CallUtility.GetCallbackName<IBimOperationsCallback>(), data));

            var operationsManager = _operationManagerFactory.CreateOperationsManager(databaseInfo, operationCallback);
            var serverApi = _client.GetServerApi(callback);
            var fileArchiveApi = _client.GetFileArchiveApi();

            var storage = new FileSystemStorageProvider(_storageFilesPath);
            var changesetUploader = new ChangesetUploader(_client.GetFileArchiveApi(), storage, _logger);
            var backend = new  Backend( serverApi,
                _client.GetMessagesApi(new NullableMessagesCallback()), changesetUploader, null);

            var dataListener = new DataListener();
            // Changesets reach DataListener through this registration, and FileProcessingService
            // subscribes to DataListener below.
            callback.RegisterListener(dataListener);

            var settingsService = new ConverterSettingsProvider(backend);

            // Each converter's global settings are initialised before its queue is created and
            // before its Initialize call.
            foreach (var converter in SupportedConverters)
            {
                settingsService.InitGlobalSettings(converter);
                var queue = new ConvertingQueue(converter);
                foreach (var rule in converter.Rules)
                {
                    _queueList.Add(rule, queue);
                }

                _logger.Debug(converter.Name + " initialization");
                converter.Initialize();
            }

            var filesController = new FilesController(fileArchiveApi, _settings, backend, storage, new ModifierFactory());

            _fileProcessingService = new FileProcessingService(backend, dataListener);
            var changeProcessor = new ChangeProcessor(_queueList, operationsManager, filesController, settingsService, _logger);
            var repeatProcessingService = new RepeatProcessingService(SupportedConverters, changeProcessor, backend);
            var commandApi = new RemoteCommandsApi(_client.GetServerCommandApi, "CAD Farm");

            var globalSettings = new GlobalSettings(backend);
            var cadFarmManager = new CadFarmManager(operationsManager, repeatProcessingService);
            var externalTasksListenersContainer = new ExternalTasksListenersContainer(repeatProcessingService, cadFarmManager);

            // Activation and command registration run only after every queue, and so every rule
            // mapping, exists.
            foreach (var converter in SupportedConverters)
            {
                ActivateConverter(converter, _settings.ClearQueue);
                var service = new ServerCommandsService(commandApi, repeatProcessingService, cadFarmManager, externalTasksListenersContainer, globalSettings, converter);

                service.RegisterCommands();
            }

            _logger.Debug("CAD Farm RegisterCommands completed");
        }

        /// <summary>
        /// Only converters still active are deactivated. The queue workers are cancelled and the
        /// map emptied before the processing service and the client are disposed.
        /// </summary>
        public void Clear()
        {
            foreach (var converter in SupportedConverters)
            {
                if (converter.IsActive)
                {
                    DeactivateConverter(converter);
                }
            }

            foreach (var convertingQueue in _queueList.Values)
            {
                convertingQueue.Dispose();
            }

            _queueList.Clear();
            _fileProcessingService?.Dispose();
            _client?.Dispose();
        }

        /// <summary>
        /// The connection service also calls this when the connection is lost, so the pipeline is
        /// torn down before a reconnect rebuilds it in Connected.
        /// </summary>
        public void Disconnected(Exception exception = null)
        {
            Clear();
            _logger.Debug("Disconnected.");
            if (exception != null)
            {
                _logger.Debug(exception.Message);
            }
        }
    }
}
