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
		/// <summary>
		/// Index of the compared property within the item type's properties.
		/// </summary>
		int PropertyIndex{get;}

        ListSortDirection SortDirection { get; set; }
	}
    #endregion

	#region IDataFilter
	
    /// <summary>
    /// Provides the execution context for WHERE clause for a data source
    /// </summary>
    public interface IDataFilter
	{
		/// <summary>
		/// Returns true when x satisfies the condition. values bind the condition's parameters, in
		/// order.
		/// </summary>
		bool Filter(object x, params object[] values);

		string FilterString{get;}
	}
	#endregion

}
