/*
 * Reads the operation settings that apply when a given converter processes a given file object.
 */
using Ascon.Pilot.DataClasses;
using PilotFilesListener.Converters;

namespace PilotFilesListener.Settings
{
    public interface IConverterSettingsProvider
    {
        OperationSettings ReadSettings(INObject fileObject, ICadFarmConverter converter);
    }
}
