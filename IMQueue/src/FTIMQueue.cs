using System;
using System.Collections.Generic;

namespace RENBEMEX.ODINLite.MobileGateway.IMQueue
{
    public delegate void EnqueueEvent();

    /// <summary>
    /// A thread-safe in-memory queue of T. enqueueEvent is raised after each item is added;
    /// Dequeue and Peek give the default value when the queue is empty.
    /// </summary>
    public class SynchronizedFTIMQueue<T>
    {
        private readonly Queue<T> m_Items = new Queue<T>();

        public event EnqueueEvent enqueueEvent;

        public void Enqueue(T item)
        {
            lock (m_Items)
            {
                m_Items.Enqueue(item);
            }
            EnqueueEvent handler = enqueueEvent;
            if (handler != null)
                handler();
        }

        public T Dequeue()
        {
            lock (m_Items)
            {
                return m_Items.Count > 0 ? m_Items.Dequeue() : default(T);
            }
        }

        public T Peek()
        {
            lock (m_Items)
            {
                return m_Items.Count > 0 ? m_Items.Peek() : default(T);
            }
        }

        public int Count
        {
            get
            {
                lock (m_Items)
                {
                    return m_Items.Count;
                }
            }
        }

        public void Clear()
        {
            lock (m_Items)
            {
                m_Items.Clear();
            }
        }
    }

    /// <summary>
    /// A queue of objects registered by name. A removed queue stays usable by those who hold it.
    /// </summary>
    public class FTIMQueue : SynchronizedFTIMQueue<object>
    {
        private static readonly Dictionary<string, FTIMQueue> Queues = new Dictionary<string, FTIMQueue>();

        /// <summary>
        /// Gives the queue registered under name, creating and registering it when there is none.
        /// </summary>
        public static FTIMQueue CreateQueue(string name, bool synchronized)
        {
            lock (Queues)
            {
                FTIMQueue queue;
                if (!Queues.TryGetValue(name, out queue))
                {
                    queue = new FTIMQueue();
                    Queues.Add(name, queue);
                }
                return queue;
            }
        }

        public static void RemoveQueue(string name)
        {
            lock (Queues)
            {
                Queues.Remove(name);
            }
        }
    }
}
