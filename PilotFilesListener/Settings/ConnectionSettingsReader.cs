/*
 * Loads and stores connection parameters as XML in settings.xml under
 * CommonApplicationData\ASCON\CadFarmApp, which is the same path SettingsReader uses for
 * ListenerSettings. Read returns null when the file is absent, and Save overwrites any existing
 * file.
 */
using System;
using System.IO;
using Ascon.Pilot.Common.Connection;
using System.Xml.Serialization;

namespace PilotFilesListener.Settings
{
    public class ConnectionSettingsReader
    {
        public const string APP_NAME = "CadFarmApp";

        const string SettingsName = "settings.xml";

        /// <summary>
        /// Each call creates the folder if it is missing, so Save does not fail on a missing
        /// directory.
        /// </summary>
        static string GetSettingsPath() => Path.Combine(GetCadFarmDirectory(), SettingsName);
        public static ConnectionParams Read()
        {
            var serializer = new XmlSerializer(typeof(ConnectionParams));
            var settingsPath = GetSettingsPath();


            if (File.Exists(settingsPath))
            {
                using (var reader = new StreamReader(settingsPath))
                {
                    // Throws InvalidOperationException if the file holds XML that does not match
                    // ConnectionParams.
                    var settings = (ConnectionParams)serializer.Deserialize(reader);
                    reader.Close();
                    return settings;
                }
            }

            return null;
        }

        public static void Save(ConnectionParams settings)
        {
            var serializer = new XmlSerializer(typeof(ConnectionParams));

            using (var stream = File.Create(GetSettingsPath()))
            {
                serializer.Serialize(stream, settings);
                stream.Close();
            }
        }

        private static string GetCadFarmDirectory()
        {
            var result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ASCON", APP_NAME);
            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }

            return result;
        }
    }
}
