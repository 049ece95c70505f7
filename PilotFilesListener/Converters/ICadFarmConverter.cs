/*
 * Contract for a disposable converter that exposes its name, an active flag, file rules, setting
 * descriptors, an Initialize step, and Convert, which turns a ConverterRequest into a string.
 */
using System;
using Ascon.Pilot.BimConverters.Core;
using System.Collections.Generic;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.Converters
{

    public interface ICadFarmConverter : IDisposable
    {
        string Name { get; }
        bool IsActive { get; set; }
        IEnumerable<DRule> Rules { get; }
        IEnumerable<ConverterSettingDescriptor> Settings { get; }
        void Initialize();
        string Convert(ConverterRequest request);
    }
}
