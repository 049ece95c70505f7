/*
 * Receives the ids of objects that changed.
 */
using System;
using System.Collections.Generic;

namespace PilotFilesListener
{
    public interface IObjectChangeListener
    {
        void Notify(IEnumerable<Guid> ids);
    }
}
