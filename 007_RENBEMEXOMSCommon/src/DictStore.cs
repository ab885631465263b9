using System;
using System.Collections.Specialized;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for DictStore.
	/// </summary>
	internal class DictStore : IStoreDict
	{
		/// <summary>
		/// Reports the item count, not the constructor name.
		/// </summary>
		public string Name{get{ return Count().ToString() + " items";}}
		
		#region set Name
		private void SetName(string name)
		{}
		#endregion
		private	ListDictionary		m_StoreItemList;
		private Type				StoreType;
		public object[] ItemList{get{return GetItemList();}}
		protected ListDictionary StoreItemList{get{return m_StoreItemList;}}

		#region Indexer
		public object this[object key]
		{
			get{
				if(key != null)
				{
					return m_StoreItemList[key];
				}
				else{return null;}
			}
			set{
				// Assigning adds or replaces the key; a null key throws ArgumentNullException from
				// ListDictionary.
				m_StoreItemList[key]= value;
			}
		}
		#endregion

		#region Constructor
		// Default List Store
		public DictStore(string name)
		{
			SetName(name);
			m_StoreItemList     = new System.Collections.Specialized.ListDictionary();
			StoreType			= typeof(object);
		}

		//List Store with preset type
		public DictStore(string name, Type type)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			m_StoreItemList     = new ListDictionary();
		}
		#endregion Constructor

		#region Method List
		/// <summary>
		/// get the object in a particular key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public virtual object Get(object key){return m_StoreItemList[key];}

		/// <summary>
		/// Add a Storeitem at the end of the list, use when an operation that guarantees the order
		/// </summary>
		/// <param name="key"></param>
		/// <param name="storeItem"></param>
		public virtual void Add(object key, object storeItem)
		{
			// Throws ArgumentException if the key already exists; use the indexer to replace.
			m_StoreItemList.Add(key , storeItem);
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
			// Values are copied in insertion order into an array typed by StoreType; incompatible
			// values make CopyTo throw.
			object[] temp =  (object[])(Array.CreateInstance(StoreType , m_StoreItemList.Count));
			
			m_StoreItemList.Values.CopyTo(temp,0);
			return temp;
		}

		/// <summary>
		/// count how many items 
		/// </summary>
		/// <returns></returns>
		public virtual int Count()
		{
			return m_StoreItemList.Count;
		}
		/// <summary>
		/// checks whether the Key is contained or not
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool	Contains(object key)
		{
			return m_StoreItemList.Contains(key);
		}


		/// <summary>
		/// delete the particular item
		/// </summary>
		/// <param name="key"></param>
		public void	Remove(object key)
		{
			m_StoreItemList.Remove(key);
		}

		/// <summary>
		/// clears out the list
		/// </summary>
		public void	Clear()
		{
			m_StoreItemList.Clear();
		}
		#endregion Method List

	
		public override string ToString()
		{
			return Name;
		}
	}
}
