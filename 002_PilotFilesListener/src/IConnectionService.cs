using System;
using Ascon.Pilot.Server.Api;

namespace PilotFilesListener
{
    /// <summary>
    /// Init takes the client, credentials and listener. Connect and Disconnect then drive the
    /// states reported through ConnectionStateChanged.
    /// </summary>
    public interface IConnectionService
    {
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        bool IsConnected { get; }

        void Init(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener);
        void Connect();
        void Disconnect();
    }

    /// <summary>
    /// Carries the state the connection moved to.
    /// </summary>
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; }
    }

    public enum ConnectionState
    {
        Connecting,
        Connected,
        Disconnected
    }
}
