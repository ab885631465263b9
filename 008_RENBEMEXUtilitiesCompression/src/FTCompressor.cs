/*
 * Delegates every operation to a GCompressor built in mode 1, with no checks of its own. Input
 * goes unchanged to the inner compressor, and its result or exception comes straight back.
 */
using System;

namespace RENBEMEX.Utilities.Compression
{
	public class FTCompressor:AbstractCompressor
	{
		public FTCompressor()
		{
			m_GenericCompressor = new GCompressor(1);
		}

		public override string EncryptionPassword
		{
			set
			{
				m_GenericCompressor.EncryptionPassword = value;
			}
		}

		public override byte[] Compress(byte[] source)
		{
			byte[] retval = null;
                     
			retval = m_GenericCompressor.Compress(source);						
			
			return retval;
		}
		
		public override byte[]  DeCompress(byte[] source)
		{
			byte[] retval = null;
			retval = m_GenericCompressor.DeCompress(source);			
			return retval;
		}

		/// <summary>
		/// Finalization is suppressed before the inner native handles are released.
		/// </summary>
		public override void Dispose()
		{
			System.GC.SuppressFinalize(this);
			m_GenericCompressor.Dispose();//Dispose the underlying Generic Compressor (a wrapper to actual native zlib dll).
		}
	}
}
