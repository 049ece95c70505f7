/*
 * Maps object ids to weakly held listeners and notifies each live listener once per call. Holding
 * listeners weakly means one that has been garbage-collected is dropped only when a later Notify
 * meets its dead reference. An id whose list becomes empty that way is removed from the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PilotFilesListener
{
    class Notifier
    {
        private readonly Dictionary<Guid, List<WeakReference<IObjectChangeListener>>> _listeners = new Dictionary<Guid, List<WeakReference<IObjectChangeListener>>>();

        public void Subscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            // A single weak reference is shared across all the ids of one call.
            var weakRef = new WeakReference<IObjectChangeListener>(listener);
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> listenersCollectionById;
                if (!_listeners.TryGetValue(id, out listenersCollectionById))
                {
                    listenersCollectionById = new List<WeakReference<IObjectChangeListener>>();
                    _listeners[id] = listenersCollectionById;
                }

                listenersCollectionById.Add(weakRef);
            }
        }

        public void Unsubscribe(IEnumerable<Guid> ids, IObjectChangeListener listener)
        {
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> listenersCollectionById;
                if (_listeners.TryGetValue(id, out listenersCollectionById))
                {
                    // Matches by reference to the live target; entries whose target is already
                    // gone stay until Notify removes them.
                    foreach (var weakRef in listenersCollectionById.Where(x =>
                    {
                        IObjectChangeListener target;
                        x.TryGetTarget(out target);
                        return listener == target;
                    }).ToArray())
                    {
                        listenersCollectionById.Remove(weakRef);
                    }
                }
            }
        }

        public void Notify(IEnumerable<Guid> ids)
        {
            var targets = new List<IObjectChangeListener>();
            foreach (var id in ids)
            {
                List<WeakReference<IObjectChangeListener>> listenersCollectionById;
                if (_listeners.TryGetValue(id, out listenersCollectionById))
                {
                    // Iterates over a copy because dead references are removed from the list
                    // inside the loop.
                    foreach (var weakRef in listenersCollectionById.ToArray())
                    {
                        IObjectChangeListener target;
                        if (!weakRef.TryGetTarget(out target))
                        {
                            listenersCollectionById.Remove(weakRef);
                            if (listenersCollectionById.Count == 0)
                            {
                                _listeners.Remove(id);
                            }
                        }
                        else if (!targets.Any(x => x == target))
                        {
                            // A listener subscribed to several of the ids is added once, so with
                            // ids A and B both held by listener L, L is notified a single time.
                            targets.Add(target);
                        }
                    }
                }
            }

            foreach (var target in targets)
            {
                // Each target receives the full id list, including ids it did not subscribe to.
                target.Notify(ids.ToArray());
            }
        }

        public void UnsubscribeAll()
        {
            _listeners.Clear();
        }
    }
}
