/*
 * Stores, per file extension, the name of the command processor that should handle it, as
 * attributes of one shared settings object fetched from the backend by a fixed id. The constructor
 * creates that object when the backend has none, so later reads and writes find it. Reads look up
 * the attribute named prefix plus extension, and writes set it through a Modifier.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using System;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Commands
{
    internal interface IGlobalSettings
    {
        string GetCommandProcessor(string fileExtension);
        void RegisterCommandProcessor(string fileExtension, string commandProcessorName);
    }

    internal class GlobalSettings : IGlobalSettings
    {
        private readonly IBackend _apiBackend;

        public GlobalSettings(IBackend backend)
        {
            _apiBackend = backend;
            InitGlobalSettings();
        }

        public string GetCommandProcessor(string fileExtension)
        {
            var settingsObject = _apiBackend.GetObject(BimGlobalSettings.SettingsObjectId);
            // The key is the prefix joined to the extension exactly as passed, so "ifc" and ".ifc"
            // are different keys. An unset extension yields null.
            return settingsObject.Attributes.TryGetValue(BimGlobalSettings.FileSettingsAttributePrefix + fileExtension, out var commandProcessorName)
                ? (string)commandProcessorName
                : null;
        }

        public void RegisterCommandProcessor(string fileExtension, string commandProcessorName)
        {
            var bimSettingsObject = _apiBackend.GetObject(BimGlobalSettings.SettingsObjectId);
            var modifier = new Modifier(_apiBackend);
            modifier.EditObject(bimSettingsObject).SetAttribute(BimGlobalSettings.FileSettingsAttributePrefix + fileExtension, commandProcessorName);
            // Edits made through the modifier are stored only when Apply runs.
            modifier.Apply();
        }

        private void InitGlobalSettings()
        {
            var bimSettingsObject = _apiBackend.GetObject(BimGlobalSettings.SettingsObjectId);
            // An existing object is left untouched, so constructing this class again does not
            // create a duplicate.
            if (bimSettingsObject != null)
                return;

            var modifier = new Modifier(_apiBackend);
            var bimSettingsType = _apiBackend.GetType("bim_settings");
            // The object is created under the fixed settings id so that the GetObject calls above
            // resolve to it.
            modifier.CreateObject(BimGlobalSettings.SettingsObjectId, Guid.Empty, bimSettingsType.Id);
            modifier.Apply();
        }
    }
}
