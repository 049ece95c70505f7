/*
 * Pools disposable journal readers, passing size 5, lazy loading and FIFO access to the base Pool
 * with the given factory. Each read helper acquires one object, runs the caller's delegate on it
 * and releases it in finally, so a throwing delegate still returns the object to the pool. The
 * three helpers differ only in their result constraints: structs, DTO-providing types, and
 * read-only lists.
 */
using Ascon.Pilot.BimConverters.Core.ServerOperations;
using System;
using System.Collections.Generic;
using Ascon.Pilot.Common;

namespace PilotFilesListener.Operations
{
    internal class ReadCommandPool<T> : Pool<T> where T : IDisposable
    {
        private const int DEFAULT_POOL_SIZE = 5;

        public ReadCommandPool(Func<Pool<T>, T> factory) : base(DEFAULT_POOL_SIZE, factory, LoadingMode.Lazy, AccessMode.FIFO)
        {
        }

        public TResult ReadStruct<TResult>(Func<T, TResult> reader) where TResult : struct
        {
            var obj = Acquire();
            try
            {
                return reader(obj);
            }
            finally
            {
                // Release runs even if the reader throws, so failures never drain the pool.
                Release(obj);
            }

        }

        public TResult ReadDto<TResult>(Func<T, TResult> reader) where TResult : IProvideDto<TResult>
        {
            var obj = Acquire();
            try
            {
                return reader(obj);
            }
            finally
            {
                Release(obj);
            }
        }

        public IReadOnlyList<TElement> ReadList<TElement>(Func<T, IReadOnlyList<TElement>> reader)
        {
            var obj = Acquire();
            try
            {
                return reader(obj);
            }
            finally
            {
                Release(obj);
            }
        }    
    }
}
