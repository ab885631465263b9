/*
 * Runs one background thread that hands queued objects, one at a time, to the Enqueued event, and
 * keeps a named performance counter of how many items remain. Producers call Enqueue, which locks
 * the shared Queue through CustomLock and sets an AutoResetEvent. The drain thread sleeps on that
 * event while the queue is empty, then dequeues each item and raises Enqueued for it. It publishes
 * any handler exception and carries on with the next item. Start must be called once after
 * construction for draining to begin. AutoStatistics holds a single long value mirrored into its
 * own counter, and a timer can zero it at a fixed interval.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;


namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public class AutoQueue
    {
        /// <summary>
        /// Handlers run on the drain thread, not on the thread that called Enqueue, and receive the
        /// queue itself as sender.
        /// </summary>
        public delegate void AutoQueueEnqueued(object sender, object data);
        public event AutoQueueEnqueued Enqueued;

        /// <summary>
        /// Shared by producer threads and the drain thread; Enqueue, Dequeue, UpdateCount and the
        /// drain loop all touch it inside Lck.
        /// </summary>
        Queue m_InQueue = new Queue();                
        /// <summary>
        /// Set by Enqueue to wake the drain thread; it starts unset, so the thread blocks on its
        /// first pass if nothing has been queued yet.
        /// </summary>
        AutoResetEvent m_QueueEmpty = new AutoResetEvent(false);

        Thread m_InQDrainer;

        CustomLock Lck = new CustomLock();

        bool m_Enabled;

        AppPerformance AutoQueuePerformance;
        IAppPerformanceCounter countAppPerformanceCounter;      

        /// <summary>
        /// Gates the counter writes in UpdateCount and SetNormalThreadID; it is read and written
        /// under Lck, so a change made on another thread is seen by the drain thread.
        /// </summary>
        public bool Enabled
        {
            get
            {
                bool enabled;
                using (Lck.Lock())
                {
                    enabled = m_Enabled;
                }
                return enabled;
            } 
            set
            {
                using (Lck.Lock())
                {
                    m_Enabled = value;
                }
            }
        }

        /// <summary>
        /// Creates the counter category with Count and ThreadID entries, zeroes this queue's Count
        /// instance and caches it so UpdateCount skips the lookup. Name must already be set,
        /// because it is the instance key.
        /// </summary>
        private void InitPerformanceCounter()
        {            
            AutoQueuePerformance = new AppPerformance("AutoQueue", new string[] {"Count","ThreadID" });
            
            //Reset the performance counter  before start.
            AutoQueuePerformance.Update("Count", Name, 0);

            //Save the reference for faster access of performance counters
            countAppPerformanceCounter = AutoQueuePerformance.GetAppPerformanceCounter("Count", Name);
        }

        private void SetNormalThreadID()
        {
            if (Enabled)
            {
                AutoQueuePerformance.Update("NormalThreadID", Name, (long)Thread.CurrentThread.ManagedThreadId);
            }
        }
           
        /// <summary>
        /// Called after each handled item to write the current queue length into the cached
        /// counter; it does nothing while Enabled is false or no counter exists.
        /// </summary>
        private void UpdateCount()
        {
            if (Enabled && countAppPerformanceCounter!=null)
            {
                using (Lck.Lock())
                {
                    countAppPerformanceCounter.DataValue=m_InQueue.Count;
                }
            }
        }

        /// <summary>
        /// Creates counters but leaves Enabled false, so UpdateCount and SetNormalThreadID do
        /// nothing until Enabled is set to true.
        /// </summary>
        public AutoQueue(string name)
        {
            Name = name;
            InitPerformanceCounter();
           
            m_InQDrainer = new Thread(startInQDraining);          
        }


        /// <summary>
        /// With disablePerfCounters true no counter is created and Enabled stays false; otherwise
        /// counters are created and enabled.
        /// </summary>
        public AutoQueue(string name,bool disablePerfCounters)
        {
            Name = name;
            if (!disablePerfCounters)
            {
                InitPerformanceCounter();
                Enabled = true;
            }
            m_InQDrainer = new Thread(startInQDraining);
        }

        /// <summary>
        /// Names the drain thread from Name, the caller's OS thread id and the drain thread's
        /// managed id, so a queue named Orders could show as Orders(4100-&gt;9). Thread.Start
        /// throws if this runs a second time.
        /// </summary>
        public void Start()
        {
            m_InQDrainer.Name = Name + "(" + AppDomain.GetCurrentThreadId() + "->" + m_InQDrainer.ManagedThreadId + ")";
            m_InQDrainer.Start();
        }

        /// <summary>
        /// Items are dropped while no handler is subscribed. The event is set after the lock is
        /// released; several sets before the thread wakes collapse into one signal, which is enough
        /// because the thread drains everything it finds.
        /// </summary>
        public void Enqueue(object o)
        {
            if (Enqueued != null)  //if there are no object to process queue then dont bother about adding items
            {
                using (Lck.Lock())
                {
                    m_InQueue.Enqueue(o);                    
                }

                m_QueueEmpty.Set();
            }
        }

        /// <summary>
        /// Lets a caller take an item directly, competing with the drain thread; it returns null
        /// for an empty queue, so a queued null looks the same as no item.
        /// </summary>
        public object Dequeue()
        {
            object o = null;
            using (Lck.Lock())
            {
                if (m_InQueue.Count > 0)
                {
                    o = m_InQueue.Dequeue();                   
                }
            }

            return o;
        }

        protected string m_Name;

        /// <summary>
        /// Name publicised to identify the current queue
        /// </summary>
        
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public int Count
        {
            get
            {
                return m_InQueue.Count;
            }
        }

        /// <summary>
        /// Thread that hanldles worker events
        /// </summary>
        private void startInQDraining()
        {
            Notifier.NotifyLogOnly(Thread.CurrentThread.Name + " ThreadId : " + AppDomain.GetCurrentThreadId());      
            SetNormalThreadID();       
            try
            {
                int count = 0;
                // The loop never ends on its own; only an exception escaping the per-item handling
                // ends the thread.
                while ("TRUE" == "TRUE")
                {
                    using (Lck.Lock())
                    {
                        count = m_InQueue.Count;
                    }

                    // Count is read under the lock but the wait happens outside it, so Enqueue can
                    // add items and set the event while the thread is about to block.
                    if (count == 0) m_QueueEmpty.WaitOne();

                    while (count > 0)
                    {
                        object o;
                        using (Lck.Lock())
                        {
                            // A caller's Dequeue may have taken the item since count was read.
                            if (m_InQueue.Count == 0) break;
                            o = m_InQueue.Dequeue();
                        }
                        try
                        {
                            // Raised with no lock held, so handlers may call Enqueue or Dequeue;
                            // an exception from a handler is published and the loop goes on to the
                            // next item.
                            Enqueued(this, o);
                            UpdateCount();                           
                        }
                        catch (Exception ex)
                        {
                            ExceptionMgr.Publish(ex);                            
                        }
                        using (Lck.Lock())
                        {
                            count = m_InQueue.Count;
                        }
                    }
                    // Items enqueued after the last count read are still handled, because the next
                    // pass rereads Count before deciding to wait.
                    m_QueueEmpty.Reset();
                }
            }
            catch (Exception ex)
            {
                ExceptionMgr.Publish(ex);
            }

            
        }
    }

    //For statistics like open and close positions that can stay with us 
    //usally for one trading day
    public class AutoStatistics
    {
        string Name;
        int Interval;
        bool ClearOnInterval;
        Timer t;
        public long Value;

        CustomLock Lck = new CustomLock();

        /// <summary>
        /// With clearonInterval true, the timer fires at once and then every interval milliseconds,
        /// each time resetting Value to 0. With false, no timer is created, and Value changes only
        /// through SetValue or writes to the public field.
        /// </summary>
        public AutoStatistics(string name,int interval,bool clearonInterval)
        {
            Name = name;
            Interval = interval;
            ClearOnInterval = clearonInterval;
            InitPerformanceCounter();

            if (clearonInterval)
            {
                t = new Timer(OnInterval, null, 0, Interval);
            }
        }

        /// <summary>
        /// Swaps in the new value atomically, then copies it to the counter if Enabled is true.
        /// </summary>
        public void SetValue(long value)
        {
            Interlocked.Exchange(ref  this.Value,value);
            UpdateCount();
        }

        private void OnInterval(object state)
        {
            if (ClearOnInterval)
                this.SetValue(0);
        }

        bool m_Enabled;

        AppPerformance AutoQueuePerformance;
        IAppPerformanceCounter countAppPerformanceCounter;


        //To enable lock while changing or reading enabled flag
        public bool Enabled
        {
            get
            {
                bool enabled;
                using (Lck.Lock())
                {
                    enabled = m_Enabled;
                }
                return enabled;
            }
            set
            {
                using (Lck.Lock())
                {
                    m_Enabled = value;
                }
            }
        }

        private void InitPerformanceCounter()
        {
            AutoQueuePerformance = new AppPerformance("AutoStatistics", new string[] { "Value" });

            //Reset the performance counter  before start.
            AutoQueuePerformance.Update("Value", Name, 0);

            //Save the reference for faster access of performance counters
            countAppPerformanceCounter = AutoQueuePerformance.GetAppPerformanceCounter("Value", Name);
        }       
        /// <summary>
        /// Writes only when Enabled is true and a counter was cached.
        /// </summary>
        private void UpdateCount()
        {
            if (Enabled && countAppPerformanceCounter != null)
            {
                using (Lck.Lock())
                {
                    countAppPerformanceCounter.DataValue = this.Value;     
                }
            }
        }
    }
}
