/*
 * Notified when a connection is made or lost, optionally with the exception.
 */
using System;

namespace PilotFilesListener
{
    public interface IConnectionListener
    {
        void Connected();
        void Disconnected(Exception exception = null);
    }
}
