using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PilotFilesListener
{
    /// <summary>
    /// Removes the entry only when both the key and the value match, which is an atomic
    /// compare-and-remove.
    /// </summary>
    public static class ConcurrentDictionaryExtensions
    {
        // https://stackoverflow.com/questions/24994570/tryremove-before-net-4-0
        public static void RemoveByKeyValue<TKey, TValue>(
            this ConcurrentDictionary<TKey, TValue> dictionary,
            TKey key,
            TValue value)
        {
            // That's a hack: we used the fact that ConcurrentDictionary<,>
            // implements ICollection<KeyValuePair<,>> explicitly and that
            // this interface's Remove() method is an exact match for
            // TryRemoveKeyValue() we're looking for.
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(
                new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}
