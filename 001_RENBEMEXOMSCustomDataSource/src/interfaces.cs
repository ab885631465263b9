/*
 * Declares the contracts these data sources build on. IPropertyComparer is a column-aware
 * comparer, ICustomDataSource is a bindable source that adds sorting, filtering, searching and
 * aggregates to IBindingList and ITypedList, ICustomEnumerator is an enumerator type, and
 * IDataFilter tests one item against a condition. ListDataSource gets IDataFilter objects from
 * CustomFilter.GetFilter and calls Filter with the values passed alongside the condition string.
 */
using System.Collections;
using System.ComponentModel;
using RENBEMEX.OMS.Common;

namespace RENBEMEX.OMS.CustomDataSource
{
   	#region IPropertyComparer Provides:
    // 1. Strongly Typed Search Support;
	// 2. Property Awared comparison context
    public interface IPropertyComparer : IComparer
	{
		int PropertyIndex{get;}

        /// <summary>
        /// ListDataSource sets this direction before each sort.
        /// </summary>
        ListSortDirection SortDirection { get; set; }
	}
    #endregion

    #region ICustomDataSource
    /// <summary>
    /// A bindable data source: IBindingList with sorting, filtering, finding and aggregates over
    /// the columns of its item type.
    /// </summary>
    public interface ICustomDataSource : IBindingList, ITypedList
    {
        /// <summary>
        /// In ListDataSource, a hidden item under a filter yields a negative value and no ItemAdded
        /// event.
        /// </summary>
        int AddNewItem(object value);
        void ApplySort(string column, ListSortDirection direction);
        void ApplySort(string column);
        ICustomDataSource CreateInstance();
        int Find(string column, object key);
        int Find(int startPos, string cond, params object[] values);
        object[] ToArray();
        /// <summary>
        /// fromFiltered true asks for the visible rows only.
        /// </summary>
        object[] ToArray(bool fromFiltered);
        object[] ToArray(string column);
        object[] ToArray(string column, bool fromFiltered);
        object[] ToColumnArray(string column);
        object[] ToColumnArray(string column, bool fromFiltered);
        double Sum(string column, string filter, params object[] values);
        double Avg(string column, string filter, params object[] values);
        double Max(string column, string filter, params object[] values);
        double Min(string column, string filter, params object[] values);
        double Sum(string column);
        double Avg(string column);
        double Max(string column);
        double Min(string column);
        void FilterCopy(ArrayList list, string filter, params object[] values);
        void FilterCopy(ICustomDataSource dataSource, string filter, params object[] values);
        int Find(PropertyDescriptor property, int pos, string partialKey);
        int Find(string propertyName, int pos, string partialKey);
        bool ValidateItemForCurrentFilter(object obj);
        void ItemUpdated(object obj);
        object Get(string column, object key);
        /// <summary>
        /// The two flags say whether the item passed the filter before and after its update.
        /// </summary>
        void HandleItemUpdate(string column, object key, bool isVisibleBeforeUpdate, bool isVisibleAfterUpdate);
    }

    /// <summary>
    /// Adds no members to IEnumerator.
    /// </summary>
    public interface ICustomEnumerator : IEnumerator
    {
    }
    #endregion

	#region IDataFilter
	
    /// <summary>
    /// Provides the execution context for WHERE clause for a data source
    /// </summary>
    public interface IDataFilter
	{
		/// <summary>
		/// True when x passes the condition; values are the arguments given with the condition
		/// string, as in ApplyFilter.
		/// </summary>
		bool Filter(object x, params object[] values);

		string FilterString{get;}
	}
	#endregion

}
