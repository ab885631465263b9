/*
 * Provides the shared base for bindable list data sources. It stores a name, an item type, a set
 * of behaviour flags and a lock object, and turns the flag bits into the AllowEdit, AllowNew,
 * AllowRemove, IsSorted and IsReadOnly answers. Storage, filtering, sorting, searching and
 * aggregation are left abstract for derived classes. Derived classes fill ItemProperties, call
 * ONListChange to raise ListChanged after a change, and call ONSortChanged so that SortProperty
 * and SortDirection report the current sort. AddNew builds an item by reflection and passes it to
 * the derived AddNewItem.
 */
using System;
using System.Collections;
using System.ComponentModel;
using RENBEMEX.OMS.Common;

namespace RENBEMEX.OMS.CustomDataSource
{
    public abstract class BaseDataSource : ICustomDataSource
    {
        public event ListChangedEventHandler ListChanged;    ///< Must

        /// <summary>
        /// Behaviour is a set of bit flags. Each Allow property tests or changes only its own bit,
        /// so several flags can be on at the same time.
        /// </summary>
        protected DataSourceBehaviour Behaviour; ///< Used Internally
        private Type m_ItemType; ///< Must
        public System.Type ItemType
        {
            get { return m_ItemType; }
        }

        /// <summary>
        /// Created once in the constructor and never replaced, so each data source instance has its
        /// own lock object.
        /// </summary>
        private object m_SyncRoot;
        public object SyncRoot
        {
            get
            {
                return m_SyncRoot;
            }
        }

        private string m_Name;
        public string Name
        {
            get  ///< Datasource Name
            {
                return m_Name;
            }
        }

        /// <summary>
        /// Never assigned in this class. It stays null until a derived class fills it, and
        /// GetItemProperties returns it exactly as it is.
        /// </summary>
        protected PropertyDescriptorCollection ItemProperties; ///< Property info for each item of the datasource
        /// <summary>
        /// Stores the behaviour flags exactly as given. ItemProperties is not set here, so derived
        /// constructors must fill it before binding.
        /// </summary>
        public BaseDataSource(string name, Type itemType, DataSourceBehaviour behaviour)
        {
            m_Name = name;
            m_ItemType = itemType;
            Behaviour = behaviour;
            m_SyncRoot = new object();
        }
        /// <summary>
        /// listAccessors is ignored, so the same collection is returned for any nested list path.
        /// </summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return ItemProperties;
        }
        public virtual string GetListName(PropertyDescriptor[] listAccessors)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public void AddIndex(PropertyDescriptor property)
        {
            throw new Exception("The method or operation is not implemented.");
        }
       
