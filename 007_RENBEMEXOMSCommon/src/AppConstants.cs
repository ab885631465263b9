/*
 * Groups fixed counts and sizes as public constants; because they are const, each value is
 * compiled into the code that reads it.
 */
namespace RENBEMEX.OMS.Common
{
	/// <summary>
    /// Contains application specific constants
	/// </summary>
    /// 
    public class AppConstants
    {
        public const short MAX_SCENEPARAMETERS = 16;
        public const short SIZEOF_OMSPANVALUE = 8;
        public const int COMPONENT_ID = 39;
        public const short MAX_ALERTPARAMETERS = 3;
    }
}
