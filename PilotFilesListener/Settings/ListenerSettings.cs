/*
 * Holds listener options loaded from XML; ChunkSize caps the bytes of each archive read in
 * Download.
 */
using Ascon.Pilot.Common.Connection;

namespace PilotFilesListener.Settings
{
    public class ListenerSettings
    {
        public int ChunkSize { get; set; }
        public bool ClearQueue { get; set; }

        public ConnectionParams ConnectionParams { get; set; }
    }
}
