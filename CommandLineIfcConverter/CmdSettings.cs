/*
 * Holds converter settings deserialized from JSON: enable flag, name, file extension, executable
 * and argument template.
 */
using System;

namespace CommandLineIfcConverter
{
    public class CmdSettings
    {
        public bool IsEnabled { get; set; }
        public string Name { get; set; }
        public String FileExtension { get; set; }
        public string Process { get; set; }
        public string Args { get; set; }
    }
}
