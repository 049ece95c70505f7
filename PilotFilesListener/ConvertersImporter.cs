using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;
using PilotFilesListener.Converters;

namespace PilotFilesListener
{
    /// <summary>
    /// Finds the IConverterToIfc exports in the program's folder and wraps each installed one.
    /// An assembly whose types can't be read, such as a host's, is passed over. The container
    /// stays open, since it owns the converters it made.
    /// </summary>
    public class ConvertersImporter : IConvertersImporter
    {
        public IEnumerable<ICadFarmConverter> GetConverters()
        {
            var catalog = new AggregateCatalog();
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var assemblyCatalog = new AssemblyCatalog(file);
                    _ = assemblyCatalog.Parts.ToList();
                    catalog.Catalogs.Add(assemblyCatalog);
                }
                catch (Exception)
                {
                    // not an assembly whose parts can be read
                }
            }

            var container = new CompositionContainer(catalog);
            return container.GetExportedValues<IConverterToIfc>()
                .Where(c => c.IsConverterInstalled())
                .Select(c => new IfcConverterWrapper(c))
                .ToList();
        }
    }
}
