/*
 * Lets a listener subscribe to, or unsubscribe from, change notifications for a set of object ids.
 */
using System;
using System.Collections.Generic;

namespace PilotFilesListener
{
    public interface IDataSource
    {
        void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener);
        void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener);
    }
}
