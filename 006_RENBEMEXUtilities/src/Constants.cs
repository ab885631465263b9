/*
 * Numeric codes that select the compression implementation in Compressor and Defragmentor.
 */
namespace RENBEMEX.Utilities
{
	internal class Constants
	{
		public const short COMPRESSOR_LZO	=	1;
		public const short COMPRESSOR_XCEED	=	2;
	}
}
