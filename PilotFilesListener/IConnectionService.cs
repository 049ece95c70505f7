/*
 * Manages a server connection. Init supplies the client, credentials and listener, while Connect
 * and Disconnect change the state, which is reported through ConnectionStateChanged and
 * IsConnected. ConnectionState lists its three stages.
 */
using System;
using Ascon.Pilot.Server.Api;

namespace PilotFilesListener
{
    public interface IConnectionService
    {
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        bool IsConnected { get; }

        void Init(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener);
        void Connect();
        void Disconnect();
    }

    public enum ConnectionState
    {
        Connecting,
        Connected,
        Disconnected
    }
}
