/*
 * Compresses and decompresses byte arrays through the native lzo32 library for callers of
 * AbstractCompressor. The static constructor initialises the library once, before the type is
 * first used. Each call hands the whole input to the native side, which fills in a buffer pointer
 * and a length. The method copies that many bytes into a new managed array and then releases the
 * native buffer with FreeDest. Both directions lock the same per-instance object, and the
 * encryption password is accepted but ignored.
 */
using System;
using System.Runtime.InteropServices;
using RENBEMEX.Components.Common;

namespace RENBEMEX.Utilities.Compression
{
	public class FTCompressor : AbstractCompressor
	{
		#region ExternDeclarations
		[DllImport("lzo32.dll")]
		private static extern int InitLZO();

		[DllImport("lzo32.dll")]
		private static extern int CompressData(byte[] bytesSource, int nSourceLen, ref IntPtr bytesCompressed , ref int nDestLen);

		[DllImport("lzo32.dll")]
		private static extern int UncompressData(byte[] bytesSource, int nSourceLen, ref IntPtr bytesUncompressed, ref int nDestLen);
    
		[DllImport("lzo32.dll")]
		//This is to free the memory managed by the LZO Dll.
		//This has to be called after getting the responses of CompressData and UncompressData method.

		private static extern void FreeDest(IntPtr buffer);

		#endregion ExternDeclarations

		#region Class Data Members
		
		private IntPtr m_Compbuf;
		private IntPtr m_unCompbuf;
		private byte[] compressedData;
		private byte[] decompressedData;

		private object CompressLock = new object();
		private object DeCompressLock = new object();

		#endregion Class Data Member
        
		#region Constructor

		/// <summary>
		/// Initializes the LZO32.dll
		/// </summary>
		static FTCompressor()
		{
			// The return value of InitLZO is ignored, and a failure to load or call the library is
			// only printed, so type initialisation still succeeds.
			try
			{
				InitLZO();
			}
			catch(Exception e)
			{
				Console.WriteLine("FTCompressor() ERROR : "+e.Message);
			}
		}

		#endregion Constructor
        
		#region Overriden Properties


		public override string EncryptionPassword
		{
			// The value is discarded, so setting a password has no effect on compression here.
			set
			{
			}
		}

		#endregion Overriden Properties
        
		#region Overriden Methods

		/// <summary>
		/// Compresses the Bytes
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public override byte[] Compress(byte[] source)
		{			
			int nError = 0;
			
			try
			{				
				// The lock keeps one instance from reusing m_Compbuf and compressedData across
				// overlapping calls.
				lock(CompressLock)
				{				
					int nCompressedLength = 0;
					
					// The native side sets m_Compbuf and nCompressedLength; a null source fails on
					// source.Length and reaches the catch below with nError still 0.
					nError = CompressData(source,source.Length,ref m_Compbuf,ref nCompressedLength );
					if(nError != 0)
					{
						Console.WriteLine("ReturnValue = {0}",nError);
						throw new DriverException(source, "FTCompressor:Compress", nError);
					}

					compressedData = new byte[nCompressedLength];
					Marshal.Copy(m_Compbuf,compressedData,0,nCompressedLength);

					// The native buffer must be freed only after Marshal.Copy has read it; the
					// returned managed array stays valid afterwards.
					FreeDest(m_Compbuf);

					return compressedData;
				}
			}
			catch( Exception e)
			{
				// Every failure, including the DriverException above, is logged with the last
				// native code and then thrown again.
				Console.WriteLine("Compress() : ReturnValue = "+nError);				
				throw e;
			}
		}
        
		/// <summary>
		/// Decompresses the Bytes
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		public override byte[] DeCompress(byte[] source)
		{
			try
			{
				// This is the same lock as Compress, so a compress and a decompress on one
				// instance never overlap.
				lock(CompressLock)
				{					
					// 10000 is what goes in as the destination length, and the value left in it
					// after the call sizes the managed copy.
					int nUnCompressedLength = 10000;
					int uncompresserror = UncompressData(source,source.Length,ref m_unCompbuf,ref nUnCompressedLength);
					
					// Both 0 and -8 count as success; any other code throws a DriverException that
					// carries the compressed input.
					if(uncompresserror != 0 && uncompresserror != -8)
					{
						Console.WriteLine("ReturnValue = {0}",uncompresserror);
						throw new DriverException(source, "FTCompressor:DeCompress", uncompresserror);
					}

					decompressedData = new byte[nUnCompressedLength];
					Marshal.Copy(m_unCompbuf,decompressedData,0,nUnCompressedLength);	

					FreeDest(m_unCompbuf);
					
					return decompressedData;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		#endregion Overriden Methods
	}

}
