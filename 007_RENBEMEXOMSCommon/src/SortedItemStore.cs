/*
 * Pairs each item with an IComparable key in ItemHolder and keeps the holders in an ISortedList
 * made by StoreFactory.CreateBinarySortedList. ItemHolder.CompareTo looks only at the keys, so
 * comparing two holders never involves their items. SortedItemStore forwards Add, Count,
 * GetItemList and Name to that list, and wraps a raw item and its key into a holder on the way in.
 */
using System;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for ItemHolder.
	/// </summary>
    /// 
    #region Class ItemHolder
    public class ItemHolder : IComparable
    {
        /// <summary>
        /// Leaves both fields null; CompareTo on such a holder throws NullReferenceException.
        /// </summary>
        internal ItemHolder()
        {
        }

        internal ItemHolder(object item, IComparable comparerObject)
        {
            m_Item = item;
            m_ComparerObject = comparerObject;
        }

        private object m_Item;
		public object Item
		{
			get{return m_Item;}
		}

        private IComparable m_ComparerObject;
        public IComparable ComparerObject
        {
            get { return m_ComparerObject; }
        }

        public int CompareTo(object obj)
        {
            // Null is rejected with InvalidCastException rather than sorting first. Keys 5 and 9
            // give a negative result, and equal keys give 0.
            if (obj == null || !(obj is ItemHolder))
                throw new InvalidCastException("object is not a ItemHolder/Null.");

            ItemHolder itemHolder = (ItemHolder)obj;

            return (this.ComparerObject.CompareTo(itemHolder.ComparerObject));
        }
    }
    #endregion Class ItemHolder

    #region Class SortedItemStore
    public class SortedItemStore
    {
        /// <summary>
        /// Leaves m_Store null, so every member that goes through Store throws
        /// NullReferenceException.
        /// </summary>
        internal SortedItemStore()
        {
        }

        internal SortedItemStore(string name)
        {
            // Passes false as the synchronized argument.
            this.m_Store = StoreFactory.CreateBinarySortedList(name, false);
        }

        internal SortedItemStore(string name, bool synchronized, int capacity)
        {
            this.m_Store = StoreFactory.CreateBinarySortedList(name, synchronized, capacity);
        }

        internal SortedItemStore(string name, bool synchronized, Type type)
        {
            this.m_Store = StoreFactory.CreateBinarySortedList(name, synchronized, type);

        }

        internal SortedItemStore(string name, bool synchronized, int capacity, Type type)
        {
            this.m_Store = StoreFactory.CreateBinarySortedList(name, synchronized, capacity, type);
        }

        private ISortedList m_Store;

        public string Name
        {
            get
            {
                return this.Store.Name;
            }
        }

        public ISortedList Store
        {
            get { return m_Store; }
        }

        public object this[int index]
        {
            get
            {
                // Out-of-range indexes return null instead of throwing, and Count() is read on
                // each access.
                if (index >= 0 && index < this.Count())
                {
                    return this.Store[index];
                }
                else
                {
                    return null;
                }
            }
        }

        public int Add(ItemHolder itemHolder)
        {
            return this.Store.Add(itemHolder);
        }

        /// <summary>
        /// The returned position is whatever Store.Add reports for the new holder.
        /// </summary>
        public int Add(object item, IComparable comparerObject)
        {
            ItemHolder itemHolder = new ItemHolder(item, comparerObject);

            return this.Store.Add(itemHolder);
        }

        public object[] GetItemList()
        {
            return this.Store.GetItemList();
        }

        public int Count()
        {
            return this.Store.Count();
        }
    }
    #endregion Class SortedItemStore
}
