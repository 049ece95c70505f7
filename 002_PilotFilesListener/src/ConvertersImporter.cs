using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;
using PilotFilesListener.Converters;

namespace PilotFilesListener
{
    /// <summary>
    /// Finds the IConverterToIfc exports in the program's folder and wraps each installed one.
    /// The container stays open, since it owns the converters it made.
    /// </summary>
    public class ConvertersImporter : IConvertersImporter
    {
        public IEnumerable<ICadFarmConverter> GetConverters()
        {
            var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory));
            return container.GetExportedValues<IConverterToIfc>()
                .Where(c => c.IsConverterInstalled())
                .Select(c => new IfcConverterWrapper(c))
                .ToList();
        }
    }
}
