/*
 * Defines the object stores behind the order system's caches, plus a small thread registry and two
 * helper types. The sorted stores (BinarySortedList, SortedDictStore and the comparer overload of
 * ListLockStore.Add) keep an ArrayList ordered by binary-searching for an insertion point and
 * inserting there. The keyed and list stores wrap a HybridDictionary, an ArrayList or a fixed
 * array, and guard it with a reader/writer lock, a monitor lock, or nothing. Most GetItemList
 * methods build their result with Array.CreateInstance from a stored element type, so callers can
 * cast it to a typed array. ThreadFactory keeps the threads it creates in a keyed store so they
 * can be listed, freed one by one, or aborted together on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RENBEMEX.OMS.Common
{
    #region Store Interfaces
    /// <summary>
    /// Marker for items kept in the stores.
    /// </summary>
    public interface IStoreItem
    {
    }

    /// <summary>
    /// An item found by key in the array stores; KeyEquals gives 0 for a match.
    /// </summary>
    public interface IArrayItem
    {
        /// <summary>
        /// SortedDictStore.Add also reads the sign: a negative result from the item at the
        /// insertion point puts the new item one place after it, and GetAll and Remove scan with
        /// this method rather than with CompareTo.
        /// </summary>
        int KeyEquals(object key);
    }

    /// <summary>
    /// An item of SortedDictStore: matched by KeyEquals and ordered by CompareTo.
    /// </summary>
    public interface IComparableItem : IArrayItem, IComparable
    {
    }

    /// <summary>
    /// The items of FixedDictStore, matched through Equals.
    /// </summary>
    public abstract class ItemKeyComparer
    {
    }

    /// <summary>
    /// The list stores: ListStore and ListLockStore.
    /// </summary>
    public interface IStoreList
    {
        object this[int index] { get; set; }
        int Add(object storeItem);
        /// <summary>
        /// ListLockStore inserts at the position the comparer gives and returns that index; the
        /// result is sorted only if the list already follows the same comparer.
        /// </summary>
        int Add(object storeItem, System.Collections.IComparer comparer);
        int BinarySearch(object value, System.Collections.IComparer comparer);
        void Clear();
        bool Contains(object storeItem);
        void CopyFrom(IStoreList list);
        void CopyTo(Array array, int index);
        int Count();
        object[] GetItemList();
        /// <summary>
        /// ListLockStore returns the items from startPosition to the end; a start equal to the
        /// count gives an empty array.
        /// </summary>
        object[] GetItemList(int startPosition);
        int IndexOf(object value);
        void Insert(int index, object value);
        void RemoveAt(int index);
        /// <summary>
        /// ListLockStore scans linearly from the start and returns the first index the comparer
        /// reports as equal, or -1, so no sort order is needed.
        /// </summary>
        int Search(object value, System.Collections.IComparer comparer);
        void Sort(System.Collections.IComparer comparer);
    }

    /// <summary>
    /// The keyed stores: DictStore, HashSyncStore, HybridDictSyncStore and ArrayDictStore.
    /// </summary>
    public interface IStoreDict
    {
        string Name { get; }
        object[] ItemList { get; }
        /// <summary>
        /// In HybridDictSyncStore the setter adds the key or replaces its value, while Add below
        /// throws on a key that is already present.
        /// </summary>
        object this[object key] { get; set; }
        object Get(object key);
        void Add(object key, object storeItem);
        object[] GetItemList();
        int Count();
        bool Contains(object key);
        void Remove(object key);
        void Clear();
    }

    /// <summary>
    /// A list kept in sort order: BinarySortedList.
    /// </summary>
    public interface ISortedList
    {
        string Name { get; }
        object this[int index] { get; }
        object Get(int pos);
        int Add(object storeItem);
        object[] GetItemList();
        /// <summary>
        /// BinarySortedList appends srcCount items of srcList, starting at srcStart, to the end of
        /// its list, without placing them by its comparer.
        /// </summary>
        void OverwriteIndexedRange(System.Collections.ArrayList srcList, int srcStart, int srcCount);
        int Count();
        bool Contains(object storeItem);
        int Remove(object storeItem);
        void RemoveRange(int start, int count);
    }

    /// <summary>
    /// A keyed list kept in sort order: SortedDictStore.
    /// </summary>
    public interface ISortedKeyList
    {
        int BinarySearch(object value);
        void Add(object key, object obj);
        object Get(object key);
        /// <summary>
        /// SortedDictStore returns every item from the first match through the last later match, or
        /// an empty array.
        /// </summary>
        object[] GetAll(object key);
        object[] GetItemList();
        int Count();
        bool Contains(object key);
        void Remove(object key);
    }
    #endregion Store Interfaces

    /// <summary>
    /// Registry of background threads kept by name, so they can be listed, freed one at a time, or
    /// all aborted by Dispose; Instance gives one shared registry.
    /// </summary>
    public class ThreadFactory : IDisposable
    {
        /// <summary>
        /// Keyed by the generated thread name, so each thread can be found again by FreeThread.
        /// </summary>
        private IStoreDict m_StoreThread;
        public static ThreadFactory Instance = new ThreadFactory();
        bool m_IsDisposed = false;

        #region Consturctors
        public ThreadFactory()
        {
            // The store is created with the Thread type, so the casts to Thread[] in FreeAll and
            // GetThreadDetails hold only if the store builds its item array with that type.
            m_StoreThread = StoreFactory.CreateDictStore("ThreadFactory", true, typeof(System.Threading.Thread));
        }
        #endregion Consturctors

        #region Public Properties
        public bool IsDisposed
        {
            get
            {
                return m_IsDisposed;
            }
            set
            {
                m_IsDisposed = value;
            }
        }
        #endregion Public Properties

        /// <summary>
        /// Marks the factory disposed before aborting the threads; IsDisposed is only a flag, and
        /// the other methods keep working after it is set.
        /// </summary>
        public void Dispose()
        {
            this.IsDisposed = true;
            FreeAll();
        }

        /// <summary>
        /// Works on a snapshot from GetItemList; aborted threads stay in the store because nothing
        /// here removes them.
        /// </summary>
        private void FreeAll()
        {
            Thread[] threads = (Thread[])this.m_StoreThread.GetItemList();
            foreach (Thread thread in threads)
            {
                if (thread.IsAlive)
                {
                    thread.Abort();
                }
            }
        }

        /// <summary>
        /// Removes the thread from the store by its name, then aborts it if it is still running; a
        /// null thread is ignored.
        /// </summary>
        public void FreeThread(Thread thread)
        {
            try
            {
                if (thread != null)
                {
                    // The lock covers the Contains and Remove pair, so no other FreeThread call
                    // can remove the same name between them.
                    lock (m_StoreThread)
                    {
                        if (thread.Name != null && m_StoreThread.Contains(thread.Name))
                        {
                            m_StoreThread.Remove(thread.Name);
                        }
                    }
                    // Aborted outside the lock, so the store is not held while the thread is
                    // stopped.
                    if (thread.IsAlive)
                    {
                        thread.Abort();
                    }
                }
            }
            catch (ThreadAbortException th)
            {
                // A ThreadAbortException that reaches this handler is written to the console
                // instead of being handled further.
                Console.WriteLine(th.Message);
            }
        }

        /// <summary>
        /// Creates the thread but does not start it; the caller must call Start. Returns null if
        /// either argument is null.
        /// </summary>
        public Thread GetNewThread(ThreadStart threadstart, string threadname)
        {
            if (threadname == null || threadstart == null)
            {
                return null;
            }
            Thread thread = new Thread(threadstart);
            // Background threads do not keep the process alive after its foreground threads end.
            thread.IsBackground = true;
            // The hash code suffix separates threads given the same name; for example "worker"
            // with hash code 42 becomes "worker_42".
            string Name = threadname + "_" + thread.GetHashCode().ToString();
            thread.Name = Name;
            // A name already in the store is not replaced, so only the first thread under that
            // name can be found by FreeThread.
            if (!m_StoreThread.Contains(Name))
            {
                m_StoreThread.Add(Name, thread);
            }
            return thread;
        }

        /// <summary>
        /// Each line has the form "Thread" + index + ": " + name + "_" + state; with the name
        /// "worker_42" and a running thread, the first line is "Thread0: worker_42_Running".
        /// </summary>
        public string[] GetThreadDetails()
        {
            Thread[] threads = (Thread[])this.m_StoreThread.GetItemList();
            string[] details = new string[threads.Length];
            for (int i = 0; i < threads.Length; i++)
            {
                details[i] = "Thread" + i.ToString() + ": " + threads[i].Name + "_" + threads[i].ThreadState.ToString();
            }
            return details;
        }
    }

	/// <summary>
	/// ArrayList kept in the order of Comparer: Add binary-searches for an insertion point, and
	/// Remove and BinarySearch use the same comparer, so all three depend on that order being kept.
	/// </summary>
	public class BinarySortedList : ISortedList
	{
		#region Private Fields
        /// <summary>
        /// Kept sorted by Comparer only while it changes through Add, Remove, RemoveAt,
        /// RemoveRange, Clear or Sort; Insert-style range methods and the items constructors do not
        /// sort.
        /// </summary>
        private System.Collections.ArrayList m_StoreItemList;
		/// <summary>
		/// Element type of the arrays GetItemList builds; it must be a reference type so the result
		/// can be cast to object[].
		/// </summary>
		System.Type StoreType = null;
		#endregion Private Fields

		#region Protected Properties
		/// <summary>
		/// Reports the item count, so three items give "3 items".
		/// </summary>
		public string Name
		{
			get
			{
				return Count().ToString()+ " items" ;
			}
		}

		private void SetName(string name)
		{
		}
		protected System.Collections.ArrayList StoreItemList
		{
			get
			{
				return m_StoreItemList;
			}
		}
		#endregion Protected Properties
		#region Indexer
		/// <summary>
		/// Read-only; an index outside 0 to Count()-1 yields null instead of an exception, unlike
		/// Get.
		/// </summary>
		public object this[int index]
		{
			get
			{
				if (index >= 0 && index < Count())
				{
					return m_StoreItemList[index];
				}	
				return null;
			}
		}
		#endregion Indexer
        /// <summary>
        /// The default comparer casts both items to IComparable, so with it every stored item must
        /// implement IComparable.
        /// </summary>
        private System.Collections.IComparer Comparer = new SortedListComparer();

		#region Constructors
		public BinarySortedList(string name)
		{	
			SetName(name);
			m_StoreItemList = new System.Collections.ArrayList();
			StoreType = typeof(object);
		}

        /// <summary>
        /// Leaves m_StoreItemList null, so the list must not be used after this constructor alone.
        /// </summary>
        internal BinarySortedList()
        {
        }

		internal BinarySortedList(string name, int capacity)
		{	
			SetName(name);
			m_StoreItemList = new System.Collections.ArrayList(capacity);
			StoreType = typeof(object);
		}

		/// <summary>
		/// A null type falls back to object, as in the other typed constructors.
		/// </summary>
		internal BinarySortedList(string name, System.Type type)
		{	
			if (type == null)
			{
				StoreType = typeof(object);
			}
			else
			{
				StoreType = type;
			}
			SetName(name);
            m_StoreItemList = new System.Collections.ArrayList();
		}

		internal BinarySortedList(string name, int capacity, System.Type type)
		{	
			if (type == null)
			{
				StoreType = typeof(object);
			}
			else
			{
				StoreType = type;
			}
			SetName(name);
			m_StoreItemList = new System.Collections.ArrayList(capacity);
		}

		/// <summary>
		/// The comparer is taken as given; a null one makes BinarySearch and Remove use the default
		/// order of ArrayList, which Add then matches.
		/// </summary>
		internal BinarySortedList(string name, int capacity, System.Type type, System.Collections.IComparer comparer)
		{	
			if (type == null)
			{
				StoreType = typeof(object);
			}
			else
			{
				StoreType = type;
			}
			SetName(name);
			m_StoreItemList = new System.Collections.ArrayList();
            Comparer = comparer;
		}

		internal BinarySortedList(string name, int capacity, System.Type type, System.Collections.IComparer comparer, System.Collections.ICollection items)
		{	
			if (type == null)
			{
				StoreType = typeof(object);
			}
			else
			{
				StoreType = type;
			}
			SetName(name);
			// The collection is copied in its given order and not sorted, so Add, Remove and
			// BinarySearch give correct positions only if the items already follow the comparer.
			m_StoreItemList = new System.Collections.ArrayList(items);
            Comparer = comparer;
		}
		
		internal BinarySortedList(string name, int capacity, System.Type type, System.Collections.IComparer comparer, object[] items)
		{	
			if (type == null)
			{
				StoreType = typeof(object);
			}
			else
			{
				StoreType = type;
			}
			SetName(name);
			m_StoreItemList = new System.Collections.ArrayList((System.Collections.ICollection) items);
            Comparer = comparer;
		}
		#endregion Constructors

		#region ISortedList Members

		/// <summary>
		/// Unlike the indexer, an index out of range throws from the ArrayList.
		/// </summary>
		public virtual object Get(int pos)
		{
			return m_StoreItemList[pos];
		}
		/// <summary>
		/// Returns the index where the item was placed. With items 1, 3, 5: adding 4 searches to
		/// ~2, 5 is not lower, so it goes in at 2; adding 3 inserts at the index the search found,
		/// ahead of that equal item; adding 9 gives ~3, equal to the count, so it is appended at 3.
		/// </summary>
		public virtual int Add(object storeItem)
		{
            int pos = 0;
            int notfound, next;
            // An empty list needs no search, and the first item goes at 0.
            if (m_StoreItemList.Count == 0)
            {
                pos = m_StoreItemList.Add(storeItem);
                return pos;
            }

            notfound = BinarySearch(storeItem);
            // A match gives the index of an equal item; inserting there keeps the order because
            // the new item equals its neighbour.
            if (notfound >= 0)
            {
                pos = notfound;
                m_StoreItemList.Insert(pos, storeItem);
            }
            else
            {
                // A negative search result is the bitwise complement of the index of the first
                // larger item, or of the count when none is larger.
                next = ~notfound;
                if (next < StoreItemList.Count)
                {
                    // The item at the insertion point is compared in the order the search used:
                    // Comparer, or the default order when it is null.
                    object arrayItem = StoreItemList[next];
                    int result = (Comparer ?? System.Collections.Comparer.Default).Compare(arrayItem, storeItem);
                    if (result < 0)
                    {
                        pos = next + 1;
                    }
                    else
                    {
                        pos = next;
                    }
                    m_StoreItemList.Insert(pos, storeItem);
                }
                else
                {
                    // The item is larger than everything in the list, so it goes at the end.
                    pos = m_StoreItemList.Add(storeItem);
                }
            }
            return pos;
		}
		public virtual object[] GetItemList()
		{
			object[] items;
            // The array has the runtime type StoreType, so callers can cast it to that array type;
            // an item that cannot be stored as StoreType makes CopyTo throw.
            items = (object[])System.Array.CreateInstance(StoreType, m_StoreItemList.Count);
            m_StoreItemList.CopyTo(items, 0);
			return items;
		}

		/// <summary>
		/// Existing items are kept; GetRange throws if srcStart and srcCount do not lie within
		/// srcList.
		/// </summary>
		public virtual void OverwriteIndexedRange(System.Collections.ArrayList srcList, int srcStart, int srcCount)
		{
			StoreItemList.AddRange(srcList.GetRange(srcStart, srcCount));
		}

		public virtual int Count()
		{
			return m_StoreItemList.Count;
		}
		/// <summary>
		/// Uses Equals over the whole list, not the comparer, so it finds only items equal by
		/// Equals.
		/// </summary>
		public virtual bool Contains(object storeItem)
		{
			return m_StoreItemList.Contains(storeItem);
		}
        /// <summary>
        /// Finds the item by binary search with Comparer and removes the one found, returning its
        /// former index or -1. Among equal items, which one is removed depends on where the search
        /// lands.
        /// </summary>
        public virtual int Remove(object storeItem)
        {
            int pos = m_StoreItemList.BinarySearch(storeItem, Comparer);
            if (pos >= 0 && pos < m_StoreItemList.Count)
            {
                m_StoreItemList.RemoveAt(pos);
                return pos;
            }
            return -1;
        }

		public virtual void RemoveRange(int start, int count)
		{
			StoreItemList.RemoveRange(start, count);
		}

		#endregion
		#region IList Members
		public void Clear()
		{
			m_StoreItemList.Clear();
		}
		
		/// <summary>
		/// A null comparer throws before anything changes.
		/// </summary>
		public void Sort(System.Collections.IComparer comparer)
		{
			if (comparer ==  null)
			{
				throw new System.ArgumentNullException("comparer");
			}
            // Stored so that later Add, Remove and BinarySearch search the order this sort
            // produces.
            Comparer = comparer;
			m_StoreItemList.Sort(comparer);
		}
		
		/// <summary>
		/// The list must be in Comparer order; the result is an index, or a negative complement as
		/// used by Add.
		/// </summary>
		public int BinarySearch(object value)
		{
			return m_StoreItemList.BinarySearch(value, Comparer);
		}
		
		/// <summary>
		/// A linear scan that needs no sort order and returns the first index where the comparer
		/// gives 0, or -1.
		/// </summary>
		public int SequentialSearch(object value, System.Collections.IComparer comparer)
		{
			for (int i = 0; i < m_StoreItemList.Count; i++)
			{
				if (comparer.Compare(value, m_StoreItemList[i]) == 0)
				{
					return i;
				}
			}
			return -1;
		}
		
		public int IndexOf(object value)
		{
			return m_StoreItemList.IndexOf(value);
		}
		
		public int IndexOf(object value, int startIndex)
		{
			return m_StoreItemList.IndexOf(value, startIndex);
		}

		public int IndexOf(object value, int startIndex, int count)
		{
			return m_StoreItemList.IndexOf(value, startIndex, count);
		}
		
		public void CopyTo(System.Array array, int index)
		{
			StoreItemList.CopyTo(array, index);
		}
		public void CopyTo(System.Array array)
		{
			StoreItemList.CopyTo(array);
		}
		public void CopyTo(int index, System.Array array, int arrayIndex, int count)
		{
			StoreItemList.CopyTo(index, array, arrayIndex, count);
		}
		
		public void RemoveAt(int index)
		{
			m_StoreItemList.RemoveAt(index);
		}

		public void TrimToSize()
		{
			m_StoreItemList.TrimToSize();
		}
		
		#endregion Membetrs
		/// <summary>
		/// Gives the count text from Name, for example "0 items" when empty.
		/// </summary>
		public override string ToString()
		{
			return Name; 
		}
	}
    
    /// <summary>
    /// Carries a piece of text and whether a line break should follow it.
    /// </summary>
    public  class ConsoleDataArgs : EventArgs
	{
		private bool m_NewLine;
		private string m_Data;

		public bool NewLine
		{
			get
			{
				return m_NewLine;
			}
			set
			{
				m_NewLine = value;
			}
		}

		public string Data
		{
			get
			{
				return m_Data;
			}
			set
			{
				m_Data = value;
			}
		}
		
		/// <summary>
		/// The one-argument form sets NewLine to true.
		/// </summary>
		public ConsoleDataArgs(string data):this(data, true)
		{
			Data = data;
		}
		public ConsoleDataArgs(string data, bool newline)
		{
			Data = data;
			m_NewLine = newline;
		}
    }

    /// <summary>
    /// Orders two items by the first one's CompareTo; an item that is not IComparable throws
    /// InvalidCastException, and a null first item throws NullReferenceException.
    /// </summary>
    public class SortedListComparer : System.Collections.IComparer
    {
        public int Compare(object x, object y)
        {
            System.IComparable _x = (System.IComparable)x;
            System.IComparable _y = (System.IComparable)y;
            return _x.CompareTo(_y);
        }
    }
    /// <summary>
    /// Compares the same way as SortedListComparer.
    /// </summary>
    public class SortedKeyListComparer : System.Collections.IComparer
    {
        public int Compare(object x, object y)
        {
            System.IComparable _x = (System.IComparable)x;
            System.IComparable _y = (System.IComparable)y;
            return _x.CompareTo(_y);
        }
    }
    /// <summary>
    /// Sorted list of IComparableItem objects with keyed lookup: positions come from binary
    /// searches with the default ArrayList comparer, which calls the items' CompareTo, and matching
    /// scans use KeyEquals. Items must therefore be able to compare against both other items and
    /// bare keys.
    /// </summary>
    internal class SortedDictStore : ISortedKeyList
    {
        private System.Collections.ArrayList m_StoreItemList;
        SortedListComparer comparer = null;
        #region Protected Properties
        public string Name
        {
            get
            {
                return Count().ToString() + " items";
            }
        }

        private void SetName(string name)
        {
        }
        public object[] ItemList
        {
            get
            {
                return GetItemList();
            }
        }
        protected System.Collections.ArrayList StoreItemList
        {
            get
            {
                return m_StoreItemList;
            }
        }
        #endregion Protected Properties
        #region Indexer
        /// <summary>
        /// The getter returns null for a null key without searching.
        /// </summary>
        public object this[object key]
        {
            get
            {
                if (key != null)
                {
                    return Get(key);
                }
                return null;
            }
            // Only IComparableItem values are accepted; anything else throws InvalidCastException
            // before Add is reached.
            set
            {
                if (value == null)
                {
                    throw (new System.NullReferenceException("Null object while adding to the store."));
                }
                else if (!(value is IComparableItem))
                {
                    throw (new System.InvalidCastException("Type should be IArrayItem"));
                }
                Add(key, value);
            }
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException for a position outside the list instead of returning
        /// null.
        /// </summary>
        public object ItemAt(int pos)
        {
            if (pos < 0 || pos >= StoreItemList.Count)
            {
                throw (new System.ArgumentOutOfRangeException("Pos", "Pos is beyond Item List"));
            }
            return StoreItemList[pos];
        }
        #endregion Indexer

        #region Constructors
        public SortedDictStore(string name, int capacity)
        {
            m_StoreItemList = new System.Collections.ArrayList(capacity);
            comparer = new SortedListComparer();
            SetName(name);
        }
        #endregion Constructors

        #region ISortedKeyList Members

        /// <summary>
        /// Uses the default comparer, so the outcome rests on the items' own CompareTo against the
        /// value.
        /// </summary>
        public int BinarySearch(object value)
        {

            return m_StoreItemList.BinarySearch(value);
        }
        /// <summary>
        /// The key is only checked for null; the position comes from obj itself, found with the
        /// items' CompareTo.
        /// </summary>
        public void Add(object key, object obj)
        {
            if (key == null || obj == null)
            {
                throw (new System.ArgumentNullException("key/obj", "Cannot add null key or object to the store."));
            }
            int pos = 0;
            int notfound, next;
            if (m_StoreItemList.Count == 0)
            {
                m_StoreItemList.Add(obj);
                return;
            }
            // Same placement steps as BinarySortedList.Add: a match inserts at the index found,
            // otherwise the complement gives the first larger item or the end.
            notfound = BinarySearch(obj);
            if (notfound >= 0)
            {
                pos = notfound;
                m_StoreItemList.Insert(pos, obj);
            }
            else
            {
                next = ~notfound;
                if (next < StoreItemList.Count)
                {
                    // The item at the insertion point is asked KeyEquals with the new object; a
                    // negative result puts the new item one place after it.
                    IComparableItem arrayItem = (IComparableItem)StoreItemList[next];
                    int result = arrayItem.KeyEquals(obj); 
                    if (result < 0)
                    {
                        pos = next + 1;
                    }
                    else
                    {
                        pos = next;
                    }
                    m_StoreItemList.Insert(pos, obj);
                }
                else
                {
                    m_StoreItemList.Add(obj);
                }
            }
        }

        /// <summary>
        /// Returns the item the binary search lands on, which may be any one of several items
        /// matching the key, or null if none matches.
        /// </summary>
        public object Get(object key)
        {
            object obj = null;
            // The key is passed to the search as is, so the items' CompareTo must accept the key
            // type.
            int pos = m_StoreItemList.BinarySearch(key);
            if (pos >= 0 && pos < StoreItemList.Count)
            {
                return StoreItemList[pos];
            }
            return obj;
        }

        /// <summary>
        /// Returns the run from the first item whose key matches up to the last later item whose
        /// key matches. If no item matches, it returns an empty array.
        /// </summary>
        public object[] GetAll(object key)
        {
            object[] items;
            int pos, next;
            pos = m_StoreItemList.BinarySearch(key);
            if (pos >= 0 && pos < StoreItemList.Count)
            {
                // The search may land anywhere in a run of matches, so step back to its start.
                while (pos > 0 && ((IComparableItem)StoreItemList[pos - 1]).KeyEquals(key) == 0)
                    pos--;
                next = pos;
                int equals = -1;
                // The scan runs to the end of the list and keeps the last index that matches. With
                // matches at 2, 3 and 5, pos is 2 and next is 5, so indexes 2 to 5, four items,
                // are copied.
                for (int i = pos + 1; i < StoreItemList.Count; i++)
                {
                    IComparableItem arrayItem = (IComparableItem)StoreItemList[i];
                    equals = arrayItem.KeyEquals(key);
                    if (equals == 0)
                    {
                        next = i;
                    }

                }



                // When only the found item matches, pos equals next and a one-item array is
                // returned.
                if (pos < next)
                {
                    items = new object[next - pos + 1];
                    StoreItemList.CopyTo(pos, items, 0, items.Length);
                }
                else
                {
                    items = new object[1];
                    items[0] = StoreItemList[pos];
                }
            }
            else
            {
                items = new object[0];
            }
            return items;
        }

        public object[] GetItemList()
        {
            object[] items = new object[m_StoreItemList.Count];

            m_StoreItemList.CopyTo(items, 0);
            return items;
        }

        public int Count()
        {
            return m_StoreItemList.Count;
        }

        /// <summary>
        /// An item counts as present only if Get finds it, so a key that the binary search misses
        /// gives false.
        /// </summary>
        public virtual bool Contains(object key)
        {
            if (Get(key) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A linear scan with KeyEquals that removes the first match only; an unknown key changes
        /// nothing.
        /// </summary>
        public void Remove(object key)
        {
            IArrayItem arrayItem;
            for (int i = 0; i < m_StoreItemList.Count; i++)
            {
                arrayItem = (IArrayItem)m_StoreItemList[i];
                if (arrayItem.KeyEquals(key) == 0)
                {
                    m_StoreItemList.RemoveAt(i);
                    return;
                }
            }
        }
        #endregion

        public void Clear()
        {
            m_StoreItemList.Clear();
        }

    }

	/// <summary>
	/// A fixed number of boolean conditions set by index, by name, or in sequence, with IsAllTrue
	/// true only when all are set.
	/// </summary>
	public class MultiBoolean
	{
		/// <summary>
		/// Next slot for Set(bool); it is not bounded, so more calls than Count throw
		/// IndexOutOfRangeException.
		/// </summary>
		int m_CurrentIndex;
		bool[] m_Conditions;
		public MultiBoolean(int count)
		{
			m_Conditions = new bool[count];
		}

		/// <summary>
		/// The index must lie within the size given to the constructor.
		/// </summary>
		public void Set(int index, bool value)
		{
			m_Conditions[index] = value;
		}

		/// <summary>
		/// Maps names to slot indexes in the order SetItemName is called.
		/// </summary>
		private System.Collections.Specialized.ListDictionary m_Names = new System.Collections.Specialized.ListDictionary();
		private int count;
        
		/// <summary>
		/// A name never given to SetItemName unboxes null to int and throws.
		/// </summary>
		public void Set(string name, bool value)
		{
			int index = (int)m_Names[name];
			m_Conditions[index] = value;
		}

		public bool Get(int index)
		{
			return m_Conditions[index];
		}

		/// <summary>
		/// Returns 0 for the first name, 1 for the second, and so on; the index is not checked
		/// against the number of conditions, and naming the same name again maps it to a new index.
		/// </summary>
		public int SetItemName(string name)
		{
			int index = count;
			m_Names[name] = index;
			count++;
			return index;
		}
		/// <summary>
		/// Fills slots in order, starting at 0, independently of the named slots.
		/// </summary>
		public void Set(bool value)
		{
			m_Conditions[m_CurrentIndex] = value;
			m_CurrentIndex++;
		}

		/// <summary>
		/// Every condition starts false, so this stays false until all are set; with zero
		/// conditions it returns true.
		/// </summary>
		public bool IsAllTrue
		{
			get
			{
				foreach (bool data in m_Conditions)
				{
					if (data == false)
					{
						return false;
					}
				}
				return true;
			}
		}

		public int Count
		{
			get
			{
				return m_Conditions.Length;
			}
		}
    }

    /// <summary>
    /// ArrayList guarded by a monitor lock on the list itself. Methods call one another inside the
    /// lock, which the monitor allows on the same thread, so Count, the indexer and IndexOf can be
    /// used from within locked blocks.
    /// </summary>
    [Serializable()]
    internal class ListLockStore : IStoreList
    {
        /// <summary>
        /// Also the lock object of every member; code that locks it from outside joins the same
        /// lock.
        /// </summary>
        private System.Collections.ArrayList m_StoreItemList;
        /// <summary>
        /// Element type of the arrays built by GetItemList; a value type here would make the cast
        /// to object[] fail.
        /// </summary>
        System.Type StoreType = null;

        #region Protected Properties
        public string Name
        {
            get
            {
                return Count().ToString() + " items";
            }
        }

        private void SetName(string name)
        {
        }
        protected System.Collections.ArrayList StoreItemList
        {
            get
            {
                return m_StoreItemList;
            }
        }
        #endregion Protected Properties
        #region Indexer
        public object this[int index]
        {
            get
            {
                // The bounds are checked under the lock. This returns null instead of
                // throwing when the index is out of range.
                lock (m_StoreItemList)
                {
                    if (index >= 0 && index < Count())
                    {
                        return m_StoreItemList[index];
                    }
                }
                return null;
            }
            set
            {
                lock (m_StoreItemList)
                {
                    m_StoreItemList[index] = value;
                }
            }
        }
        #endregion Indexer
        #region Constructors
        public ListLockStore(string name)
        {
            SetName(name);
            m_StoreItemList = new System.Collections.ArrayList();
            StoreType = typeof(object);
        }
        public ListLockStore(string name, int capacity)
        {
            SetName(name);
            m_StoreItemList = new System.Collections.ArrayList(capacity);
            StoreType = typeof(object);
        }

        public ListLockStore(string name, System.Type type)
        {
            if (type == null)
            {
                StoreType = typeof(object);
            }
            else
            {
                StoreType = type;
            }
            SetName(name);
            m_StoreItemList = new System.Collections.ArrayList();
        }

        public ListLockStore(string name, int capacity, System.Type type)
        {
            if (type == null)
            {
                StoreType = typeof(object);
            }
            else
            {
                StoreType = type;
            }
            SetName(name);
            m_StoreItemList = new System.Collections.ArrayList(capacity);
        }
        #endregion Constructors

        #region IStoreList Members

        /// <summary>
        /// Throws from the ArrayList when pos is out of range, unlike the indexer.
        /// </summary>
        public virtual object Get(int pos)
        {
            lock (m_StoreItemList)
            {
                return m_StoreItemList[pos];
            }
        }
        /// <summary>
        /// Appends without any ordering; null items are refused here, though Insert and the indexer
        /// setter accept them.
        /// </summary>
        public virtual int Add(object storeItem)
        {
            if (storeItem == null)
            {
                throw new ArgumentNullException("storeItem", "storeItem cannot be null while adding to IStoreList");
            }
            int pos = 0;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.Add(storeItem);
            }
            return pos;
        }
        /// <summary>
        /// The search, the comparison and the insert all run under one lock, so no other thread can
        /// change the list between finding the position and inserting. With 10, 20, 30 and an item
        /// of 25, the search gives ~2 and 30 is not lower, so 25 goes in at 2; an item of 40 gives
        /// ~3 and is appended.
        /// </summary>
        public int Add(object storeItem, System.Collections.IComparer comparer)
        {
            if (storeItem == null)
            {
                throw (new ArgumentNullException("storeItem", "storeItem cannot be null while adding to IStoreList"));
            }
            else if (comparer == null)
            {
                throw (new ArgumentNullException("comparer", "comparer cannot be null while adding storeItem to IStoreList"));
            }
            int pos = 0;
            lock (m_StoreItemList)
            {
                if (m_StoreItemList.Count == 0)
                {
                    pos = m_StoreItemList.Add(storeItem);
                    return pos;
                }
                // BinarySearch takes the same monitor again on this thread, which the lock allows.
                int notfound = BinarySearch(storeItem, comparer);
                if (notfound >= 0)
                {
                    pos = notfound;
                    m_StoreItemList.Insert(pos, storeItem);
                }
                else
                {
                    int next = ~notfound;
                    if (next < StoreItemList.Count)
                    {
                        object arrayItem = StoreItemList[next];
                        // The comparer is applied with the list item first and the new item
                        // second; a negative result puts the new item after that list item.
                        int result = comparer.Compare(arrayItem, storeItem);
                        if (result < 0)
                        {
                            pos = next + 1;
                        }
                        else
                        {
                            pos = next;
                        }
                        m_StoreItemList.Insert(pos, storeItem);
                    }
                    else
                    {
                        pos = m_StoreItemList.Add(storeItem);
                    }
                }
            }
            return pos;
        }
        /// <summary>
        /// The copy is made under the lock, so it is a consistent snapshot of the list.
        /// </summary>
        public virtual object[] GetItemList()
        {
            object[] items;
            lock (m_StoreItemList)
            {
                items = (object[])System.Array.CreateInstance(StoreType, m_StoreItemList.Count);
                m_StoreItemList.CopyTo(items, 0);
            }
            return items;
        }

        /// <summary>
        /// Returns the Item list including the item the startingPosition 
        /// </summary>
        /// <param name="startPosition"></param>
        /// <returns></returns>
        public object[] GetItemList(int startPosition)
        {
            object[] items;
            int allocatingCount = 0;
            lock (m_StoreItemList)
            {
                // For 5 items and a start of 2 this is 3, covering indexes 2 to 4; a start of 5
                // gives 0 and an empty array.
                allocatingCount = m_StoreItemList.Count - startPosition;
                // Only a start above the count is caught here; a negative start makes the count
                // larger than the list and the copy below throws.
                if (allocatingCount < 0)
                {
                    throw new IndexOutOfRangeException("startPosition higher or equal to the item counts.");
                }
                items = (object[])System.Array.CreateInstance(StoreType, allocatingCount);
                // An empty result skips the copy, so a start equal to the count is allowed.
                if (allocatingCount > 0)
                {
                    m_StoreItemList.CopyTo(startPosition, items, 0, allocatingCount);
                }
            }
            return items;
        }
        public virtual int Count()
        {
            int count = 0;
            lock (m_StoreItemList)
            {
                count = m_StoreItemList.Count;
            }
            return count;
        }
        public virtual bool Contains(object storeItem)
        {
            bool value = false;
            lock (m_StoreItemList)
            {
                value = m_StoreItemList.Contains(storeItem);
            }
            return value;
        }
        /// <summary>
        /// Finds the item by Equals and returns its former index, or -1 when it is absent; the name
        /// count holds that index.
        /// </summary>
        public virtual int Remove(object storeItem)
        {
            int count = 0;
            lock (m_StoreItemList)
            {
                // IndexOf takes the same lock again on this thread, which the monitor allows.
                int pos = IndexOf(storeItem);
                if (pos >= 0)
                {
                    m_StoreItemList.RemoveAt(pos);
                    count = pos;
                }
                else
                {
                    count = -1;
                }
            }
            return count;
        }

        #endregion
        #region IList Members
        public void Clear()
        {
            lock (m_StoreItemList)
            {
                m_StoreItemList.Clear();
            }
        }

        /// <summary>
        /// The source list's items are taken before this list's lock, so two lists copying from
        /// each other cannot deadlock.
        /// </summary>
        public void CopyFrom(IStoreList list)
        {
            object[] items = list.GetItemList();
            lock (m_StoreItemList)
            {
                StoreItemList.AddRange(items);
            }
        }

        /// <summary>
        /// Same lock order as CopyFrom: the source snapshot from startPosition is taken first, and
        /// the items are appended without sorting.
        /// </summary>
        public void CopyFrom(IStoreList list, int startPosition)
        {
            object[] items = list.GetItemList(startPosition);
            lock (m_StoreItemList)
            {
                StoreItemList.AddRange(items);
            }
        }
        public void CopyTo(Array array)
        {
            lock (m_StoreItemList)
            {
                StoreItemList.CopyTo(array);
            }
        }
        public void CopyTo(Array array, int index)
        {
            lock (m_StoreItemList)
            {
                StoreItemList.CopyTo(array, index);
            }
        }
        public void CopyTo(int index, Array array, int arrayIndex, int count)
        {
            lock (m_StoreItemList)
            {
                StoreItemList.CopyTo(index, array, arrayIndex, count);
            }
        }

        public int BinarySearch(object value)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.BinarySearch(value);
            }
            return pos;
        }
        public int BinarySearch(object value, System.Collections.IComparer comparer)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.BinarySearch(value, comparer);
            }
            return pos;
        }
        public int BinarySearch(int index, int count, object value, System.Collections.IComparer comparer)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.BinarySearch(index, count, value, comparer);
            }
            return pos;
        }
        /// <summary>
        /// Scans from index 0.
        /// </summary>
        public int Search(object value, System.Collections.IComparer comparer)
        {
            return Search(value, comparer, 0);
        }

        /// <summary>
        /// Returns the first index at or after startPos where the comparer gives 0 for the value
        /// and the item, or -1.
        /// </summary>
        public int Search(object value, System.Collections.IComparer comparer, int startPos)
        {
            bool isFound = false;
            int pos = startPos;
            lock (m_StoreItemList)
            {
                // Count and the indexer take the lock again on this thread; the lock held here
                // keeps the list from changing during the scan.
                for (; pos < Count(); pos++)
                {
                    if (comparer.Compare(value, this[pos]) == 0)
                    {
                        isFound = true;
                        break;
                    }
                }
            }
            if (isFound)
            {
                return pos;
            }
            return -1;
        }

        /// <summary>
        /// Sorting by the comparer later given to Add(storeItem, comparer) is what lets that method
        /// place items correctly.
        /// </summary>
        public void Sort(System.Collections.IComparer comparer)
        {
            lock (m_StoreItemList)
            {
                StoreItemList.Sort(comparer);
            }
        }

        public int IndexOf(object value)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.IndexOf(value);
            }
            return pos;
        }

        public int IndexOf(object value, int startIndex)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.IndexOf(value, startIndex);
            }
            return pos;
        }

        public int IndexOf(object value, int startIndex, int count)
        {
            int pos;
            lock (m_StoreItemList)
            {
                pos = m_StoreItemList.IndexOf(value, startIndex, count);
            }
            return pos;
        }

        /// <summary>
        /// Inserts without any order check or null check.
        /// </summary>
        public void Insert(int index, object value)
        {
            lock (m_StoreItemList)
            {
                m_StoreItemList.Insert(index, value);
            }
        }

        public void RemoveAt(int index)
        {
            lock (m_StoreItemList)
            {
                m_StoreItemList.RemoveAt(index);
            }
        }

        public void TrimToSize()
        {
            lock (m_StoreItemList)
            {
                m_StoreItemList.TrimToSize();
            }
        }
        #endregion Membetrs
        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// HybridDictionary guarded by a reader/writer lock: reads take the reader lock and changes
    /// take the writer lock, each released in a finally block.
    /// </summary>
    [Serializable()]
    internal class HybridDictSyncStore : IStoreDict
    {
        /// <summary>
        /// A HybridDictionary, so Add throws for a key already present while the indexer setter
        /// replaces the value.
        /// </summary>
        private System.Collections.Specialized.HybridDictionary m_StoreItemList;
        /// <summary>
        /// Element type of the array GetItemList builds; stored values must be assignable to it.
        /// </summary>
        private System.Type StoreType;
        #region Public Properties
        public string Name
        {
            get
            {
                return Count().ToString() + " items";
            }
        }

        private void SetName(string name)
        {
        }
        public object[] ItemList
        {
            get
            {
                return GetItemList();
            }
        }

        #endregion
        #region Indexer
        /// <summary>
        /// A null key returns null in the getter without taking the lock.
        /// </summary>
        public object this[object key]
        {
            get
            {
                if (key != null)
                {
                    rwlStore.AcquireReaderLock(-1);
                    try
                    {
                        return m_StoreItemList[key];
                    }
                    finally
                    {
                        rwlStore.ReleaseReaderLock();
                    }
                }
                return null;
            }
            // Unlike the getter, the setter passes a null key on to the dictionary, which refuses
            // it.
            set
            {
                rwlStore.AcquireWriterLock(-1);
                try
                {
                    m_StoreItemList[key] = value;
                }
                finally
                {
                    rwlStore.ReleaseWriterLock();
                }
            }
        }
        #endregion Indexer
        /// <summary>
        /// Created in every public constructor, before any member can use it.
        /// </summary>
        private CustomRWLock rwlStore = null;
        #region Constructors
        public HybridDictSyncStore(string name)
        {
            SetName(name);
            m_StoreItemList = new System.Collections.Specialized.HybridDictionary();
            StoreType = typeof(object);
            rwlStore = new CustomRWLock();
        }
        public HybridDictSyncStore(string name, int capacity)
        {
            SetName(name);
            m_StoreItemList = new System.Collections.Specialized.HybridDictionary(capacity);
            StoreType = typeof(object);
            rwlStore = new CustomRWLock();
        }

        public HybridDictSyncStore(string name, System.Type type)
        {
            if (type == null)
            {
                StoreType = typeof(object);
            }
            else
            {
                StoreType = type;
            }
            SetName(name);
            m_StoreItemList = new System.Collections.Specialized.HybridDictionary();
            rwlStore = new CustomRWLock();
        }

        public HybridDictSyncStore(string name, int capacity, System.Type type)
        {
            if (type == null)
            {
                StoreType = typeof(object);
            }
            else
            {
                StoreType = type;
            }
            SetName(name);
            m_StoreItemList = new System.Collections.Specialized.HybridDictionary(capacity);
            rwlStore = new CustomRWLock();
        }
        #endregion Constructors
        #region Protected Properties
        protected System.Collections.Specialized.HybridDictionary StoreItemList
        {
            get
            {
                return m_StoreItemList;
            }
        }
        #endregion Protected Properties
        #region IStoreDict Members
        public virtual object Get(object key)
        {
            rwlStore.AcquireReaderLock(-1);
            try
            {
                return m_StoreItemList[key];
            }
            finally
            {
                rwlStore.ReleaseReaderLock();
            }
        }
        /// <summary>
        /// Throws for a duplicate key, with the writer lock released by the finally block.
        /// </summary>
        public virtual void Add(object key, object storeItem)
        {
            rwlStore.AcquireWriterLock(-1);
            try
            {
                m_StoreItemList.Add(key, storeItem);
            }
            finally
            {
                rwlStore.ReleaseWriterLock();
            }
        }
        /// <summary>
        /// Returns only the values, in the dictionary's enumeration order, as an array of
        /// StoreType.
        /// </summary>
        public virtual object[] GetItemList()
        {
            rwlStore.AcquireReaderLock(-1);
            object[] items;
            try
            {
                // The array is sized and filled under one reader lock, so no writer can change the
                // count in between.
                items = (object[])System.Array.CreateInstance(StoreType, m_StoreItemList.Count);
                m_StoreItemList.Values.CopyTo(items, 0);
            }
            finally
            {
                rwlStore.ReleaseReaderLock();
            }
            return items;
        }
        public virtual int Count()
        {
            rwlStore.AcquireReaderLock(-1);
            try
            {
                return m_StoreItemList.Count;
            }
            finally
            {
                rwlStore.ReleaseReaderLock();
            }
        }
        public virtual bool Contains(object key)
        {
            rwlStore.AcquireReaderLock(-1);
            try
            {
                return m_StoreItemList.Contains(key);
            }
            finally
            {
                rwlStore.ReleaseReaderLock();
            }
        }
        /// <summary>
        /// Removing an absent key changes nothing.
        /// </summary>
        public virtual void Remove(object key)
        {
            rwlStore.AcquireWriterLock(-1);
            try
            {
                m_StoreItemList.Remove(key);
            }
            finally
            {
                rwlStore.ReleaseWriterLock();
            }
        }
        #endregion
        #region IList Members

        public void Clear()
        {
            rwlStore.AcquireWriterLock(-1);
            try
            {
                m_StoreItemList.Clear();
            }
            finally
            {
                rwlStore.ReleaseWriterLock();
            }
        }

        #endregion

        public override string ToString()
        {
            return this.Name;
        }
    }

    /// <summary>
    /// Fixed-size array of items with no lock, matched by Equals, in which removed slots are set to
    /// null and reused by add.
    /// </summary>
    public class FixedDictStore
    {
        /// <summary>
        /// Its length is fixed at construction, so it is the store's capacity.
        /// </summary>
        private object[] m_StoreItemList;

        /// <summary>
        /// The array has the runtime type given, which must be a reference type that can hold the
        /// ItemKeyComparer items added.
        /// </summary>
        public FixedDictStore(string name, Type type, int size)
        {
            m_StoreItemList = (object[])Array.CreateInstance(type, size);
        }

        /// <summary>
        /// Replaces the first stored item equal to storeItem; if none is equal, fills the first
        /// empty slot; if the array is full, throws. For example, with slots A, empty, B and a new
        /// item equal to neither, it goes into the second slot.
        /// </summary>
        public void add(ItemKeyComparer storeItem)
        {
            int emptyindex = -1;
            // The whole array is scanned even after an empty slot is found, because an equal item
            // further on must be replaced rather than added a second time.
            for (int i = 0; i < m_StoreItemList.Length; i++)
            {
                if (m_StoreItemList[i] == null)
                {
                    if (emptyindex != -1)
                    {
                        continue;
                    }
                    emptyindex = i;
                    continue;
                }
                // Equals is called on the stored item with the new one as argument, so the stored
                // item's Equals decides the match.
                if (m_StoreItemList[i].Equals((ItemKeyComparer)storeItem))
                {
                    m_StoreItemList[i] = storeItem;
                    return;
                }
            }
            if (emptyindex != -1)
            {
                m_StoreItemList[emptyindex] = storeItem;
                return;
            }
            // Reached only when no slot is empty and no item is equal.
            throw new System.Exception("Cannot Add");
        }

        /// <summary>
        /// Returns the first stored item equal to the key, or null.
        /// </summary>
        public object Get(ItemKeyComparer key)
        {
            for (int i = 0; i < m_StoreItemList.Length; i++)
            {
                if (m_StoreItemList[i] != null && m_StoreItemList[i].Equals(key))
                {
                    return m_StoreItemList[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Clears the first equal item only; a missing key changes nothing.
        /// </summary>
        public void Remove(ItemKeyComparer key)
        {
            for (int i = 0; i < m_StoreItemList.Length; i++)
            {
                if (m_StoreItemList[i] != null && m_StoreItemList[i].Equals(key))
                {
                    // The emptied slot is the one add fills next if it is the first empty slot.
                    m_StoreItemList[i] = null;
                    return;
                }
            }
        }
    }
}
