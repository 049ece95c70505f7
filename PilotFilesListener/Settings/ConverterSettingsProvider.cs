/*
 * Resolves a converter's setting values for one file and publishes converter descriptors into the
 * global settings object. Each setting is looked up as an attribute named "<extension>_<setting
 * name>": first on the file's model part, then on the project's coordination model, then on the
 * global settings object. The first non-empty value wins, and its SettingsValue XML element
 * becomes the value. The coordination model is found through the project, reached by walking up
 * the parents, or else through the model part, reached through the file's relations.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Converters;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PilotFilesListener.Settings
{
    public class ConverterSettingsProvider : IConverterSettingsProvider
    {
        private readonly IBackend _apiBackend;
        private readonly SettingsDescriptorSerializer _settingsSerializer;
        private readonly INType _coordinationModelType;

        /// <summary>
        /// The members are ordered by priority, so a later member outranks an earlier one;
        /// ReadSettings compares them with &lt;.
        /// </summary>
        private enum SourceType
        {
            Global,

            CoordinationModel,

            ModelPart
        }

        public ConverterSettingsProvider(IBackend backend)
        {
            _apiBackend = backend;
            _settingsSerializer = new SettingsDescriptorSerializer();
            // Fetched once at construction; GetCoordinationModel matches project children against
            // this type's id.
            _coordinationModelType = backend.GetType("bim_coordinationModel");
        }

        public OperationSettings ReadSettings(INObject fileObject, ICadFarmConverter converter)
        {
            var modelPart = GetModelPart(fileObject);
            var coordinationModel = GetCoordinationModel(fileObject);
            var globalSettings = _apiBackend.GetObject(Constants.SettingsObjectId);

            var settingsDefinition = converter.Settings;

            // Ends up as the highest-priority level that supplied at least one setting, and stays
            // Global when no higher level supplied a value.
            SourceType actualSource = SourceType.Global;
            
            var operationSettings = new OperationSettings();

            // The extension loses its dot, so a title "house.ifc" and a setting "Precision" give
            // the key "ifc_Precision".
            var fileEnding = Path.GetExtension(fileObject.Attributes["$Title"].StrValue).TrimStart('.');

            foreach (var setting in settingsDefinition)
            {
                var settingKey = fileEnding + "_" + setting.Name;

                // An attribute that exists but holds an empty string counts as not set, which lets
                // the next level supply the value.
                bool isModelPartAttributeApplicable = modelPart != null 
                    && modelPart.Attributes.ContainsKey(settingKey)
                    && modelPart.Attributes[settingKey].StrValue != string.Empty;
                bool isCoordinationModelPartAttributeApplicable = coordinationModel != null 
                    && coordinationModel.Attributes.ContainsKey(settingKey) 
                    && coordinationModel.Attributes[settingKey].StrValue != string.Empty;
                bool isGlobalAttributeApplicable = globalSettings.Attributes.ContainsKey(settingKey)
                    && globalSettings.Attributes[settingKey].StrValue != string.Empty;

                if (isModelPartAttributeApplicable)
                {
                    // Dictionary.Add throws if two settings in the definition share a name.
                    operationSettings.SettingsValues.Add(setting.Name, ExtractSettingData(modelPart.Attributes[settingKey].StrValue));
                    actualSource = SourceType.ModelPart;
                }
                else if (isCoordinationModelPartAttributeApplicable)
                {
                        operationSettings.SettingsValues.Add(setting.Name, ExtractSettingData(coordinationModel.Attributes[settingKey].StrValue));
                        // This never downgrades from ModelPart. For example, setting A from the
                        // coordination model and setting B from the model part give ModelPart,
                        // while A from global and B from the coordination model give
                        // CoordinationModel.
                        if (actualSource < SourceType.CoordinationModel) actualSource = SourceType.CoordinationModel;
                }
                else if (isGlobalAttributeApplicable)
                {
                        // A setting that no level supplies is left out of SettingsValues.
                        operationSettings.SettingsValues.Add(setting.Name, ExtractSettingData(globalSettings.Attributes[settingKey].StrValue));
                }
            }

            switch (actualSource)
            {
                case SourceType.ModelPart:
                    operationSettings.SettingsSource = modelPart.Id; break;
                case SourceType.CoordinationModel:
                    operationSettings.SettingsSource = coordinationModel.Id; break;
                case SourceType.Global:
                    operationSettings.SettingsSource = globalSettings.Id; break;
            }

            return operationSettings;
        }

        private string ExtractSettingData(string attributeValue)
        {
            // Only the first SettingsValue element anywhere in the document is used. If there is
            // none, the value is null, and text that is not XML makes Parse throw.
            var settingsValueNode = XDocument.Parse(attributeValue)
                .Descendants("SettingsValue")
                .FirstOrDefault();

            return settingsValueNode?.Value;
        }

        private INObject GetModelPart(INObject fileObject)
        {
            // The lookup takes two hops: first the target of the file's first Ancestor relation,
            // then that object's first CrossReference target, which is what gets returned. An
            // empty id at either hop, or a missing intermediate object, gives null.
            var idModelPart = fileObject
                .Relations
                .FirstOrDefault(r => r.Type == RelationType.Ancestor)
                .TargetId;

            if (idModelPart == Guid.Empty)
                return null;

            var modelPart = _apiBackend.GetObject(idModelPart);

            if (modelPart == null)
                return null;

            var modelObjectId = modelPart
                .Relations
                .FirstOrDefault(r => r.Type == RelationType.CrossReference)
                .TargetId;

            return modelObjectId == Guid.Empty ? null : _apiBackend.GetObject(modelObjectId);
        }

        public INObject GetCoordinationModel(INObject nObject)
        {
            var project = GetProject(nObject);

            // Unlike the other lookups, a missing project throws instead of returning null.
            if (project == null)
                throw new Exception("Project not found");
            
            // An empty ObjectId means the project has no child of the coordination model type, and
            // the model part's parent is used instead.
            var idCoordinationModel = project
                .Children.FirstOrDefault(child => child.TypeId == _coordinationModelType.Id)
                .ObjectId;
            if (idCoordinationModel == Guid.Empty)
            {
                var modelPart = GetModelPart(nObject);

                if (!(modelPart is null) && modelPart.ParentId != Guid.Empty)
                {
                    idCoordinationModel = modelPart.ParentId;
                }
                else
                {
                    return null;
                }
            }

            return _apiBackend.GetObject(idCoordinationModel);
        }

        private INObject GetProject(INObject obj)
        {
            var projectId = FindParentProjectId(obj);
            if (projectId != Guid.Empty)
                return _apiBackend.GetObject(projectId);

            // When walking the parents finds no project id, the id is read as a string from this
            // attribute; a malformed string makes the Guid constructor throw.
            var hasDeletedSource = obj.Attributes.TryGetValue(
                "Delete_source_EFED1D30-E3E2-49E1-BDF3-13C544DADE9F", out DValue projectIdAttr);
            if (hasDeletedSource)
            {
                projectId = new Guid(projectIdAttr.StrValue);
            }

            if (hasDeletedSource && projectId != Guid.Empty)
            {
                return _apiBackend.GetObject(projectId);
            }

            return null;
        }

        /// <summary>
        /// Walks up one parent per call until the parent's type is a project, then returns that
        /// parent's id. A deleted object, or a parent the backend cannot return, stops the walk and
        /// yields that object's ParentId without a type check, so the result is not always a
        /// project id.
        /// </summary>
        private Guid FindParentProjectId(INObject dObject)
        {
            // если файловый объект удален, то проект искать не нужно
            if (dObject.StateInfo.State == ObjectState.Deleted)
            {
                return dObject.ParentId;
            }

            var parent = _apiBackend.GetObject(dObject.ParentId);
            if (parent == null)
            {
                return dObject.ParentId;
            }

            var parentType = _apiBackend.GetType(parent.TypeId);
            if (parentType.IsProject)
            {
                return dObject.ParentId;
            }

            return FindParentProjectId(parent);
        }

        /// <summary>
        /// Writes the converter descriptor to "&lt;ext&gt;_converter_config" for each extension the
        /// converter handles, plus an empty attribute for each setting not yet there. An unchanged
        /// descriptor is skipped.
        /// </summary>
        public void InitGlobalSettings(ICadFarmConverter converter)
        {
            // Throws before any change is made when the global settings object cannot be read.
            var globalSettings = _apiBackend.GetObject(Constants.SettingsObjectId);
            if (globalSettings == null)
            {
                throw new Exception("Unable to get global settings");
            }

            // Rule extensions lose their dot before Distinct, so ".ifc" and "ifc" map to the
            // single key "ifc_converter_config".
            foreach (var converterUsingFileExtension in converter.Rules.Select(r => r.FileExtension.TrimStart('.')).Distinct())
            {
                var configSettingsKey = converterUsingFileExtension + "_converter_config";
                var converterSettings = new ConverterGlobalSettingsDescriptor
                {
                    ConverterTitle = converter.Name,
                    Settings = converter.Settings.ToArray()
                };
                var settingsString = _settingsSerializer.Serialize(converterSettings);

                // The check is an exact string match on the serialized XML, so any change in the
                // converter's name or settings rewrites the descriptor.
                if (globalSettings.Attributes.ContainsKey(configSettingsKey)
                    && globalSettings.Attributes[configSettingsKey].StrValue == settingsString)
                {
                    continue;
                }

                // Each extension gets its own modifier and its own Apply, so a failure on a later
                // extension leaves the earlier ones already applied.
                var modifier = new Modifier(_apiBackend, ChangesetDataSource.Pilot);
                var globalSettingsBuilder = modifier.EditObject(globalSettings);
                globalSettingsBuilder.SetAttribute(configSettingsKey, settingsString);

                // Если есть новые параметры конвертера, то добавляем их в глобальные настройки
                foreach (var setting in converterSettings.Settings)
                {
                    // A value already set in the global settings is kept.
                    if (!globalSettings.Attributes.ContainsKey(converterUsingFileExtension + "_" + setting.Name))
                        globalSettingsBuilder.SetAttribute(converterUsingFileExtension + "_" + setting.Name, string.Empty);
                }

                modifier.Apply();
            }
        }
    }
}
