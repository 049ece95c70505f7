/*
 * Decides whether an object change is processed automatically, based on the common settings stored
 * in the global settings object. It subscribes to changes of that object on construction and
 * reloads the processing type whenever the object changes. When the object or its settings are
 * missing, it falls back to Manual. Dispose removes the subscription.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    class FileProcessingService : IObjectChangeListener, IFileProcessingService, IDisposable
    {
        private readonly IBackend _apiBackend;
        private readonly IDataSource _dataSource;
        private SourceFilesProcessingType _sourceFilesProcessingType;

        public FileProcessingService(IBackend backend, IDataSource dataSource)
        {
            _apiBackend = backend;
            _dataSource = dataSource;
            // The subscription comes before the first load, so a change arriving afterwards
            // triggers a reload.
            _dataSource.Subscribe(new[] { BimGlobalSettings.SettingsObjectId }, this);
            var settings = LoadCommonSettings(BimGlobalSettings.SettingsObjectId);
            _sourceFilesProcessingType = settings?.SourceFilesProcessingType ?? SourceFilesProcessingType.Manual;
        }

        public bool CanProcessChange(INChange change)
        {
            // With Automatic, every change passes; otherwise the object must carry the
            // auto-processing attribute.
            if (_sourceFilesProcessingType == SourceFilesProcessingType.Automatic)
            {
                return true;
            }

            // Only the presence of the key counts; its value is never read.
            return change.New.Attributes.ContainsKey("pilot_bim_file_auto_processing");
        }

        public void Notify(IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                // Ids of other objects in the same notification are ignored.
                if (id == BimGlobalSettings.SettingsObjectId)
                {
                    var settings = LoadCommonSettings(id);
                    _sourceFilesProcessingType = settings?.SourceFilesProcessingType ?? SourceFilesProcessingType.Manual;
                }
            }
        }

        public void Dispose()
        {
            _dataSource.Unsubscribe(new[] { BimGlobalSettings.SettingsObjectId }, this);
        }

        private CommonSettings LoadCommonSettings(Guid id)
        {
            var settingsObject = _apiBackend.GetObject(id);
            if (settingsObject == null)
            {
                return null;
            }

            var serializer = new SettingsDescriptorSerializer();
            // The settings are parsed from the object's "bim_common_settings" string attribute.
            return serializer.DeserializeCommon(settingsObject.Attributes["bim_common_settings"].StrValue);
        }
    }
}
