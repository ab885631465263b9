using System;
using System.Collections;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for HashSyncStore.
	/// </summary>
    [Serializable()]
	internal class HashSyncStore : IStoreDict
	{
		public string Name{get{ return Count().ToString() + " items";}}
		
		#region set Name
		private void SetName(string name)
		{}
		#endregion
		private	Hashtable		m_StoreItemList;
		private Type			StoreType;
        private CustomRWLock rwlStore;

		public object[] ItemList{get{return GetItemList();}}
		protected Hashtable StoreItemList{get{return m_StoreItemList;}}

		#region Indexer
		public object this[object key]
		{
			get{
				// A null key returns null without locking, while the setter passes a null key on
				// and Hashtable throws.
				if(key != null)
				{
					rwlStore.AcquireReaderLock(-1);
					try
					{
						// The return in try still runs finally, so the reader lock is released
						// even when the lookup throws.
						return m_StoreItemList[key];
					}
					finally
					{
						rwlStore.ReleaseReaderLock();
					}
				}
				else
					return null;
			}
			set{
				rwlStore.AcquireWriterLock(-1);
				try
				{
					// Indexer assignment adds or replaces; Add throws on a duplicate key.
					m_StoreItemList[key]= value;
				}
				finally
				{
					rwlStore.ReleaseWriterLock();
				}
			}
		}
		#endregion

		#region Constructor
		// Default List Store
		public HashSyncStore(string name)
		{
			SetName(name);
			m_StoreItemList     = new System.Collections.Hashtable();
			StoreType			= typeof(object);
            // Every constructor must create the lock; all members use it without a null check.
            rwlStore = new CustomRWLock();
		}

		//List Store with preset capacity
		public HashSyncStore(string name , int capacity)
		{
			SetName(name);
			m_StoreItemList     = new System.Collections.Hashtable(capacity);
			StoreType			= typeof(object);
            rwlStore = new CustomRWLock();
		}

		//List Store with preset type
		public HashSyncStore(string name, Type type)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			m_StoreItemList     = new System.Collections.Hashtable();
            rwlStore = new CustomRWLock();
		}

		//List Store with preset type and capacity
		public HashSyncStore(string name, int capacity, Type type)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			m_StoreItemList = new System.Collections.Hashtable(capacity);
            rwlStore = new CustomRWLock();
		}
		#endregion Constructor

		#region Method List
		/// <summary>
		/// get the object in a particular key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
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
		/// Add a Storeitem at the end of the list, use when an operation that guarantees the order
		/// </summary>
		/// <param name="key"></param>
		/// <param name="storeItem"></param>
		public virtual void Add(object key, object storeItem)
		{
			rwlStore.AcquireWriterLock(-1);
			try
			{
				// Hashtable.Add throws ArgumentException on a duplicate key; the finally still
				// releases the writer lock.
				m_StoreItemList.Add(key , storeItem);
			}
			finally
			{
				rwlStore.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Returns a static array (object[]) containing entries of type given in the constructor.
		/// If no type info is available, returns standard object[].
		/// If no items are available, returns an array of length 0. Normal enumeration can be used
		/// on the returned object.
		/// </summary>
		/// <returns></returns>
		public virtual object[] GetItemList()
		{
			object[] temp = null;

			rwlStore.AcquireReaderLock(-1);
			try
			{
				// Size and copy happen under one reader lock, so no writer can change Count
				// between them. Value order follows the hash buckets, not insertion order.
				temp =  (object[])(Array.CreateInstance(StoreType , m_StoreItemList.Count));
				m_StoreItemList.Values.CopyTo(temp,0);
			}
			finally
			{
				rwlStore.ReleaseReaderLock();
			}
			return temp;
		}

		/// <summary>
		/// count how many items 
		/// </summary>
		/// <returns></returns>
		public virtual int Count()
		{
			// The count may be stale as soon as the lock is released; check and act under one lock
			// if both matter.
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
		/// <summary>
		/// checks whether the Key is contained or not
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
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
		/// delete the particular item
		/// </summary>
		/// <param name="key"></param>
		public virtual void	Remove(object key)
		{
			// Removing a missing key does nothing.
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

		/// <summary>
		/// clears out the list
		/// </summary>
		public void	Clear()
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
		#endregion Method List

	
		public override string ToString()
		{
			return Name;
		}
	}
}
