/*
 * Supplies the set of converters available to the listener.
 */
using System.Collections.Generic;
using PilotFilesListener.Converters;

namespace PilotFilesListener
{
    public interface IConvertersImporter
    {
        IEnumerable<ICadFarmConverter> GetConverters();
    }
}
