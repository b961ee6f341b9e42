/*
 * Holds one loader outcome, either a value or the exception it threw, stamped with its creation
 * time so the cache can measure its age.
 */
using System;

namespace EVVEVAN.Common.Data.Cache
{
    internal class CachedItem<T> where T : class
    {
        public T StoredObject { get; private set; }
        public DateTime Created { get; private set; }
        public int Age
        {
            // Whole seconds since creation, truncated, measured on the local clock.
            get { return (int)(DateTime.Now - Created).TotalSeconds; }
        }
        public bool IsUpdating { get; set; }
        public Exception ThrownException { get; private set; }

        public CachedItem(T storedObject)
        {
            this.StoredObject = storedObject;
            this.Created = DateTime.Now;

        }
        public CachedItem(Exception thrownException)
        {
            this.ThrownException = thrownException;
            this.Created = DateTime.Now;

        }
    }
}
