/*
 * Chooses and constructs the concrete store class behind each store interface, so callers hold
 * only IStoreDict, IStoreList, ISortedKeyList, ISortedList or SortedItemStore. In the dictionary
 * and list factories, the synchronized flag picks between a locking class and a plain one. The
 * other factories each construct one class. Every call builds a new store, and nothing is cached
 * or shared between calls.
 */
using System;
using System.Collections;

namespace RENBEMEX.OMS.Common
{
    /// <summary>
    /// Builds the stores. A synchronized store takes a lock around every call.
    /// </summary>
    public static class StoreFactory
    {
        #region Dictionary Stores
        /// <summary>
        /// GetItemList of the store gives an array of type.
        /// </summary>
        public static IStoreDict CreateDictStore(string name, bool synchronized, Type type)
        {
            // true gives HashSyncStore and false gives DictStore; both get the same name and item
            // type.
            if (synchronized)
            {
                return new HashSyncStore(name, type);
            }
            return new DictStore(name, type);
        }

        public static IStoreDict CreateHybridDictStore(string name, bool synchronized, int capacity, Type type)
        {
            return new HybridDictSyncStore(name, capacity, type);
        }

        /// <summary>
        /// Items must be IArrayItem; an item whose key matches replaces the stored one.
        /// </summary>
        public static IStoreDict CreateArrayDictStore(string name, int capacity, Type type)
        {
            return new ArrayDictStore(name, capacity, type);
        }

        /// <summary>
        /// Items must be IComparableItem; they are kept in their CompareTo order.
        /// </summary>
        public static ISortedKeyList CreateSortedDictStore(string name, int capacity)
        {
            return new SortedDictStore(name, capacity);
        }
        #endregion Dictionary Stores

        #region List Stores
        /// <summary>
        /// The three list overloads differ only in what they pass on: capacity and item type,
        /// capacity alone, or an initial collection.
        /// </summary>
        public static IStoreList CreateListStore(string name, bool synchronized, int capacity, Type type)
        {
            if (synchronized)
            {
                return new ListLockStore(name, capacity, type);
            }
            return new ListStore(name, capacity, type);
        }

        public static IStoreList CreateListStore(string name, bool synchronized, int capacity)
        {
            if (synchronized)
            {
                return new ListLockStore(name, capacity);
            }
            return new ListStore(name, capacity);
        }

        /// <summary>
        /// Unsynchronized, the collection goes straight to the ListStore constructor. Synchronized,
        /// a ListLockStore is sized to items.Count and filled by one Add per item in enumeration
        /// order, so a null items throws NullReferenceException at Count. For example, three items
        /// give capacity 3 and three locked adds.
        /// </summary>
        public static IStoreList CreateListStore(string name, bool synchronized, Type type, ICollection items)
        {
            if (!synchronized)
            {
                return new ListStore(name, type, items);
            }
            IStoreList store = new ListLockStore(name, items.Count, type);
            foreach (object item in items)
            {
                store.Add(item);
            }
            return store;
        }
        #endregion List Stores

        #region Sorted Lists
        /// <summary>
        /// The BinarySortedList overloads pass name plus whichever of capacity and type they take
        /// to the matching constructor.
        /// </summary>
        public static ISortedList CreateBinarySortedList(string name, bool synchronized)
        {
            return new BinarySortedList(name);
        }

        public static ISortedList CreateBinarySortedList(string name, bool synchronized, int capacity)
        {
            return new BinarySortedList(name, capacity);
        }

        public static ISortedList CreateBinarySortedList(string name, bool synchronized, Type type)
        {
            return new BinarySortedList(name, type);
        }

        public static ISortedList CreateBinarySortedList(string name, bool synchronized, int capacity, Type type)
        {
            return new BinarySortedList(name, capacity, type);
        }

        /// <summary>
        /// The items are taken in the order given; comparer keeps later adds in order.
        /// </summary>
        public static ISortedList CreateBinarySortedList(string name, bool synchronized, int capacity, Type type, IComparer comparer, object[] items)
        {
            return new BinarySortedList(name, capacity, type, comparer, items);
        }

        /// <summary>
        /// SortedItemStore gets synchronized, capacity and type as given, and is returned as its
        /// own class rather than an interface.
        /// </summary>
        public static SortedItemStore CreateSortedItemStore(string name, bool synchronized, int capacity, Type type)
        {
            return new SortedItemStore(name, synchronized, capacity, type);
        }
        #endregion Sorted Lists
    }
}
