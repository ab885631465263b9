/*
 * Tags a property with the split column that TextSerializer parses into it; if ColumnIndex is left
 * unset it is 0, the first column.
 */
using System;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for ColumnUsageAttribute.
	/// </summary>
	public class ColumnUsageAttribute : Attribute
	{
		private int nColumnIndex;
		public int ColumnIndex
		{
			get
			{
				return nColumnIndex;
			}
			set
			{
				nColumnIndex = value;
			}
		}

		public ColumnUsageAttribute() : base()
		{
		}
	}
}
