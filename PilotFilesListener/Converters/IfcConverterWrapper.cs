/*
 * Adapts an IConverterToIfc to ICadFarmConverter by forwarding name, rules, settings, Initialize,
 * Convert and Dispose to the wrapped converter.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using System.Collections.Generic;
using System;

namespace PilotFilesListener.Converters
{
    public class IfcConverterWrapper : ICadFarmConverter
    {
        private readonly IConverterToIfc _converter;

        public IfcConverterWrapper(IConverterToIfc converter)
        {
            _converter = converter;
        }

        /// <summary>
        /// IsActive lives only in the wrapper, starts false, and is never passed to the wrapped
        /// converter.
        /// </summary>
        public bool IsActive { get; set; }

        public string Name => _converter.Name;

        public IEnumerable<DRule> Rules => _converter.Rules;

        public IEnumerable<ConverterSettingDescriptor> Settings => _converter.Settings;

        public void Initialize() => _converter.Initialize();

        public string Convert(ConverterRequest request) => _converter.Convert(request);

        /// <summary>
        /// Disposing the wrapper disposes the converter it was given, so the wrapper owns it.
        /// </summary>
        public void Dispose() => _converter.Dispose();
    }
}
