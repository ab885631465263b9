/*
 * Keeps a bindable list of objects of one item type and raises ListChanged events as rows are
 * added, removed, sorted or filtered. ItemList holds the visible rows. When a filter is applied,
 * the full set is first copied into ItemListCopy and ItemList is rebuilt with only the passing
 * rows. From then on, adds, inserts and removes keep both lists in step until RemoveFilter copies
 * the full set back. Column names resolve to property descriptors built from the item type, and
 * sorting goes through the shared PropertyComparer. While filtered, condition searches,
 * aggregates, default exports and Get read the full set, but Find by value or prefix, Contains,
 * IndexOf and the indexers read only visible rows.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using RENBEMEX.OMS.Common;


namespace RENBEMEX.OMS.CustomDataSource
{
    //type is neccessary to create ISortedList, IStoreList
    public abstract class ListDataSource : BaseDataSource
    {
        /// <summary>
        /// Every property descriptor of the item type, looked up by column name for sorting,
        /// finding, exporting and aggregates; the collection's string indexer yields null for an
        /// unknown name.
        /// </summary>
        PropertyDescriptorCollection ItemAllProperties;
        /// <summary>
        /// The rows bound controls see: all items without a filter, only the passing ones with a
        /// filter. Event indexes raised by this class are positions in this list.
        /// </summary>
        IStoreList ItemList;
        /// <summary>
        /// Sorted snapshots of the rows, keyed by the comparer that ordered them; filled by
        /// AddIndex and emptied by RemoveIndex.
        /// </summary>
        IStoreDict Indexes;
        /// <summary>
        /// Comparer for sorting and for comparer-based adds; constructors reject null, and
        /// ApplySortCore points it at the sort column and direction.
        /// </summary>
        protected PropertyComparer DataComparer;
        /// <summary>
        /// Holds the active filter object, its argument values and the unique flag; a null
        /// DataFilter means no filter is on.
        /// </summary>
        FilterInfo DataFilterInfo;
        /// <summary>
        /// Full item set while a filter is active; null until the first filter, and emptied again
        /// by RemoveFilter.
        /// </summary>
        IStoreList ItemListCopy;

        /// <summary>
        /// Builds an empty source. The null checks run before any store is made, and DataFilterInfo
        /// is created last; every member that reads it depends on that.
        /// </summary>
        public ListDataSource(string name, DataSourceBehaviour behaviour,
            Type type, PropertyComparer comparer)
            : base(name, type, behaviour)
        {
            if (comparer == null)
                throw new ArgumentNullException("comparer", "PropertyComparer cannot be null.");

            if (type == null)
                throw new ArgumentNullException("type", "Type cannot be null.");

            DataComparer = comparer;
            ItemList = StoreFactory.CreateListStore(name, false, 100, type);

            // With the ISSorted flag the list is sorted at once by the comparer's property and
            // direction, and that sort raises the sort-changed and Reset events.
            if ((behaviour & DataSourceBehaviour.ISSorted) == DataSourceBehaviour.ISSorted)
            {
                ApplySort(comparer.Property, comparer.SortDirection);
            }

            Indexes = StoreFactory.CreateHybridDictStore(name, false, 3, typeof(IStoreList));

            // Every column-name lookup in this class reads the descriptors built here.
            BuildColumnProfile(type);
            BuildFilterInfo();

        }

        /// <summary>
        /// Constructor for creating Custom LIst using IDataReader
        /// IDataReader iterates over the complete rows of the result of an SQL Query and provides datafor processing.
        /// Typical Datarows:
        /// COL1  COL2 COL3
        /// 10    PA   Passed
        /// 12    AC   Pending
        /// 23    BA   Detained
        /// .\n
        /// The object stored in Custom List for a datarow has following formation.\n
        /// DataTypeObject[0] = 10\n
        /// DataTypeObject[1] = "PA" \n
        /// DataTypeObject[2] = "Passed" \n
        /// .\n
        /// You should override BuildData() and create objects according
        /// to your application.
        /// Note: Custom List has build-in sorting algorithms that maintain the list in ascending order.
        /// You need to specify the coumn name on which list will be sorted.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="behaviour"></param>
        /// <param name="type"></param>
        /// <param name="comparer"></param>
        /// <param name="dataReader"></param>
        public ListDataSource(string name, DataSourceBehaviour behaviour,
            Type type, PropertyComparer comparer, IDataReader dataReader)
            : base(name, type, behaviour)
        {
            if (comparer == null)
                throw new ArgumentNullException("comparer", "PropertyComparer cannot be null.");

            if (type == null)
                throw new ArgumentNullException("type", "Type cannot be null.");

            if (dataReader == null)
                throw new ArgumentNullException("dataReader", "IDataReader cannot be null.");

            DataComparer = comparer;
            // BuildData runs before ItemList, the column descriptors and DataFilterInfo exist, so
            // an override may only read the reader and return rows. The returned ArrayList becomes
            // the initial list contents.
            ArrayList arrayList = this.BuildData(dataReader);
            ItemList = StoreFactory.CreateListStore(name, false, type, arrayList);


            if ((behaviour & DataSourceBehaviour.ISSorted) == DataSourceBehaviour.ISSorted)
            {
                ApplySort(comparer.Property, comparer.SortDirection);
            }

            Indexes = StoreFactory.CreateHybridDictStore(name, false, 3, typeof(ISortedList));

            this.BuildColumnProfile(type);
            BuildFilterInfo();
        }

        /// <summary>
        /// Builds the source around an existing collection, which the store factory receives as the
        /// initial contents.
        /// </summary>
        public ListDataSource(string name, DataSourceBehaviour behaviour,
            Type type, PropertyComparer comparer, ICollection items)
            : base(name, type, behaviour)
        {
            if (comparer == null)
                throw new ArgumentNullException("comparer", "PropertyComparer cannot be null.");

            if (type == null)
                throw new ArgumentNullException("type", "Type cannot be null.");

            if (items == null)
                throw new ArgumentNullException("items", "ICollection cannot be null.");

            DataComparer = comparer;

            ItemList = StoreFactory.CreateListStore(name, false, type, items);


            if ((behaviour & DataSourceBehaviour.ISSorted) == DataSourceBehaviour.ISSorted)
            {
                ApplySort(comparer.Property, comparer.SortDirection);
            }

            Indexes = StoreFactory.CreateHybridDictStore(name, false, 3, typeof(ISortedList));

            this.BuildColumnProfile(type);
            BuildFilterInfo();
        }

        /// <summary>
        /// Turns each reader row into one item object; it is called from the reader constructor
        /// while this object is only partly set up.
        /// </summary>
        protected abstract ArrayList BuildData(IDataReader dataReader);

        protected abstract ArrayList BuildData(ListDataSource dataSource);


        #region IList Implementation
        /// <summary>
        /// Delegates to AddNewItem, so filter and sort rules apply and a hidden item gives a
        /// negative return.
        /// </summary>
        public override int Add(object value)
        {
            return this.AddNewItem(value);
        }

        /// <summary>
        /// Under a filter the full set is emptied too, so a later RemoveFilter restores nothing;
        /// listeners get one Reset.
        /// </summary>
        public override void Clear()
        {
            ItemList.Clear();

            if (DataFilterInfo.DataFilter != null)
                ItemListCopy.Clear();

            this.ONListChange(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Checks visible rows only; an item hidden by the filter reports false.
        /// </summary>
        public override bool Contains(object value)
        {
            return ItemList.Contains(value);
        }


        /// <summary>
        /// Position among visible rows; -1 when the item is absent or hidden.
        /// </summary>
        public override int IndexOf(object value)
        {
            return ItemList.IndexOf(value);
        }

        /// <summary>
        /// Index is a visible-row position. Sorted sources throw here, because a chosen slot could
        /// break the comparer order that Remove's binary search relies on.
        /// </summary>
        public override void Insert(int index, object value)
        {
            if ((base.Behaviour & DataSourceBehaviour.ISSorted) == DataSourceBehaviour.ISSorted)
            {
                throw new Exception("The method or operation is not implemented for DataSourceBehaviour.ISSorted.");
            }

            if (DataFilterInfo.DataFilter == null)
            {
                ItemList.Insert(index, value);
                this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
            }
            else
            {
                // The position is used only when the value passes the filter; the full set
                // receives the value through Add rather than at index.
                if (DataFilterInfo.DataFilter
                    .Filter(value, DataFilterInfo.FilterValues) == true)
                {
                    ItemList.Insert(index, value);
                    this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
                }

                // irrespective of the fact that value gets inserted in ItemList or not
                // value goes in copy of the list which is go into the ItemList when filter removed
                ItemListCopy.Add(value);
            }
        }

        /// <summary>
        /// The event index is the position the value held in the visible list.
        /// </summary>
        public override void Remove(object value)
        {
            int index = -1;
            int copyIndex = -1;

            if (DataFilterInfo.DataFilter == null)
            {
                index = ItemList.IndexOf(value);
                if (index >= 0)
                    ItemList.RemoveAt(index);
            }
            else
            {
                // On a source flagged ISSorted, the position is found by binary search, which relies
                // on ItemList being kept in comparer order.
                if (DataFilterInfo.DataFilter.Filter(value, DataFilterInfo.FilterValues) == true)
                {
                    if (DataComparer == null || (Behaviour & DataSourceBehaviour.ISSorted) != DataSourceBehaviour.ISSorted)
                        index = ItemList.IndexOf(value);
                    else
                        index = ItemList.BinarySearch(value, DataComparer);

                    if (index >= 0)
                        ItemList.RemoveAt(index);
                }

                // The full set is searched whether or not the value passes the filter, because it
                // holds hidden items too.
                copyIndex = ItemListCopy.IndexOf(value);
                if (copyIndex >= 0)
                    ItemListCopy.RemoveAt(copyIndex);
            }

            // Index stays -1 when a filtered-out value is removed only from the copy; only a value
            // found in neither list raises ArgumentException.
            if (index >= 0)
            {
                this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));

            }
            else if (copyIndex < 0)
            {
                throw new ArgumentException("value not found", "value");
            }
        }

        /// <summary>
        /// While a filter is active the item is removed from the copy as well.
        /// </summary>
        public override void RemoveAt(int index)
        {
            // The item is read from ItemList before its removal, so its entry in the copy can
            // still be found by value.
            if (DataFilterInfo.DataFilter != null)
                ItemListCopy.RemoveAt(ItemListCopy.IndexOf(ItemList[index]));
            ItemList.RemoveAt(index);
            this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
        }


        /// <summary>
        /// Gets or sets the named column's property on the visible row at index. An unknown column
        /// gives a null descriptor, and a set raises no ListChanged event.
        /// </summary>
        public override object this[int index, string column]
        {
            get
            {
                PropertyComparer comparerClone = DataComparer.CreateInstance();
                comparerClone.SetComparerProperty(column);
                comparerClone.RestrictSecondSorting = true;
                PropertyDescriptor prop = ItemAllProperties[column];
                return prop.GetValue(ItemList[index]);
            }
            set
            {
                PropertyComparer comparerClone = DataComparer.CreateInstance();
                comparerClone.SetComparerProperty(column);
                comparerClone.RestrictSecondSorting = true;
                PropertyDescriptor prop = ItemAllProperties[column];
                prop.SetValue(ItemList[index], value);
            }
        }

        /// <summary>
        /// Reads or replaces the visible row at index. A replacement is not written to the full set
        /// and raises no event, so under a filter the full set keeps the old item.
        /// </summary>
        public override object this[int index]
        {
            get
            {
                return ItemList[index];
            }
            set
            {
                ItemList[index] = value;
            }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }



        #region ICollection Implementation
        /// <summary>
        /// Copies the visible rows only.
        /// </summary>
        public override void CopyTo(Array array, int index)
        {
            ItemList.CopyTo(array, index);
        }

        /// <summary>
        /// Visible rows only; under a filter ToString shows the full-set count beside it.
        /// </summary>
        public override int Count
        {
            get { return ItemList.Count(); }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        #endregion


        #region IEnumerable Implementation
        /// <summary>
        /// Enumeration goes through this source object rather than directly over ItemList.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
            return new DataSourceEnumerator(this);
        }
        #endregion


        #endregion



        #region BindingList implementation


        public override bool SupportsSorting
        {
            get { return true; }
        }

        public override bool SupportsSearching
        {
            get { return true; }
        }





        /// <summary>
        /// Returns the new item's visible position and raises ItemAdded for it. Without a filter,
        /// the comparer is used only on an ISSorted source. Under a filter, a passing item is added
        /// with the comparer whenever one is set and is also added to the full set.
        /// </summary>
        public override int AddNewItem(object value)
        {
            int rv = -1;
            if ((DataFilterInfo.DataFilter) == null)
            {
                if (DataComparer == null || ((Behaviour & DataSourceBehaviour.ISSorted) != DataSourceBehaviour.ISSorted))
                {
                    rv = ItemList.Add(value);
                }
                else
                {
                    rv = ItemList.Add(value, DataComparer);
                }
            }
            else
            {
                // A failing item goes only into the full set, and the method returns its copy
                // position negated, with no event; copy position 7 returns -7.
                if (DataFilterInfo.DataFilter
                    .Filter(value, DataFilterInfo.FilterValues) == true)
                {
                    if (DataComparer != null)
                    {
                        rv = ItemList.Add(value, DataComparer);
                    }
                    else
                    {
                        rv = ItemList.Add(value);
                    }
                    ItemListCopy.Add(value);
                }
                else
                {
                    // add to copy of the list and dont show; no ItemAdded is raised for it
                    return -1 * ItemListCopy.Add(value);
                }
            }

            if (rv >= 0)
            {
                this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, rv));
            }

            return rv;

        }


        /// <summary>
        /// Keeps the current sort direction and changes only the column.
        /// </summary>
        public override void ApplySort(string column)
        {
            ApplySort(column, this.SortDirection);
        }

        /// <summary>
        /// Resolves the name against all properties, not only the shown ones.
        /// </summary>
        public override void ApplySort(string column, ListSortDirection direction)
        {
            PropertyDescriptor prop = ItemAllProperties[column];

            this.ApplySort(prop, direction);
        }

        public override void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            ApplySortCore(property, direction);
        }

        /// <summary>
        /// Points the shared comparer at the property, sets the direction and sorts the visible
        /// rows in place. The full set kept under a filter is not sorted here, so RemoveFilter
        /// sorts again after restoring it. A property the comparer rejects (return -1) throws
        /// before anything changes.
        /// </summary>
        private void ApplySortCore(PropertyDescriptor property, ListSortDirection direction)
        {
            if (DataComparer.SetComparerProperty(ItemType, property.Name) == -1)
            {
                throw new ArgumentException("Invalid Sort property while ApplySort", "property");
            }

            // Sort the items in given SortDirection
            DataComparer.SortDirection = direction;
            ItemList.Sort(DataComparer);
            // Listeners get the sort change first, then a Reset that tells bound controls to
            // reread every row.
            this.ONSortChanged(property, direction);
            this.ONListChange(new ListChangedEventArgs(ListChangedType.Reset, -1, -1));
        }



        /// <summary>
        /// Does nothing; the rows keep their current order.
        /// </summary>
        public override void RemoveSort()
        {
        }


        public override int Find(string column, object key)
        {
            PropertyDescriptor prop = ItemAllProperties[column];

            return this.Find(prop, key);
        }

        /// <summary>
        /// Returns the first visible row whose value equals key; a null value matches only a null
        /// key.
        /// </summary>
        public override int Find(PropertyDescriptor property, object key)
        {
            int count = ItemList.Count();
            object value;
            for (int i = 0; i < count; i++)
            {
                value = property.GetValue(ItemList[i]);

                // Static Equals also compares the boxed types, so an int 5 key does not match a
                // long 5 value.
                if (Equals(value, key))
                    return i;
            }
            return -1;
        }

        public override int Find(string propertyName, int pos, string partialKey)
        {
            PropertyDescriptor prop = ItemAllProperties[propertyName];

            return this.Find(prop, pos, partialKey);
        }

        /// <summary>
        /// Scans visible rows from pos, clamped to 0, and tests each value's text form with
        /// string.StartsWith, which is case-sensitive and culture-aware. For example, prefix Pa
        /// finds the first row at or after pos whose value reads Passed.
        /// </summary>
        public override int Find(PropertyDescriptor property, int pos, string partialKey)
        {
            if (pos < 0)
                pos = 0;

            int count = ItemList.Count();
            object value;
            for (int i = pos; i < count; i++)
            {
                value = property.GetValue(ItemList[i]);

                if (value.ToString().StartsWith(partialKey) == true)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Tests each row from startPos against a condition string compiled by CustomFilter. Under
        /// a filter it walks the full set, so the result is a position in the full set, not a
        /// visible row index.
        /// </summary>
        public override int Find(int startPos, string cond, params object[] values)
        {
            if (startPos < 0)
                startPos = 0;

            IDataFilter filter = CustomFilter.GetFilter(ItemType, cond);

            IStoreList list;

            if (DataFilterInfo.DataFilter == null)
            {
                list = ItemList;
            }
            else
            {
                list = ItemListCopy;
            }

            for (int i = startPos; i < list.Count() ; i++)
            {
                if (filter.Filter((object)list[i], values))
                    return i;
            }
            return -1;
        }
        #endregion


        #region Customization of List Provider
        /// <summary>
        /// Builds the shown properties for the base class and the full set used by every name
        /// lookup here; an override changes which columns those lookups can resolve.
        /// </summary>
        protected virtual void BuildColumnProfile(System.Type type)
        {
            ItemProperties = PropertyUsage.GetShownProperties(type);
            ItemAllProperties = PropertyUsage.GetShownProperties(type, true);
        }

        private void BuildFilterInfo()
        {
            DataFilterInfo = new FilterInfo();
        }

        protected void ItemChanged()
        {
            Console.WriteLine(" changed");
        }
        #endregion

        #region Property Change Interception
        public void OnPropertyChange(string propertyName, object oldValue, object newValue)
        {
        }
        #endregion

        #region Export of List to Object Array

        /// <summary>
        /// Returns the given store's items as an array obtained from the store.
        /// </summary>
        private object[] ToArrayCore(IStoreList storeList)
        {
            return storeList.GetItemList();
        }

        /// <summary>
        /// While a filter is on this returns every item, hidden ones included; ToArray(true) gives
        /// only the visible rows.
        /// </summary>
        public override object[] ToArray()
        {
            IStoreList listSrc;
            if (DataFilterInfo.DataFilter == null)
            {
                listSrc = ItemList;
            }
            else
            {
                listSrc = ItemListCopy;
            }
            // RETURN complete copy of the list
            return ToArrayCore(listSrc);
        }

        /// <summary>
        /// fromFiltered true means the filtered, visible rows; false falls back to ToArray().
        /// </summary>
        public override object[] ToArray(bool fromFiltered)
        {
            if (fromFiltered == false)
            {
                return ToArray();
            }

            // RETURN complete copy of the list
            return ToArrayCore(ItemList);
        }

        /// <summary>
        /// Returns whole items, one for each distinct non-null value of the column, skipping null
        /// items and null values. Distinctness is judged by a comparer clone keyed on that column
        /// alone, with secondary sorting off. For example, rows with COL2 values PA, AC, PA and
        /// null give the first PA row and the AC row.
        /// </summary>
        private object[] ToArrayCore(IStoreList storeList, string column)
        {
            PropertyComparer comparerClone = DataComparer.CreateInstance();
            comparerClone.SetComparerProperty(column);
            comparerClone.RestrictSecondSorting = true;
            PropertyDescriptor prop = ItemAllProperties[column];

            IStoreList listDest = StoreFactory.CreateListStore("", false, 10, ItemType);

            int count = storeList.Count();
            for (int i = 0; i < count; i++)
            {
                if (storeList[i] != null)
                {
                    object value = prop.GetValue(storeList[i]);
                    // Search returning -1 means no item with an equal column value is in the
                    // destination yet.
                    if (value != null && listDest.Search(storeList[i], comparerClone) == -1)
                        listDest.Add(storeList[i], comparerClone);
                }
            }

            return listDest.GetItemList();
        }

        public override object[] ToArray(string column)
        {
            IStoreList listSrc;
            if (DataFilterInfo.DataFilter == null)
            {
                listSrc = ItemList;
            }
            else
            {
                listSrc = ItemListCopy;
            }

            // RETURN column data for all items
            return ToArrayCore(listSrc, column);
        }

        public override object[] ToArray(string column, bool fromFiltered)
        {
            if (fromFiltered == false)
            {
                return ToArray(column);
            }

            return ToArrayCore(ItemList, column);
        }
        #endregion


        #region Export of List's Column to Object Array
        /// <summary>
        /// Returns the column value of every item, nulls and duplicates included; unlike
        /// ToArray(column), it yields values, not items.
        /// </summary>
        private object[] ToColumnArrayCore(IStoreList storeList, string column)
        {
            PropertyComparer comparerClone = DataComparer.CreateInstance();
            comparerClone.SetComparerProperty(column);
            comparerClone.RestrictSecondSorting = true;
            PropertyDescriptor prop = ItemAllProperties[column];

            IStoreList listCopy = StoreFactory.CreateListStore("", false, 10);

            int count = storeList.Count();
            for (int i = 0; i < count; i++)
            {
                // RETURN column data for all items
                listCopy.Add(prop.GetValue(storeList[i]));
            }

            return listCopy.GetItemList();
        }

        public override object[] ToColumnArray(string column)
        {
            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            // RETURN column data for all items
            return ToColumnArrayCore(listCopy, column);
        }

        /// <summary>
        /// fromFiltered true reads the visible rows; false reads the full set while a filter is on.
        /// </summary>
        public override object[] ToColumnArray(string column, bool fromFiltered)
        {
            if (fromFiltered == false)
            {
                return ToColumnArray(column);
            }

            return ToColumnArrayCore(ItemList, column);
        }

        #endregion

        #region Stat Functions
        public override double Sum(string column)
        {
            double sum = 0.00;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                sum += Convert.ToDouble(prop.GetValue(listCopy[i]));
            }
            return sum;
        }

        /// <summary>
        /// Sums only rows that pass the condition: values 2, 5 and 9 with 5 and 9 passing give 14.
        /// No match gives 0.00.
        /// </summary>
        public override double Sum(string column, string filter, params object[] values)
        {
            IDataFilter df = CustomFilter.GetFilter(ItemType, filter);
            double sum = 0.00;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    sum += Convert.ToDouble(prop.GetValue(listCopy[i]));
                }
            }
            return sum;
        }

        /// <summary>
        /// Divides by the full item count, so a null value adds 0 but still counts: 4, null and 8
        /// give 12 / 3 = 4. An empty list gives 0.0 / 0, which is NaN.
        /// </summary>
        public override double Avg(string column)
        {
            double sum = 0.00;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                sum += Convert.ToDouble(prop.GetValue(listCopy[i]));
            }
            return (sum / listCopy.Count());
        }

        /// <summary>
        /// Averages matching rows only. With no match the division is 0.0 / 0 and the result is
        /// NaN, unlike Max and Min, which return 0.00.
        /// </summary>
        public override double Avg(string column, string filter, params object[] values)
        {
            IDataFilter df = CustomFilter.GetFilter(ItemType, filter);
            double sum = 0.00;
            int count = 0;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    sum += Convert.ToDouble(prop.GetValue(listCopy[i]));
                    count++;
                }
            }
            return (sum / count);
        }

        /// <summary>
        /// Parses each value's text form with double.Parse under the current culture; 3, 7.5 and 2
        /// give 7.5. An empty set returns 0.00 instead of negative infinity.
        /// </summary>
        public override double Max(string column)
        {
            double max = double.NegativeInfinity;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                object temp = prop.GetValue(listCopy[i]);
                max = Math.Max(max, double.Parse(temp.ToString()));
            }
            return listCopy.Count() == 0 ? 0.00 : max;
        }

        /// <summary>
        /// count tracks matches only, so no match returns 0.00 rather than negative infinity.
        /// </summary>
        public override double Max(string column, string filter, params object[] values)
        {
            IDataFilter df = CustomFilter.GetFilter(ItemType, filter);
            double max = double.NegativeInfinity;
            int count = 0;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    max = Math.Max(max, Convert.ToDouble(prop.GetValue(listCopy[i])));
                    count++;
                }
            }
            return count == 0 ? 0.00 : max;
        }

        /// <summary>
        /// Null values convert to 0 and can become the minimum: 3, null and 5 give 0. An empty set
        /// returns 0.00.
        /// </summary>
        public override double Min(string column)
        {
            double min = double.PositiveInfinity;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                min = Math.Min(min, Convert.ToDouble(prop.GetValue(listCopy[i])));
            }
            return listCopy.Count() == 0 ? 0.00 : min;
        }

        /// <summary>
        /// Like Max with a condition, but seeded with positive infinity; no match returns 0.00.
        /// </summary>
        public override double Min(string column, string filter, params object[] values)
        {
            IDataFilter df = CustomFilter.GetFilter(ItemType, filter);
            double min = double.PositiveInfinity;
            int count = 0;

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            PropertyDescriptor prop = ItemAllProperties[column];
            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    min = Math.Min(min, Convert.ToDouble(prop.GetValue(listCopy[i])));
                    count++;
                }
            }
            return count == 0 ? 0.00 : min;
        }

        #endregion

        #region FilterCopy
        /// <summary>
        /// Clears the caller's list, then appends matching item references. It reads the full set
        /// when a filter is on and the visible rows otherwise.
        /// </summary>
        public override void FilterCopy(ArrayList list, string filter, params object[] values)
        {
            IDataFilter df = CustomFilter.GetFilter(ItemType, filter);
            list.Clear();

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    list.Add(listCopy[i]);
                }
            }
        }

        /// <summary>
        /// Passes each matching item to the target's AddNewItem, so the target's own filter and
        /// sort decide whether and where it appears. The target is not cleared first.
        /// </summary>
        public override void FilterCopy(ICustomDataSource dataSource, string filter, params object[] values)
        {
            IDataFilter df = (IDataFilter)CustomFilter.GetFilter(ItemType, filter);

            IStoreList listCopy;
            if (DataFilterInfo.DataFilter == null)
            {
                listCopy = ItemList;
            }
            else
            {
                listCopy = ItemListCopy;
            }

            for (int i = 0; i < listCopy.Count(); i++)
            {
                if (df.Filter((object)listCopy[i], values))
                {
                    dataSource.AddNewItem(listCopy[i]);
                }
            }
        }
        #endregion

        #region Helper Properties
        /// <summary>
        /// Empty string when no sort property is set. RemoveFilter looks this name up, and the
        /// empty name resolves to no descriptor, so no re-sort happens.
        /// </summary>
        public string SortedColumn
        {
            get
            {
                if (this.SortProperty == null)
                {
                    return "";
                }
                return this.SortProperty.Name;
            }
        }
        #endregion

        #region Filter
        /// <summary>
        /// Returns the number of rows left visible.
        /// </summary>
        public override int ApplyFilter(string filter, params object[] values)
        {
            return FilterItems(filter, false, values);
        }

        /// <summary>
        /// Restores the full set into the visible list, drops the filter, empties the copy,
        /// re-sorts by the last sort column and raises Reset. With no filter on, the call does
        /// nothing.
        /// </summary>
        public override void RemoveFilter()
        {
            if (DataFilterInfo.DataFilter == null)
                return;


            ItemList.Clear();
            ItemList.CopyFrom(ItemListCopy);
            DataFilterInfo.DataFilter = null;
            DataFilterInfo.FilterValues = null;

            ItemListCopy.Clear();

            PropertyDescriptor pd = ItemAllProperties[SortedColumn];

            // ApplySortCore raises its own Reset before the one at the end.
            if (pd != null)
                this.ApplySortCore(pd, this.SortDirection);

            this.ONListChange(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// With no filter on, the current rows are first snapshotted into the copy, which is
        /// created on first use. With a filter already on, the copy holds the full set, so a new
        /// filter replaces the old one rather than narrowing its result. For example, with 10 items
        /// and a filter leaving 4, a second filter is tested against all 10.
        /// </summary>
        int FilterItems(string filter, bool unique, params object[] values)
        {
            IDataFilter filterObj = CustomFilter.GetFilter(ItemType, filter);

            if (DataFilterInfo.DataFilter == null)
            {
                if (ItemListCopy == null)
                    ItemListCopy = StoreFactory.CreateListStore(Name, false, ItemList.Count(), ItemType);
                else if (ItemListCopy.Count() > 0)
                    ItemListCopy.Clear();

                ItemListCopy.CopyFrom(ItemList);
            }

            DataFilterInfo.DataFilter = filterObj;
            DataFilterInfo.FilterValues = values;
            DataFilterInfo.Unique = unique;

            // Visible rows are rebuilt in full-set order with plain Add, so no sort is reapplied
            // here.
            ItemList.Clear();

            for (int i = 0; i < ItemListCopy.Count(); i++)
            {
                if (filterObj.Filter(ItemListCopy[i], values))
                {
                    ItemList.Add(ItemListCopy[i]);
                }
            }

            ONListChange(new ListChangedEventArgs(ListChangedType.Reset, -1));

            return ItemList.Count();
        }
        #endregion

        #region AddIndex RemoveIndex
        /// <summary>
        /// Sorts an array of the visible rows with the given comparer and stores the result under
        /// that comparer. An equal comparer already present throws. The add and remove methods in
        /// this class do not update stored indexes.
        /// </summary>
        int AddIndex(PropertyComparer comparer)
        {
            if (Indexes.Contains(comparer))
            {
                throw new ArgumentException("Index already exists.", "comparer");
            }

            object[] itemObjectArray = ItemList.GetItemList();

            Array.Sort(itemObjectArray, comparer);
            ISortedList index = (ISortedList)StoreFactory.CreateBinarySortedList(Name, false
                , ItemList.Count(), ItemType, comparer, itemObjectArray);

            Indexes[comparer] = index;
            return index.Count();
        }

        /// <summary>
        /// Throws when no index exists for the comparer.
        /// </summary>
        void RemoveIndex(PropertyComparer comparer)
        {
            if (Indexes.Contains(comparer) == false)
            {
                throw new ArgumentException("Invalid Index specified", "comparer");
            }

            Indexes.Remove(comparer);
        }
        #endregion

        #region Notification
        /// <summary>
        /// True when no filter is on; otherwise the item is tested with the active filter and its
        /// stored values.
        /// </summary>
        public override bool ValidateItemForCurrentFilter(object obj)
        {
            if (DataFilterInfo == null || DataFilterInfo.DataFilter == null)
            {
                return true;
            }

            if (DataFilterInfo.DataFilter.Filter(obj, DataFilterInfo.FilterValues))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Call after an item's properties change so the visible rows follow the filter. A
        /// now-passing item that is missing is added, and a now-failing one is removed. The full
        /// set is left as it is, and nothing happens without a filter.
        /// </summary>
        public override void ItemUpdated(object obj)
        {
            if (DataFilterInfo == null || DataFilterInfo.DataFilter == null)
            {
                // no need to refresh the filtered list
                // as no filter is on the list
                return;
            }

            if (DataFilterInfo.DataFilter.Filter(obj, DataFilterInfo.FilterValues))
            {
                // the obj is filtered
                // its is filtered; is it available in list; if not add it
                bool present = this.ItemList.Contains(obj);
                if (!present)
                {
                    // Placed by the comparer when there is one, as AddNewItem does under a filter.
                    int index = DataComparer == null ? ItemList.Add(obj) : ItemList.Add(obj, DataComparer);
                    if (index >= 0)
                    {
                        // raise an event that a new item got added
                        this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
                    }
                }
            }
            else
            {
                // the obj is NOT filtered
                // is it available in list; if so remove it
                int index = ItemList.IndexOf(obj);
                if (index >= 0)
                {
                    ItemList.RemoveAt(index);
                    // raise an event that an item got removed
                    this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
                }
            }
        }
        #endregion

        #region Helper
        /// <summary>
        /// Returns the first item, not its position, whose column equals the key. Under a filter it
        /// searches the full set, so hidden items are found too. Returns null for an unknown column
        /// or no match.
        /// </summary>
        public override object Get(string column, object key)
        {
            PropertyDescriptor pd = ItemAllProperties[column];
            if (pd == null)
            {
                return null;
            }

            IStoreList storeList;
            if (DataFilterInfo.DataFilter == null)
            {
                storeList = ItemList;
            }
            else
            {
                storeList = ItemListCopy;
            }

            int count = storeList.Count();
            object value = null;
            for (int n = 0; n < count; n++)
            {
                value = pd.GetValue(storeList[n]);
                if (Equals(value, key))
                {
                    return storeList[n];
                }
            }

            return null;

        }

        #endregion

        /// <summary>
        /// Maps the item's visibility before and after an update to one list change. Visible to
        /// visible raises ItemChanged with the column's descriptor, visible to hidden removes the
        /// row, and hidden to visible adds it back from the full set; the last two act only under a
        /// filter. With both flags false and a filter on, the key search below finds a row only if
        /// a visible row shares the key.
        /// </summary>
        public override void HandleItemUpdate(string column, object key, bool isVisibleBeforeUpdate, bool isVisibleAfterUpdate)
        {
            ListChangedType change = ListChangedType.ItemChanged;

            if (isVisibleBeforeUpdate)
            {
                if (isVisibleAfterUpdate)
                {
                    change = ListChangedType.ItemChanged;
                }
                else
                {
                    if (DataFilterInfo.DataFilter == null)
                    {
                        // no need to do anything
                        return;
                    }
                    change = ListChangedType.ItemDeleted;
                }
            }
            else
            {
                if (DataFilterInfo.DataFilter == null)
                {
                    // no need to do anything
                    return;
                }
                if (isVisibleAfterUpdate)
                {
                    change = ListChangedType.ItemAdded;
                }
            }


            // need to change the ItemList
            int index = -1;
            // For the ItemAdded transition data is the item found by key in the full set.
            object data = null;
            PropertyDescriptor pd = null;
            // Changed and deleted rows are located in the visible list by key, because the event
            // index must be a visible position.
            if (change == ListChangedType.ItemChanged || change == ListChangedType.ItemDeleted)
            {
                // need to find the index of list item
                pd = ItemAllProperties[column];
                if (pd == null)
                {
                    // no need to go further; column does not exists
                    return;
                }

                // get the index of the list item
                IStoreList storeList = ItemList;
                int count = storeList.Count();
                object sourceValue;
                for (int n = 0; n < count; n++)
                {
                    sourceValue = pd.GetValue(storeList[n]);
                    // Finds the row by key in the visible list only.
                    if (Equals(sourceValue, key))
                    {
                        index = n;
                        break;
                    }
                }

                if (index == -1)
                {
                    // the item does not exists in list
                    return;
                }
            }

            if (change == ListChangedType.ItemChanged)
            {
                change = ListChangedType.ItemChanged;
                this.ONListChange(new ListChangedEventArgs(change, index, pd));
            }
            else if (change == ListChangedType.ItemDeleted)
            {
                ItemList.RemoveAt(index);
                this.ONListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
            }
            else if (change == ListChangedType.ItemAdded)
            {
                // Get searches the full set while a filter is on, and that is where a newly
                // visible item is still held.
                data = this.Get(column, key);
                if (data == null)
                    return;
                int loc;
                // Placed as in ItemUpdated: by the comparer when one is set.
                if (DataComparer == null)
                    loc = ItemList.Add(data);
                else
                    loc = ItemList.Add(data, DataComparer);

                if (loc >= 0)
                {
                    this.ONListChange(new ListChangedEventArgs(change, loc));
                }
            }
        }

        /// <summary>
        /// Shows the visible count and, under a filter, the full count as well, for example {Count
        /// 4/10}.
        /// </summary>
        public override string ToString()
        {
            if (this.DataFilterInfo.DataFilter == null)
            {
                return base.ToString() + "{Count " + this.Count + "}";
            }
            else
            {
                return base.ToString() + "{Count " + this.Count + "/" + this.ItemListCopy.Count() + "}";
            }
        }

    }
}
