// Stand-in for the server library's common part (Ascon.Pilot.Common): special folders, the
// object pool and the connection parameters kept in settings.xml.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ascon.Pilot.Common
{
    public static class SpecialDirectoryProvider
    {
        public static string GetTempPath() => System.IO.Path.GetTempPath();
    }

    /// <summary>Marks a type that is read out of a store as a data transfer object.</summary>
    public interface IProvideDto<T> { }

    public enum LoadingMode { Eager, Lazy }

    public enum AccessMode { FIFO, LIFO }

    /// <summary>
    /// Holds at most size objects made by the factory. Acquire waits while all of them are in use.
    /// </summary>
    public class Pool<T> : IDisposable
    {
        private readonly Func<Pool<T>, T> _factory;
        private readonly AccessMode _accessMode;
        private readonly SemaphoreSlim _available;
        private readonly LinkedList<T> _free = new LinkedList<T>();
        private readonly List<T> _all = new List<T>();

        public Pool(int size, Func<Pool<T>, T> factory, LoadingMode loadingMode, AccessMode accessMode)
        {
            _factory = factory;
            _accessMode = accessMode;
            _available = new SemaphoreSlim(size, size);
            if (loadingMode == LoadingMode.Eager)
                for (var i = 0; i < size; i++)
                    _free.AddLast(Create());
        }

        private T Create()
        {
            var item = _factory(this);
            _all.Add(item);
            return item;
        }

        public T Acquire()
        {
            _available.Wait();
            lock (_free)
            {
                if (_free.Count == 0)
                    return Create();
                var node = _accessMode == AccessMode.FIFO ? _free.First : _free.Last;
                _free.Remove(node);
                return node.Value;
            }
        }

        public void Release(T item)
        {
            lock (_free)
                _free.AddLast(item);
            _available.Release();
        }

        public void Dispose()
        {
            lock (_free)
                foreach (var item in _all)
                    (item as IDisposable)?.Dispose();
        }
    }
}

namespace Ascon.Pilot.Common.Connection
{
    /// <summary>The server, database and account that the listener signs in with.</summary>
    public class ConnectionParams
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseWindowsAuth { get; set; }
    }
}
