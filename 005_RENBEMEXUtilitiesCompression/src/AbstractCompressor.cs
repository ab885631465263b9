/*
 * Compresses a 10000-byte run of the letter A with FTCompressor, decompresses the result and
 * discards it, then waits for a line of input.
 */
using System;
namespace RENBEMEX.Utilities.Compression
{ 
	public abstract class AbstractCompressor
	{
		public abstract byte[] Compress(byte[] bytesToCompress);
		public abstract byte[] DeCompress(byte[] bytesToDeCompress);
		public abstract string EncryptionPassword{set;}

		private static void Main()
		{
			AbstractCompressor compressor = new RENBEMEX.Utilities.Compression.FTCompressor();
			
			// The 10000-byte sample is the same number FTCompressor.DeCompress passes in as its
			// starting output length.
			string dataToCompress = new string('A',10000);
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(dataToCompress);
			byte[] compressed = compressor.Compress(bytes);
			
			compressor.DeCompress(compressed);
		
			Console.ReadLine();
 		}
    }
}
