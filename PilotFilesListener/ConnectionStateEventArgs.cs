/*
 * Carries a connection state and, for a Disconnected state raised during retries, the exception
 * that caused it; otherwise the exception is null.
 */
using System;

namespace PilotFilesListener
{
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs(ConnectionState connectionState, Exception disconnectException)
        {
            ConnectionState = connectionState;
            DisconnectException = disconnectException;
        }

        public ConnectionState ConnectionState { get; }

        public Exception DisconnectException { get; }
    }
}
