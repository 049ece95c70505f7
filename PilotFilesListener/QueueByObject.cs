using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PilotFilesListener
{
    /// <summary>
    /// Runs the actions for one object id one after another, while actions for different ids run in
    /// parallel.
    /// </summary>
    internal class QueueByObject
    {
        private readonly ConcurrentDictionary<Guid, Task> _queue = new ConcurrentDictionary<Guid, Task>();

        public void Enqueue(Guid objId, Action action)
        {
            // The lock keeps AddOrUpdate from running a factory twice, which would start or chain
            // the action twice.
            lock (_queue)
            {
                var newTask = _queue.AddOrUpdate(objId, id => Task.Factory.StartNew(action),
                    (id, t) => t.ContinueWith(_ => { action(); }));

                // The entry is removed only while it still holds this task, so a task chained on
                // later stays in the queue.
                _ = newTask.ContinueWith(t => { lock (_queue) _queue.RemoveByKeyValue(objId, newTask); });
            }
        }
    }
}
