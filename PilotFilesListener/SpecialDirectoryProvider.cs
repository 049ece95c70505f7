/*
 * Builds this project's paths under CommonApplicationData\ASCON\CadFarmApp: the settings file, the
 * files storage folder and the databases folder. Each property is recomputed on every access and
 * creates nothing on disk, so callers such as SettingsReader.Save must create folders themselves.
 */
using System;
using System.IO;

namespace PilotFilesListener
{
    class SpecialDirectoryProvider
    {
        private const string VENDOR_FOLDER = "ASCON", SERVER_SETTINGS_NAME = "settings.xml",
            CAD_FARM_CONNECTOR_FOLDER_NAME = "CadFarmApp",
            DATABASE_OPERATIONS_FOLDER = "databases", FILE_STORAGE_DIR_NAME = "files";

        public const string DATABASE_OPERATIONS_NAME = "journal.dbp";

        public static string CommonApplicationDataAscon =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VENDOR_FOLDER);

        public static string CadFarmConnectorFolderPath =>
            Path.Combine(CommonApplicationDataAscon, CAD_FARM_CONNECTOR_FOLDER_NAME);

        public static string CadFarmStoragePath =>
            Path.Combine(CadFarmConnectorFolderPath, FILE_STORAGE_DIR_NAME);

        public static string CadFarmConnectorSettingsFilename =>
            Path.Combine(CadFarmConnectorFolderPath, SERVER_SETTINGS_NAME);

        public static string LogOperationsFolder =>
            Path.Combine(CadFarmConnectorFolderPath, DATABASE_OPERATIONS_FOLDER);
    }
}
