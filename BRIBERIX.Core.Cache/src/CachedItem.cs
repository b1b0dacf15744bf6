/*
 * Pairs a cached value with the time after which it expires.
 */
using System;

namespace BRIBERIX.Core.Cache
{
    public class CachedItem<T>
    {
        public T Data { get; set; }
        public DateTime ExpirationTime { get; set; }
    }
}
