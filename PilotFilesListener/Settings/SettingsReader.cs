/*
 * Reads and writes ListenerSettings as XML in the connector settings file; Read returns null when
 * the file does not exist.
 */
using System.IO;
using System.Xml.Serialization;

namespace PilotFilesListener.Settings
{
    public static class SettingsReader
    {
        public static ListenerSettings Read()
        {
            var serializer = new XmlSerializer(typeof(ListenerSettings));

            if (File.Exists(SpecialDirectoryProvider.CadFarmConnectorSettingsFilename))
            {
                using (var reader = new StreamReader(SpecialDirectoryProvider.CadFarmConnectorSettingsFilename))
                {
                    var settings = (ListenerSettings) serializer.Deserialize(reader);
                    reader.Close();
                    return settings;
                }
            }

            return null;
        }

        public static void Save(ListenerSettings settings)
        {
            // Save changes the caller's object: ChunkSize is set to 1048576 bytes (1 MiB) whatever
            // it held, so every saved file carries 1 MiB chunks.
            AddRules(settings);
            var serializer = new XmlSerializer(typeof(ListenerSettings));
            // The folder is created first because File.Create fails when the directory is missing.
            Directory.CreateDirectory(SpecialDirectoryProvider.CadFarmConnectorFolderPath);
            using (var stream = File.Create(SpecialDirectoryProvider.CadFarmConnectorSettingsFilename))
            {
                serializer.Serialize(stream, settings);
                stream.Close();
            }
        }

        private static void AddRules(ListenerSettings settings)
        {
            settings.ChunkSize = 1048576;
        }
    }
}
