/*
 * Bit flags combined with OR to describe a data source; ListDataSource reads only ISSorted, to
 * decide on sorted adds and inserts.
 */
using System;

namespace RENBEMEX.OMS.CustomDataSource
{
	[FlagsAttribute()]
	public enum DataSourceBehaviour
	{
		None = 0,
		AllowEdit    = 0x0002,
		AllowNew     = 0x0004,
		AllowRemove  = 0x0008,
		ISSorted     = 0x0010,
		ISFixedSize  = 0x0020,
		IsSynchronized = 0x0040
	}
}
