/*
 * Holds the result of ReadSettings: the values keyed by setting name, and the id of the
 * highest-priority object that supplied any of them.
 */
using System;
using System.Collections.Generic;

namespace PilotFilesListener.Settings
{
    public class OperationSettings
    {
        public OperationSettings()
        {
            SettingsValues = new Dictionary<string, string>();
        }

        public Guid SettingsSource { get; set; }

        public Dictionary<string, string> SettingsValues { get; set; }
    }
}
