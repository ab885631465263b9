namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for StoreItem.
	/// </summary>
	public class StoreItem :IStoreItem 
	{
		public StoreItem()
		{
		}
	}
}