        /// <summary>
        /// Creates an ItemType item with its parameterless constructor and adds it through
        /// AddNewItem.
        /// </summary>
        public object AddNew()
        {
            // Activator.CreateInstance needs a public parameterless constructor on ItemType.
            // Without one it throws before AddNewItem runs. The AllowNew flag is not consulted
            // here.
            object item = Activator.CreateInstance(ItemType);
            AddNewItem(item);
            return item;
        }
        public bool AllowEdit
        {
            get
            {
                // The getter compares the masked value with the flag itself, so the answer depends
                // only on this bit, whatever other bits are set.
                return ((Behaviour & DataSourceBehaviour.AllowEdit) == DataSourceBehaviour.AllowEdit);
            }
            set
            {
                if (value == true)
                {
                    Behaviour = Behaviour | DataSourceBehaviour.AllowEdit;
                }
                else
                {
                    // ANDing with the complement clears just this bit. For example, with AllowEdit
                    // and AllowNew both set, assigning false here leaves only AllowNew.
                    Behaviour = Behaviour & (~DataSourceBehaviour.AllowEdit);
                }
            }
        }
        public bool AllowNew
        {
            get
            {
                return ((Behaviour & DataSourceBehaviour.AllowNew) == DataSourceBehaviour.AllowNew);
            }
            set
            {
                if (value == true)
                {
                    Behaviour = Behaviour | DataSourceBehaviour.AllowNew;
                }
                else
                {
                    Behaviour = Behaviour & (~DataSourceBehaviour.AllowNew);
                }
            }
        }
        public bool AllowRemove
        {
            get
            {
                return ((Behaviour & DataSourceBehaviour.AllowRemove) == DataSourceBehaviour.AllowRemove);
            }
            set
            {
                if (value == true)
                {
                    Behaviour = Behaviour | DataSourceBehaviour.AllowRemove;
                }
                else
                {
                    Behaviour = Behaviour & (~DataSourceBehaviour.AllowRemove);
                }
            }
        }
        public bool IsSorted
        {
            get
            {
                // Reports the ISSorted bit in Behaviour, not whether a sort property is set.
                // ONSortChanged does not change this bit.
                return ((Behaviour & DataSourceBehaviour.ISSorted) == DataSourceBehaviour.ISSorted);
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }
        public void RemoveIndex(PropertyDescriptor property)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Returns the direction last passed to ONSortChanged, and Ascending until that method is
        /// first called.
        /// </summary>
        public System.ComponentModel.ListSortDirection SortDirection
        {
            get
            {
                return m_SortDirection;
            }
        }

        /// <summary>
        /// Stays null until a derived class calls ONSortChanged.
        /// </summary>
        public System.ComponentModel.PropertyDescriptor SortProperty
        {
            get
            {
                return m_SortProperty;
            }
        }

        /// <summary>
        /// Always true. Binders may subscribe to ListChanged, so derived classes must raise it
        /// through ONListChange after every change.
        /// </summary>
        public bool SupportsChangeNotification
        {
            get
            {
                return true;
            }
        }

        #region IBindingList Members


        public bool IsReadOnly
        {
            get
            {
                // True only when all three Allow bits are clear. For example, with just AllowEdit
                // set this returns false.
                return (!AllowRemove && !AllowEdit && !AllowNew);
            }
        }
        #endregion

        #region IList Members
        public abstract int Add(object value);

        public abstract void Clear();

        public abstract bool Contains(object value);

        public abstract int IndexOf(object value);

        public abstract void Insert(int index, object value);

        public abstract void Remove(object value);

        public abstract void RemoveAt(int index);

        public abstract object this[int index]
        {
            get;
            set;
        }
        /// <summary>
        /// The two-argument indexer addresses one named column of the item at the given row index.
        /// </summary>
        public abstract object this[int index, string column]
        {
            get;
            set;
        }

        #endregion
        public abstract bool IsFixedSize
        {
            get;
        }
        #region ICollection Members

        public abstract void CopyTo(Array array, int index);

        public abstract int Count
        {
            get;
        }

        public abstract bool IsSynchronized
        {
            get;
        }

        #endregion

        #region IEnumerable Members

        public abstract IEnumerator GetEnumerator();

        #endregion
        public abstract int ApplyFilter(string filter, params object[] values);
        public abstract void RemoveFilter();
        public abstract int AddNewItem(object value);

        #region ICustomDataSource Members
        public abstract void ApplySort(PropertyDescriptor property, ListSortDirection direction);

        public abstract void ApplySort(string column, ListSortDirection direction);

        public abstract void ApplySort(string column);

        public abstract ICustomDataSource CreateInstance();

        public abstract int Find(PropertyDescriptor property, object key);

        public abstract int Find(string column, object key);

        public abstract int Find(int startPos, string cond, params object[] values);

        public abstract void RemoveSort();
        public abstract bool SupportsSorting
        {
            get;
        }

        public abstract bool SupportsSearching
        {
            get;
        }

        public abstract object[] ToArray();

        public abstract object[] ToArray(bool fromFiltered);

        public abstract object[] ToArray(string column);

        public abstract object[] ToArray(string column, bool fromFiltered);

        public abstract object[] ToColumnArray(string column);

        public abstract object[] ToColumnArray(string column, bool fromFiltered);

        public abstract double Sum(string column, string filter, params object[] values);
        public abstract double Avg(string column, string filter, params object[] values);
        public abstract double Max(string column, string filter, params object[] values);
        public abstract double Min(string column, string filter, params object[] values);

        public abstract double Sum(string column);
        public abstract double Avg(string column);
        public abstract double Max(string column);
        public abstract double Min(string column);

        public abstract void FilterCopy(ArrayList list, string filter, params object[] values);

        public abstract void FilterCopy(ICustomDataSource dataSource, string filter, params object[] values);

        public abstract int Find(PropertyDescriptor property, int pos, string partialKey);

        public abstract int Find(string propertyName, int pos, string partialKey);

        public abstract bool ValidateItemForCurrentFilter(object obj);

        public abstract void ItemUpdated(object obj);

        public abstract object Get(string column,object key);

        public abstract void HandleItemUpdate(string column, object key, bool isVisibleBeforeUpdate, bool isVisibleAfterUpdate);
        #endregion

        /// <summary>
        /// These fields are written only through ONSortChanged.
        /// </summary>
        ListSortDirection m_SortDirection = ListSortDirection.Ascending;
        PropertyDescriptor m_SortProperty = null;

        /// <summary>
        /// Raises ListChanged with this instance as sender. Without subscribers the call does
        /// nothing.
        /// </summary>
        protected void ONListChange(ListChangedEventArgs e)
        {
            if (ListChanged != null)
            {
                ListChanged(this, e);
            }
        }

        /// <summary>
        /// Only records the sort state. It neither reorders items nor raises ListChanged, so
        /// callers that want bound views refreshed must raise that event separately.
        /// </summary>
        protected void ONSortChanged(PropertyDescriptor sortProperty, ListSortDirection sortDirection)
        {
            m_SortProperty = sortProperty;
            m_SortDirection= sortDirection;
        }
    }
}
