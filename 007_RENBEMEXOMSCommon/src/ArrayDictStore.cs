using System;
using System.Collections;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Keyed store over an ArrayList whose items are IArrayItem and match a key through KeyEquals;
	/// every lookup is a linear scan.
	/// </summary>
	internal class ArrayDictStore : IStoreDict
	{
		public string Name{get{ return Count().ToString() + " items";}}
		
		#region set Name
		private void SetName(string name)
		{}
		#endregion
		private	ArrayList		m_StoreItemList;
		private Type			StoreType;
		public object[] ItemList{get{return GetItemList();}}
		protected ArrayList StoreItemList{get{return m_StoreItemList;}}

		
		#region Indexer
		public object this[object key]
		{
			get{
				if(key != null)
				{
					return Get(key);
				}
				else{return null;}
			}
			set{
				if(value == null)
				{
					// Null values are rejected so every stored item can be cast to IArrayItem
					// during the scans.
					throw new NullReferenceException("Null object while adding to the store.");
				}
				
				if(!(value is IArrayItem))
				{
					throw new InvalidCastException("Type should be IArrayItem");
				}

				// Assignment goes through Add, so an existing key is replaced and a new key is
				// appended.
				Add(key,value);
			}
		}
		#endregion
		
		#region Constructor
		//List Store with preset capacity
		public ArrayDictStore(string name , int capacity)
		{	
			m_StoreItemList = new ArrayList(capacity);
			SetName(name);
			StoreType = typeof(object);
		}

		public ArrayDictStore(string name , int capacity , Type type)
		{	
			m_StoreItemList = new ArrayList(capacity);
			// SetName is not called and a null type is kept as is, so GetItemList then throws from
			// ToArray.
			StoreType = type;
		}
		#endregion Constructor

		#region Method List
		/// <summary>
		/// Add a Storeitem in the list, replaces if exists else appends at the end
		/// </summary>
		/// <param name="key--"></param>
		/// <param name="obj"></param>
		public void Add(object key , object obj)
		{
			if(obj == null)
			{
				throw new NullReferenceException("Cannot add null object to the store.");
			}

			if(!(obj is IArrayItem))
			{
				throw new InvalidCastException("obj parameter should be of IArrayItem type.");
			}

			IArrayItem arrayItem;
			bool isAdded = false;
			
			for(int i=0; i < m_StoreItemList.Count ;i++)
			{
				arrayItem = (IArrayItem)(m_StoreItemList[i]);
				// KeyEquals returning 0 means a match, as with CompareTo.
				if (arrayItem.KeyEquals(key) == 0)
				{
					isAdded = true;
					m_StoreItemList[i] = obj;
					break;
				}
			}
			
			if(!isAdded)
				m_StoreItemList.Add(obj);
		}

		/// <summary>
		/// get the object in a particular key
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public object Get(object key)
		{	
			IArrayItem arrayItem;
			
			for(int i=0 ; i < m_StoreItemList.Count ; i++)
			{
				arrayItem = (IArrayItem)(m_StoreItemList[i]);
				// Returns the first matching item or null, so Contains cannot tell a missing key
				// from a match with null.
				if(arrayItem.KeyEquals(key) == 0)
					return arrayItem;
			}
            return null;
		}

		/// <summary>
		/// Returns a static array (object[]) containing entries of type given in the constructor.
		/// If no type info is available, returns standard object[].
		/// If no items are available, returns an array of length 0. Normal enumeration can be used
		/// on the returned object.
		/// </summary>
		/// <returns></returns>
        ///
		public object[] GetItemList()
		{
			// ToArray throws InvalidCastException if an item is not assignable to StoreType.
			return (object[]) m_StoreItemList.ToArray(StoreType);
		}

		/// <summary>
		/// count how many items 
		/// </summary>
		/// <returns></returns>
		public int Count()
		{
			return m_StoreItemList.Count;
		}

		/// <summary>
		/// checks whether the Key is contained or not
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public virtual bool Contains(object key)
		{
			return Get(key) != null;
		}

		/// <summary>
		/// delete the particular item
		/// </summary>
		/// <param name="key"></param>
		public void Remove(object key)
		{
			IArrayItem arrayItem;
			for(int i=0 ; i < m_StoreItemList.Count ; i++)
			{
				arrayItem = (IArrayItem)(m_StoreItemList[i]);
				if (arrayItem.KeyEquals(key) == 0)
			    {
					// Only the first matching item is removed; returning right away also avoids
					// scanning a list that just shifted.
					m_StoreItemList.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// clears out the list
		/// </summary>
		public void	Clear()
		{
			m_StoreItemList.Clear();
		}
		#endregion Method List
	}
}
