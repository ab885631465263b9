/*
 * Defines the compressor contract: compress, decompress, a write-only password and disposal, with
 * a protected inner compressor for subclasses.
 */
namespace RENBEMEX.Utilities.Compression
{
	public abstract class AbstractCompressor
	{
		protected AbstractCompressor
		m_GenericCompressor = null;
		
		public abstract string EncryptionPassword{set;}

		public abstract byte[] Compress(byte[] bytesToCompress);
		
		public abstract byte[] DeCompress(byte[] bytesToDeCompress);

		public abstract void Dispose();		
	}
}
