/*
 * Two source-file processing modes with explicit values: Automatic is 0, Manual is 1.
 */
namespace PilotFilesListener.Settings
{
    public enum SourceFilesProcessingType
    {
        Automatic = 0,
        Manual = 1
    }
}
