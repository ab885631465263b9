/*
 * Keeps per-type pools of reusable objects that callers take and hand back instead of allocating
 * new ones. ObjectPool maps each registered type to one ObjectPoolList and can report all of them.
 * ObjectPoolList<T> hands objects out with Resurrect, refilling a whole batch when empty, and
 * takes them back with Destroy. Every list operation runs under the list's CustomLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public class ObjectPool
    {
        public static int SIZE_OF_BPPI_POOL = 10000;
        public static int SIZE_OF_PPI_POOL = 1000;
        public static int SIZE_OF_ORDER_ITEM_POOL = 10000;
        public static int SIZE_OF_ORDER_MESSAGE_POOL = 100;
        public static int SIZE_OF_PP_MESSAGE_POOL = 100;
        public static int SIZE_OF_TRADE_MESSAGE_POOL = 100;
        public static int SIZE_OF_OI_MESSAGE_POOL = 100;

        private static IDictionary<Type, ObjectPoolList> PoolDict = new Dictionary<Type, ObjectPoolList>();


        /// <summary>
        /// Registering a type twice throws. The pool is stored before one object is resurrected and
        /// then disposed, so the first batch of maxCount objects is created at registration rather
        /// than on the first request.
        /// </summary>
        public static void RegisterType<T>(ObjectPoolList poolList)
        {
            Type objectType = typeof(T);

            if (!PoolDict.ContainsKey(objectType))
            {
                PoolDict.Add(objectType, poolList);
                IPoolee o = (IPoolee)poolList.Resurrect();
                o.Dispose();
            }
            else
            {
                throw new Exception("Type already registered for pooling");
            }
        }


        /// <summary>
        /// Builds one line per registered pool from each list's ToString, in the dictionary's
        /// enumeration order.
        /// </summary>
        public static string ToString()
        {
            StringBuilder stirngBuilder = new StringBuilder();

            foreach (KeyValuePair<Type, ObjectPoolList> kvp in PoolDict)
            {
                stirngBuilder.AppendLine(kvp.Value.ToString());
            }
            return stirngBuilder.ToString();
        }



    }
    public abstract class ObjectPoolList
    {
        public static ObjectPoolList GetPoolList<T>(int maxCount)
        {
            return
            new ObjectPoolList<T>(maxCount);
        }
        public abstract object Resurrect();
        public abstract void Destroy(IPoolee poolee);
    }
    public class ObjectPoolList<T> : ObjectPoolList
    {
        private long m_Counter = 0;
        private long m_DestructionCounter = 0;
        private int m_SizeOfObject;
        private CustomLock m_SyncRoot;

        public CustomLock SyncRoot
        {
            get { return m_SyncRoot; }
            set { m_SyncRoot = value; }
        }
        /// <summary>
        /// Every object Create makes is added here and never removed, so its count is the total
        /// ever created, not the number in use.
        /// </summary>
        private List<T> InUseObjects = new List<T>();
        private Queue<T> ReadyObjects = new Queue<T>();

        private int m_MaxCount = 100;

        public ObjectPoolList(int maxcount)
        {
            m_SyncRoot = new CustomLock();
            m_MaxCount = maxcount;
            m_SizeOfObject = Marshal.SizeOf(typeof(T));
        }

        public override object Resurrect()
        {
            object o = default(T);
            using (SyncRoot.Lock())
            {
                m_Counter++;
                // On an empty queue a full batch is made. With maxCount 100, the first call
                // creates 100 objects and returns one, leaving 99 ready. A maxCount of zero or
                // less creates none, and Dequeue then throws.
                if (ReadyObjects.Count <= 0)
                {
                    Create();
                }
                o = ReadyObjects.Dequeue();
            }
            return o;
        }

        public override void Destroy(IPoolee poolee)
        {
            using (SyncRoot.Lock())
            {
                m_DestructionCounter++;
                // The object is cleaned before it rejoins the queue, so the next Resurrect hands
                // it out in its cleaned state. An object that is not a T fails the cast.
                poolee.Clean();
                ReadyObjects.Enqueue((T)poolee);
            }
        }

        public virtual T New()
        {
            return (T)Activator.CreateInstance(typeof(T));
        }

        private void Create()
        {
            for (int i = 0; i < m_MaxCount; i++)
            {
                T t = New();
                ReadyObjects.Enqueue(t);
                InUseObjects.Add(t);
            }
        }

        public override string ToString()
        {
            string value = "";

            using (SyncRoot.Lock())
            {
                value = String.Format(
                "Type- {0}| " +
                "C count- {1} | " +
                "D count- {2} |" +
                "Q Count- {3} |" +
                "L count- {4}| " +
                "O size- {5}| " +
                "P size- {6} ",
                typeof(T),
                m_Counter,
                m_DestructionCounter,
                ReadyObjects.Count,
                InUseObjects.Count,
                m_SizeOfObject,
                InUseObjects.Count * m_SizeOfObject);
            }
            return value;

        }
    }
}
