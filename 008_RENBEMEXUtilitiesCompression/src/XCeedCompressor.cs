/*
 * Wraps a GCompressor created in mode 2 and rejects null or empty input before it reaches native
 * code. A finalizer backs up explicit disposal. Main builds a compressor, sets its password and
 * parses a comma-separated decimal string into a byte array.
 */
using System;

namespace RENBEMEX.Utilities.Compression 
{
	public class XCeedCompressor:AbstractCompressor, IDisposable
	{
		public XCeedCompressor()
		{
			m_GenericCompressor = new GCompressor(2);
		}
		public override string EncryptionPassword
		{
			set
			{
				m_GenericCompressor.EncryptionPassword = value;
			}
		}

		public XCeedCompressor(string XCEEDZIP_KEY)
		{
			m_GenericCompressor = new GCompressor(2);
		}

		public override byte[] Compress(byte[] bytesToCompress)
		{
			// Null and zero-length arrays throw here with a message, never reaching the native
			// call.
			if(bytesToCompress == null || bytesToCompress.Length == 0)
			{
				throw new Exception("Compress() : Length of data received is 0");
			}
			byte[] retVal = null;

			retVal = m_GenericCompressor.Compress(bytesToCompress);

			return retVal;
		}

		public override byte[] DeCompress(byte[] bytesCompressed)
		{
			if(bytesCompressed == null || bytesCompressed.Length == 0)
			{
				throw new Exception("DeCompress() : Length of the data received is 0");
			}
			byte[] retVal = null;

			retVal = m_GenericCompressor.DeCompress(bytesCompressed);

			return retVal;
		}

		/// <summary>
		/// Dispose suppresses finalization, so the inner handles are released once, whether by an
		/// explicit Dispose or by this finalizer.
		/// </summary>
		~XCeedCompressor()
		{
			this.Dispose();
		}

		public override void Dispose()
		{
			GC.SuppressFinalize(this);			
			// Null when the constructor failed, so the finalizer has nothing to release.
			if(m_GenericCompressor != null)
				m_GenericCompressor.Dispose();
		}

		public static void Main()
		{
			AbstractCompressor comp = new XCeedCompressor();

			comp.EncryptionPassword = "ExamplePassword";
			
			string val= "79,80,84,73,79,78,83,32,47,32,72,84,84,80,47,49,46,48,13,10,13,10";
			string[] byteStr = val.Split(',');

			byte[] bytes = new byte[byteStr.Length];
			for(int i=0; i<byteStr.Length; i++)
			{
				// Convert.ToByte throws for any field that is not a decimal value from 0 to 255.
				bytes[i]=Convert.ToByte(byteStr[i]);
			}

			// The program waits for a line of console input before it exits.
			Console.ReadLine();
		}
	}
}
