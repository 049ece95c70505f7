/*
 * Keeps one authenticated session to the server and reports its state through an event. Init must
 * come first: it stores the client, credentials and listener, and registers this object for
 * connection-lost calls. Connect makes a single attempt and lets failures propagate.
 * ConnectionLost instead retries every five seconds, as long as the error is a type
 * ReconnectCouldHelp accepts and Disconnect hasn't been called. Each successful connect calls the
 * listener's Connected and raises the Connected state.
 */
using System;
using System.Threading;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Transport;
using log4net;

namespace PilotFilesListener
{
    class ConnectionService : IConnectionService, IConnectionLostListener
    {
        /// <summary>
        /// Milliseconds to wait between attempts in ConnectionProcess.
        /// </summary>
        private const int RECONNECT_TIMEOUT = 5 * 1000;
        private HttpPilotClient _client;
        private ConnectionCredentials _credentials;
        private IConnectionListener _connectionListener;
        private ILog _logger;
        private readonly object _locker = new object();
        /// <summary>
        /// Set by Connect and cleared by Disconnect; once it is cleared, the retry loop stops at
        /// its next check.
        /// </summary>
        private bool _keepConnected;

        public ConnectionService(ILog logger)
        {
            _logger = logger;
        }

        public void Init(HttpPilotClient client, ConnectionCredentials credentials,
            IConnectionListener connectionListener)
        {
            _client = client;
            _credentials = credentials;
            _connectionListener = connectionListener;
            client.SetConnectionLostListener(this);
            IsConnected = false;
        }

        public bool IsConnected { get; private set; }

        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;

        /// <summary>
        /// The outer test skips the lock when already connected, and the inner test stops two
        /// threads from logging in twice. IsConnected becomes true only after both connect and
        /// login succeed, so a failed login leaves it false for the next attempt.
        /// </summary>
        private void ConnectOnce()
        {
            if (!IsConnected)
                lock (_locker)
                {
                    if (!IsConnected)
                    {
                        _client.Connect(false);
                        _client.GetAuthenticationApi().Login(_credentials.DatabaseName, _credentials.Username, _credentials.ProtectedPassword, _credentials.UseWindowsAuth, Constants.LICENSE_CODE);
                        IsConnected = true;
                        _connectionListener.Connected();

                        ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connected, null));
                    }
                }
        }

        /// <summary>
        /// The Disconnected state is raised at most once per call, however many attempts fail.
        /// Monitor locks are reentrant, so ConnectOnce taking _locker again inside this lock
        /// doesn't block.
        /// </summary>
        private void ConnectionProcess()
        {
            var disconnectedEventWasSent = false;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connecting, null));
            while (!IsConnected && _keepConnected)
            {
                lock (_locker)
                {
                    try
                    {
                        ConnectOnce();
                    }
                    catch (Exception e)
                    {
                        // An error outside the four retryable types, or a Disconnect made
                        // meanwhile, ends the loop by rethrowing.
                        if (ReconnectCouldHelp(e) && _keepConnected)
                        {
                            if (!disconnectedEventWasSent)
                            {
                                ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Disconnected, e));
                                disconnectedEventWasSent = true;
                            }

                            Thread.Sleep(RECONNECT_TIMEOUT);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        public void Connect()
        {
            _keepConnected = true;
            IsConnected = false;
            ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState.Connecting, null));
            // No retry here: an exception from connect or login reaches the caller.
            ConnectOnce();
        }

        public void Disconnect()
        {
            _keepConnected = false;
            lock (_locker)
            {
                try
                {
                    // The listener is told even when no session exists, so its cleanup still runs.
                    if (!IsConnected)
                    {
                        _connectionListener?.Disconnected();
                        return;
                    }

                    _client.Disconnect();
                    IsConnected = false;
                    _connectionListener.Disconnected();
                }
                catch (Exception ex)
                {
                    _connectionListener?.Disconnected(ex);
                }
            }
        }
        
        /// <summary>
        /// Blocks the caller until a reconnect succeeds or the retry loop stops.
        /// </summary>
        public void ConnectionLost(Exception ex = null)
        {
            IsConnected = false;
            _connectionListener.Disconnected();
            _logger.Debug(ex);
            ConnectionProcess();
        }

        /// <summary>
        /// For example, a TimeoutException leads to another attempt, while an ArgumentException is
        /// rethrown.
        /// </summary>
        public static bool ReconnectCouldHelp(Exception ex)
        {
            return ex is TransportException 
                   || ex is PilotServerOfflineException 
                   || ex is UnauthorizedAccessException 
                   || ex is TimeoutException;
        }
    }
}
