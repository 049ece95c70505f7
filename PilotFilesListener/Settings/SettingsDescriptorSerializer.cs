/*
 * Converts CommonSettings and converter descriptors to and from XML strings, which is the form in
 * which they are stored as object attribute values. Each method builds a new XmlSerializer for its
 * type and passes the data through an in-memory UTF-8 byte buffer.
 */
using Ascon.Pilot.BimConverters.Core;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace PilotFilesListener.Settings
{
    internal class SettingsDescriptorSerializer
    {
        public string Serialize(CommonSettings settings)
        {
            var serializer = new XmlSerializer(typeof(CommonSettings));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, settings);
                // InitGlobalSettings compares this text with the stored attribute, so the same
                // descriptor must serialize to the same string every time.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public CommonSettings DeserializeCommon(string source)
        {
            var serializer = new XmlSerializer(typeof(CommonSettings));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(source)))
            {
                // Throws InvalidOperationException when the text is not valid XML for the target
                // type.
                return (CommonSettings)serializer.Deserialize(stream);
            }
        }

        public string Serialize(ConverterGlobalSettingsDescriptor settings)
        {
            var serializer = new XmlSerializer(typeof(ConverterGlobalSettingsDescriptor));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, settings);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public ConverterGlobalSettingsDescriptor DeserializeConverterSettings(string source)
        {
            var serializer = new XmlSerializer(typeof(ConverterGlobalSettingsDescriptor));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(source)))
            {
                return (ConverterGlobalSettingsDescriptor)serializer.Deserialize(stream);
            }
        }
    }
}
