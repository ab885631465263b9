/*
 * Creates Windows performance counter categories and updates their counters under a process-wide
 * switch that can turn all counting off. Each AppPerformance owns one category: its constructor
 * creates the category when missing and records the instance in a static technical or business
 * list. Later calls fetch counters through GetPerformanceCounter, which opens each counter once
 * and caches it by name and instance. Writes to the counters of one AppPerformance, including
 * through the AppPerformanceCounter wrappers it hands out, all take that instance's lockObject.
 * The static GetCounters methods read every recorded category back into one pipe-separated text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    /// <summary>
    /// Wraps one counter for callers and shares the owning AppPerformance's lock, so reads and
    /// writes here are serialized with its Update and Increment calls. It does not check Enabled,
    /// so values set here change even when counting is off.
    /// </summary>
    public class AppPerformanceCounter:IAppPerformanceCounter
    {
        #region Fields
        
        PerformanceCounter counter;
        private object lockObject;        
        #endregion

        #region Properties
        /// <summary>
        /// PerformanceCounter RawValue
        /// </summary>
        public long DataValue
        {
            get
            {   
                long val;
                lock (lockObject)
                {
                    val = counter.RawValue;
                }
                return val;
            }
            set
            {
                lock(lockObject)
                {
                    counter.RawValue = value;
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a new instance of Application Performance Counter Class.
        /// </summary>
        /// <param name="performanceCounter"></param>
        /// <param name="counterLockObject"></param>
        internal AppPerformanceCounter(PerformanceCounter performanceCounter, object counterLockObject)
        {
            counter = performanceCounter;
            lockObject = counterLockObject;
        }
        #endregion
    }
    
    /// <summary>
    /// Creating two instances for one category name records both in the lists, so GetCounters
    /// reports that category twice.
    /// </summary>
    public class AppPerformance
    {
        private string m_Category;
        private PerformanceCategoryType m_CategoryType;

        /// <summary>
        /// Static lists of every AppPerformance whose constructor got past category creation.
        /// Instances built with the two-argument constructor always go to the technical list.
        /// </summary>
        private static IList<AppPerformance> PerformanceStore = new List<AppPerformance>();
        private static IList<AppPerformance> BusinessPerformanceStore = new List<AppPerformance>();

        /// <summary>
        /// Guards the process-wide Enabled flag, which every Update and Increment reads first.
        /// </summary>
        private static CustomLock rwlEnabled = new CustomLock();
        private static bool m_Enabled = true;

        /// <summary>
        /// To enable or disable performance counting
        /// </summary>
        public static bool Enabled
        {
            get
            {
                bool enabled;
                using (rwlEnabled.Lock())
                {
                    enabled = m_Enabled;
                }
                return enabled;
            }
            set
            {
                using (rwlEnabled.Lock())
                {
                    m_Enabled = value;
                }
            }

        }

        /// <summary>
        /// Category of the performance Counters
        /// </summary>
        public string Category
        {
            get { return m_Category; }
        }


        /// <summary>
        /// Accessor to the PerformanceCategoryType
        /// </summary>
        public PerformanceCategoryType CategoryType
        {
            get { return m_CategoryType; }
        }

        /// <summary>
        /// One lock per instance for counter writes and raw-value reads. It is handed to every
        /// wrapper this instance creates.
        /// </summary>
        readonly object lockObject = new object();

        /// <summary>
        /// To store the relation between the PerformanceCounter and the performance counter Key
        /// </summary>
        private Dictionary<CounterKey, System.Diagnostics.PerformanceCounter> CounterInformation = new Dictionary<CounterKey, System.Diagnostics.PerformanceCounter>();

        /// <summary>
        /// Constructor for AppPerformance
        /// </summary>
        /// <param name="category"></param>
        /// <param name="counters"></param>
        public AppPerformance(string category, string[] counters)
        {
            m_Category = category;
            m_CategoryType = PerformanceCategoryType.TECHNICAL;

            bool exsists = false;
            try
            {
                // A failed existence check is treated as a missing category, so creation is
                // attempted next.
                exsists = PerformanceCounterCategory.Exists(Category);
            }
            catch (Exception e)
            {
                exsists = false;
            }
            try
            {
                // When the category already exists, the counters array is not read, so counter
                // names not already in the category are not added.
                if (!exsists)
                {
                    CounterCreationData[] CollectionofPerformanceCounters = new CounterCreationData[counters.Length];

                    // Every counter is created as NumberOfItems64 and uses its own name as its
                    // help text.
                    for (int i = 0; i < counters.Length; i++)
                        CollectionofPerformanceCounters[i] = new CounterCreationData(counters[i], counters[i], PerformanceCounterType.NumberOfItems64);

                    CounterCreationDataCollection workQueuePerformanceCounterCollection = new CounterCreationDataCollection(CollectionofPerformanceCounters);

                    PerformanceCounterCategory.Create(Category, Category, workQueuePerformanceCounterCollection);
                }

                // Only reached when creation succeeded or was not needed. If Create throws, the
                // message goes to the console and this instance is left out of GetCounters.
                lock (PerformanceStore)
                {
                    PerformanceStore.Add(this);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        public AppPerformance(string category, PerformanceCategoryType categoryType, string[] counters)
        {
            m_Category = category;
            m_CategoryType = categoryType;

            bool exsists = false;
            try
            {
                exsists = PerformanceCounterCategory.Exists(Category);
            }
            catch (Exception e)
            {
                exsists = false;
            }
            try
            {
                if (!exsists)
                {
                    CounterCreationData[] CollectionofPerformanceCounters = new CounterCreationData[counters.Length];

                    for (int i = 0; i < counters.Length; i++)
                        CollectionofPerformanceCounters[i] = new CounterCreationData(counters[i], counters[i], PerformanceCounterType.NumberOfItems64);

                    CounterCreationDataCollection workQueuePerformanceCounterCollection = new CounterCreationDataCollection(CollectionofPerformanceCounters);

                    PerformanceCounterCategory.Create(Category, Category, workQueuePerformanceCounterCollection);
                }
                // Same steps as the other constructor, but the category type picks the list:
                // TECHNICAL goes to PerformanceStore and every other value to
                // BusinessPerformanceStore.
                if (CategoryType == PerformanceCategoryType.TECHNICAL)
                {
                    lock (PerformanceStore)
                    {
                        PerformanceStore.Add(this);
                    }
                }
                else
                {
                    lock(BusinessPerformanceStore)
                    {
                        BusinessPerformanceStore.Add(this);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }



        /// <summary>
        /// returns counter object for performance counter with specified counter name and instance name
        /// </summary>
        /// <param name="counter"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public IAppPerformanceCounter GetAppPerformanceCounter(string counter, string instance)
        {
            // If opening failed, null is returned.
            PerformanceCounter performanceCounter = GetPerformanceCounter(counter, instance);
            return performanceCounter == null ? null : new AppPerformanceCounter(performanceCounter, lockObject);
        }

        /// <summary>
        /// based upon the Counter and instance, provides the performance counter;
        /// If the object is not created then creates a performance counter else returns the already created counter.
        /// </summary>
        /// <param name="counter"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        PerformanceCounter GetPerformanceCounter(string counter, string instance)
        {
            // Counters are cached per (counter, instance) pair, so the first call for a pair opens
            // it and later calls reuse it.
            CounterKey key = new CounterKey(counter, instance);
            PerformanceCounter pCounter = null;

            lock (CounterInformation)
            {
                CounterInformation.TryGetValue(key, out pCounter);
            }
            try
            {
                if (pCounter == null)
                {
                    // An empty or whitespace-only instance name opens the category's
                    // single-instance counter. A null instance makes Trim throw, which the catch
                    // below publishes.
                    if (instance.Trim().Length > 0)
                        pCounter = new PerformanceCounter(Category, counter, instance, false);
                    else
                        pCounter = new PerformanceCounter(Category, counter, false);

                    // Leaves a newly opened counter at a raw value of zero, so counting starts
                    // from zero even if the shared counter held an older value.
                    lock (lockObject)
                    {
                        pCounter.RawValue = 1;
                        pCounter.RawValue = 0;
                    }

                    lock (CounterInformation)
                    {
                        CounterInformation[key] = pCounter;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are published rather than thrown. Whatever pCounter holds is returned,
                // which is null when the constructor itself failed, and the callers below skip
                // their update in that case.
                ExceptionMgr.Publish(e);
            }
            return pCounter;
        }


        /// <summary>
        /// updates the counter and the instance by 1.
        /// </summary>
        /// <param name="counter"></param>
        /// <param name="instance"></param>
        public void Update(string counter, string instance)
        {
            // When counting is disabled, the call returns before any counter is opened or changed.
            if (!Enabled)
                return;

            PerformanceCounter performanceCounter = GetPerformanceCounter(counter, instance);
            if (performanceCounter == null)
                return;
            lock (lockObject)
            {
                performanceCounter.Increment();
            }
        }


        /// <summary>
        /// Sets the single-instance counter of this name rather than adding to it; for example,
        /// Update("Queue", 42) leaves it reading 42.
        /// </summary>
        public void Update(string counter, long value)
        {
            if (!Enabled)
                return;

            PerformanceCounter performanceCounter = GetPerformanceCounter(counter, "");
            if (performanceCounter == null)
                return;
            lock (lockObject)
            {
                performanceCounter.RawValue = value;
            }
        }
        
        /// <summary>
        /// Sets the named instance to an absolute value. An empty instance name falls back to the
        /// single-instance counter.
        /// </summary>
        public void Update(string counter, string instance, long value)
        {
            if (!Enabled)
                return;

            PerformanceCounter performanceCounter = GetPerformanceCounter(counter, instance);
            if (performanceCounter == null)
                return;
            lock(lockObject)
            {
                performanceCounter.RawValue = value;
            }
        }
        /// <summary>
        /// Does the same as Update(counter, instance): adds one to the counter's raw value.
        /// </summary>
        public void Increment(string counterName, string instanceName)
        {
            if (!Enabled)
                return;

            PerformanceCounter performanceCounter = GetPerformanceCounter(counterName, instanceName);
            if (performanceCounter == null)
                return;
            lock (lockObject)
            {
                performanceCounter.Increment();
            }
        }

        /// <summary>
        /// gets the value of counter and instance in the form of string.
        /// </summary>
        /// <returns></returns>
        public string GetAppCounters()
        {

            // Reads the whole category in one snapshot and builds counter_instance=value| entries;
            // a counter "Orders" with instance "A" at 5 gives "Orders_A=5|". An empty category
            // returns an empty string, and read errors are not caught here.
            string strv = "";
            PerformanceCounterCategory perfromanceCategory = new PerformanceCounterCategory(Category);
            InstanceDataCollectionCollection instancedata = perfromanceCategory.ReadCategory();

            if (instancedata.Count > 0)
            {
                InstanceDataCollection[] categoryinstance = new InstanceDataCollection[instancedata.Values.Count];
                instancedata.Values.CopyTo(categoryinstance, 0);

                for (int j = 0; j < categoryinstance.Length; j++)
                {
                    InstanceData[] instance = new InstanceData[categoryinstance[j].Values.Count];
                    categoryinstance[j].Values.CopyTo(instance, 0);

                    for (int k = 0; k < instance.Length; k++)
                    {
                        strv += categoryinstance[j].CounterName + "_" + instance[k].InstanceName + "=" + instance[k].RawValue.ToString() + "|";
                    }

                }
            }
            return strv;
        }
      

        /// <summary>
        /// Joins the text of every technical category, then every business one.
        /// </summary>
        public static string GetCounters()
        {

            AppPerformance categoryInfo;
            string ret = "";
            
            AppPerformance[] tempStore=null;
            // Each list is copied under its lock and read after the lock is released, so slow
            // category reads do not block constructors adding to the lists.
            lock (PerformanceStore)
            {
                tempStore = new AppPerformance[PerformanceStore.Count];
                PerformanceStore.CopyTo(tempStore, 0);
            }
            for (int rec = 0; rec < tempStore.Length; rec++)
            {
                categoryInfo = tempStore[rec];
                ret += categoryInfo.GetAppCounters();
            }
            tempStore = null;

            lock (BusinessPerformanceStore)
            {
                tempStore = new AppPerformance[BusinessPerformanceStore.Count];
                BusinessPerformanceStore.CopyTo(tempStore, 0);
            }
            for (int rec = 0; rec < tempStore.Length; rec++)
            {
                categoryInfo = tempStore[rec];
                ret += categoryInfo.GetAppCounters();
            }
            return ret;
        }


        /// <summary>
        /// Only the list matching categoryType is read. Any other value returns an empty string.
        /// </summary>
        public static string GetCounters(PerformanceCategoryType categoryType)
        {

            AppPerformance categoryInfo;
            string ret = "";

            if (categoryType == PerformanceCategoryType.TECHNICAL)
            {

                AppPerformance[] tempStore=null;
                lock (PerformanceStore)
                {
                    tempStore = new AppPerformance[PerformanceStore.Count];
                    PerformanceStore.CopyTo(tempStore, 0);
                }
                for (int rec = 0; rec < tempStore.Length; rec++)
                {
                    categoryInfo = tempStore[rec];
                    ret += categoryInfo.GetAppCounters();
                }
            }
            else if (categoryType == PerformanceCategoryType.BUSINESS)
            {
                AppPerformance[] tempStore=null;
                lock (BusinessPerformanceStore)
                {
                    tempStore = new AppPerformance[BusinessPerformanceStore.Count];
                    BusinessPerformanceStore.CopyTo(tempStore, 0);
                }

                for (int rec = 0; rec < tempStore.Length; rec++)
                {
                    categoryInfo = tempStore[rec];
                    ret += categoryInfo.GetAppCounters();
                }

            }
            return ret;
        }
    }
}
