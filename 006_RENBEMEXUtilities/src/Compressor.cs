/*
 * Holds one compression implementation chosen by a numeric code and passes Compress and UnCompress
 * calls on to it. The constructor maps the LZO code to FTCompressor and the XCEED code to
 * XCeedCompressor. Setting CompressionType makes that choice again and replaces the inner
 * compressor.
 */
namespace RENBEMEX.Utilities
{
	public class Compressor 
	{
		private RENBEMEX.Utilities.Compression.AbstractCompressor compressor;
		private short compressionType = Constants.COMPRESSOR_LZO;

		public Compressor(short compressionType)
		{
			this.compressionType = compressionType;

			if(this.compressionType == Constants.COMPRESSOR_LZO)
			{
				compressor = new RENBEMEX.Utilities.Compression.FTCompressor();
			}
			else if(this.compressionType == Constants.COMPRESSOR_XCEED)
			{
                compressor = new RENBEMEX.Utilities.Compression.XCeedCompressor();
			}
		}

		public short CompressionType
		{
			set
			{ 
				this.compressionType = value; 
				// Builds a temporary Compressor only to reuse the constructor's
				// code-to-implementation mapping, then keeps its inner compressor.
				this.compressor = new Compressor(value).compressor;
			}
		}

		public byte[] UnCompress(byte[] message)
		{
            byte[] decompressedContent = compressor.DeCompress(message);
            return decompressedContent;
		}

		public byte[] Compress(byte[] message)
		{
            byte[] compressedContent = compressor.Compress(message);
            return compressedContent;
		}
	}
}
