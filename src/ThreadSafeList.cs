/*
 * Wraps a List so that each single operation runs under one private lock. A sequence such as
 * reading Count and then indexing is not atomic as a whole; callers can hold SyncLock around it,
 * since every member locks that same object.
 */
using System.Collections.Generic;

namespace BxServiceBroker
{
    public sealed class ThreadSafeList<T>
    {
        /// <summary>
        /// Exposes the internal lock. Monitor locks are re-entrant, so the members still work when
        /// called while a caller holds it.
        /// </summary>
        public object SyncLock
        {
            get { return m_lock; }
        }
        private List<T> m_list = new List<T>();
        private object m_lock = new object();

        public void Add( T value )
        {
            lock (m_lock)
            {
                m_list.Add(value);
            }
        }

        public void Remove(T value)
        {
            lock (m_lock)
            {
                m_list.Remove(value);
            }
        }

        public bool Contains( T value )
        {
            lock (m_lock)
            {
                return m_list.Contains(value);
            }
        }

        public int Count
        {
            get 
            {
                lock (m_lock)
                {
                    return m_list.Count;
                }
            }
        }
        
        public T this[int index]
        {
            get
            {
                lock (m_lock)
                {
                    return m_list[index];
                }
            }
            set
            {
                lock (m_lock)
                {
                    m_list[index] = value;
                }
            }
        }
    }
}
