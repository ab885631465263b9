using System;
using System.Collections;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for ListStore.
	/// </summary>
	/// 
	[Serializable()]
	internal class ListStore : IStoreList
	{
		/// <summary>
		/// Name is derived from the current item count, not from the constructor argument, so it
		/// changes as items are added or removed.
		/// </summary>
		public string Name
		{
			get{ return Count().ToString() + " items";}
		}

		#region set Name
		/// <summary>
		/// Intentionally empty: the name passed to the constructors is discarded.
		/// </summary>
		private void SetName(string name)
		{}
		#endregion
		private	ArrayList		m_StoreItemList;
		private Type			StoreType;
		protected ArrayList StoreItemList{get{return m_StoreItemList;}}

		#region Indexer
		public object this[int index]
		{
			// Out-of-range reads return null instead of throwing, unlike Get(int) which lets
			// ArrayList throw.
			get{
				if(index>=0 && index<Count())
				{
					return m_StoreItemList[index];
				}
				else{return null;}
			}
			set{
				// No bounds check on write; an index outside 0..Count-1 throws
				// ArgumentOutOfRangeException from ArrayList.
				m_StoreItemList[index]= value;
			}
		}
		#endregion

		#region Constructor
		// Default List Store
		public ListStore(string name)
		{
			SetName(name);
			m_StoreItemList     = new ArrayList();
			StoreType			= typeof(object);
		}

		//List Store with preset capacity
		public ListStore(string name, int capacity)
		{
			SetName(name);
			m_StoreItemList     = new ArrayList(capacity);
			StoreType			= typeof(object);
		}

		//List Store with preset type
		public ListStore(string name, Type type)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			m_StoreItemList     = new ArrayList();
		}

		//List Store with preset type and capacity
		public ListStore(string name, int capacity, Type type)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			m_StoreItemList = new ArrayList(capacity);
		}

		public ListStore(string name, Type type, ICollection items)
		{
			if(type == null)
				StoreType = typeof(object);
			else
				StoreType = type;
			SetName(name);
			// Copies the items of the given collection into a new ArrayList; later changes to that
			// collection do not affect this store.
			m_StoreItemList = new ArrayList(items);
		}
		#endregion Constructor

		#region Method List
		/// <summary>
		/// get the object in a particular position
		/// </summary>
		/// <param name="pos"></param>
		/// <returns></returns>
		public virtual object Get(int pos){return m_StoreItemList[pos];}

		/// <summary>
		/// Add a Storeitem at the end of the list, use when an operation that guarantees the order
		/// </summary>
		/// <param name="storeItem"></param>
		public virtual int Add(object storeItem)
		{
			// Null is rejected so comparers and typed copies in GetItemList never meet a null
			// entry.
			if(storeItem == null)
				throw new System.ArgumentNullException("storeItem" , "storeItem cannot be null while adding to IStoreList");
			return m_StoreItemList.Add(storeItem);
		}

		/// <summary>
		/// Add a Storeitem at the end of the list, use when an operation that guarantees the order
		/// </summary>
		/// <param name="storeItem"></param>
		public int Add(object storeItem,IComparer comparer)
		{
			if (storeItem == null)	
				throw new System.ArgumentNullException("storeItem" , "storeItem cannot be null while adding to IStoreList");
			if (comparer == null )
				throw new System.ArgumentNullException("comparer" ,"comparer cannot be null while adding storeItem to IStoreList");

			int nIndex ,nComp;
			int nRet=0;
			// An empty list needs no search; the item goes to index 0.
			if (m_StoreItemList.Count==0)
			{
				nRet = m_StoreItemList.Add(storeItem);
				return nRet;
			}
			
			nIndex =  BinarySearch(storeItem,comparer);
			// An equal item exists; the new one is inserted in front of it, so equal items end up
			// newest-first.
			if (nIndex>=0)
			{
				nRet = nIndex;
				m_StoreItemList.Insert(nRet , storeItem);
			}
			else
			{
				// ~nIndex is the insertion point from BinarySearch, e.g. -3 becomes 2, the first
				// element larger than storeItem.
				nComp =  ~nIndex;
				if (nComp < StoreItemList.Count)
				{
					object oItem = StoreItemList[nComp];
					// A second check of the neighbour; with a consistent comparer oItem is larger,
					// so nRet stays nComp.
					int nResult = comparer.Compare(oItem,storeItem);
					if (nResult < 0 )
					{
						nRet = nComp+1;
					}
					else
					{
						nRet = nComp;
					}
					m_StoreItemList.Insert( nRet, storeItem );
				}
				else
				{
					// Insertion point is past the end, so the item is appended.
					nRet = m_StoreItemList.Add(storeItem);
				}

			}
			return nRet;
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
			// The array element type is StoreType; items not assignable to it make CopyTo throw
			// InvalidCastException. A value-type StoreType makes the cast to object[] fail.
			object[] temp =  (object[]) Array.CreateInstance(StoreType , m_StoreItemList.Count);
			m_StoreItemList.CopyTo(temp);
			return temp;
		}
		/// <summary>
		/// Returns a static array of objects in the StoreList starting from a position specified by input param <param name="startPosition"></param>
		/// to startPosition + (Count() - startPosition) * (-1 + 1). Normal enumeration can be used
		/// on the returned object.
		/// 
		/// THE optimized version of the previous one.
		/// 
		/// Exception if startPosition is greater than the last Item Position of the List
		/// </summary>
		/// <returns></returns>
		public object[] GetItemList(int startPosition)
		{
			object[] temp;
			int Size = 0;
			Size = m_StoreItemList.Count - startPosition;
			// Only startPosition greater than Count throws; a negative startPosition makes Size
			// exceed Count and CopyTo throws.
			if(Size < 0)
				throw new IndexOutOfRangeException("startPosition higher or equal to the item counts.");
			else
				temp = (object[]) Array.CreateInstance(StoreType , Size);
			
			// Skips the copy for an empty result so startPosition == Count does not reach CopyTo.
			if(Size > 0)
				m_StoreItemList.CopyTo(startPosition , temp , 0 , temp.Length);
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
		/// checks whether the StoreItem is contained or not
		/// </summary>
		/// <param name="storeItem"></param>
		/// <returns></returns>
		public virtual bool	Contains(object storeItem)
		{
			return m_StoreItemList.Contains(storeItem);
		}
		//Duplication Check
		//Dup Checks
		/// <summary>
		/// checks whether the StoreItem is contained or not
		/// </summary>
		/// <param name="storeItem"></param>
		/// <returns></returns>
		private	bool	Contains(object storeItem,IComparer comparer)
		{
			for (int i = 0; i < StoreItemList.Count; i++)
			{
				if (comparer.Compare(storeItem, StoreItemList[i]) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// delete the particular item
		/// </summary>
		/// <param name="storeItem"></param>
		public virtual int	Remove(object storeItem)
		{
			// Uses default Equals via IndexOf, so only the first matching item is removed. Returns
			// its former index, or -1 if absent.
			int nIndex = IndexOf(storeItem);
			if ( nIndex >= 0 )
			{
				m_StoreItemList.RemoveAt(nIndex);
				return nIndex;
			}
			return -1;
		}

		/// <summary>
		/// copy operation which will add more items to the current list
		/// </summary>
		/// <param name="list"></param>
		public void CopyFrom(IStoreList list)
		{
			// Appends to the end without keeping any sort order of this list.
			StoreItemList.AddRange(list.GetItemList());
		}

		/// <summary>
		/// copy operation which will add more items to the current list from a particular position
		/// </summary>
		/// <param name="list"></param>
		public void CopyFrom(IStoreList list, int startPosition)
		{
			StoreItemList.AddRange(list.GetItemList(startPosition));
		}

		/// <summary>
		/// copy into other list,overwrites
		/// </summary>
		/// <param name="list"></param>
		public void CopyTo(Array array)
		{
			StoreItemList.CopyTo(array);
		}

		public void CopyTo(Array array, int index){
			StoreItemList.CopyTo(array , index);
		}

		public void CopyTo(int index , Array array , int arrayIndex , int count){
			StoreItemList.CopyTo(index , array , arrayIndex , count);
		}
		
		/// <summary>
		/// clears out the list
		/// </summary>
		public void	Clear()
		{
			m_StoreItemList.Clear();
		}

		/// <summary>
		/// Searches the whole Sorted IStoreList for the value. 
		/// Remember make sure that the List is in sorted order.
		/// </summary>
		/// <param name="storeItem"></param>
		/// <returns></returns>
		public	int			BinarySearch(object value)
		{
			return m_StoreItemList.BinarySearch(value);
			
		}

		/// <summary>
		/// Searches the whole sorted IStoreList for a particular list.
		/// Remember make sure that the List is in sorted order.
		/// </summary>
		/// <param name="value"></param>
		public int BinarySearch(object value, IComparer comparer)
		{
			return m_StoreItemList.BinarySearch(value, comparer);
		}

		/// <summary>
		/// Searches the whole sorted IStoreList for a particular list.
		/// Remember make sure that the List is in sorted order.
		/// </summary>
		/// <param name="value"></param>
		public int BinarySearch(int index, int count, object value, IComparer comparer)
		{
			return m_StoreItemList.BinarySearch(index,count,value, comparer);
		}
		/// <summary>
		/// Searches the list looking for  <param name="value"></param>, returns -1 if no match are found.
		/// The IComparer is used to compare for equality.
		/// </summary>
		/// <param name="value--"></param>
		/// <param name="comparer"></param>
		/// <returns></returns>
		public int Search(object value, IComparer comparer )
		{
			return Search(value , comparer , 0);
		}
		
		/// <summary>
		/// Searches the list starting from a particular position looking for  <param name="value"></param>, returns -1 if no match are found.
		/// The IComparer is used to compare for equality.
		/// </summary>
		/// <param name="value--"></param>
		/// <param name="comparer"></param>
		/// <param name="index--"></param>
		/// <returns></returns>
		public int Search(object value, IComparer comparer, int startPos)
		{
			// Linear scan from startPos; works on unsorted lists. Returns the first match at or
			// after startPos.
			bool bRet=false;
			int nCount=startPos;
			// A startPos at or past Count skips the loop and returns -1.
			for (;nCount<this.Count();nCount++)
			{
				if ( comparer.Compare(value,this[nCount]) == 0 )
				{
					bRet = true;
					break;
				}
			}
			if ( bRet )
			{
				return nCount;
			}
			return -1;

		}

		/// <summary>
		/// Sorts the list using this IComparer.
		/// </summary>
		/// <param name="comparer"></param>
		public void Sort(IComparer comparer)
		{
			StoreItemList.Sort(comparer);
		}
		#endregion Method List

		#region IList 
		/// <summary>
		/// Returns the position of value.
		/// It uses the default equality for comparison.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public int	IndexOf(object value)
		{
			return m_StoreItemList.IndexOf(value);
		}
		public int IndexOf(object value, int startIndex)
		{
			return m_StoreItemList.IndexOf(value, startIndex);
		}
		public int IndexOf(object value, int startIndex, int count)
		{
			return m_StoreItemList.IndexOf(value,startIndex, count);
		}
		public void Insert(int index, object value)
		{
			m_StoreItemList.Insert(index, value);
		}
		public void RemoveAt(int index)
		{
			m_StoreItemList.RemoveAt(index);
		}
		public void TrimToSize()
		{
			m_StoreItemList.TrimToSize();
		}
		#endregion IList
	
		public override string ToString()
		{
			return Name;
		}
	}
}
