/*
 * Wraps a native compression library through P/Invoke. It keeps two native handles created in the
 * same mode: one serves only compression and the other only decompression. Each handle has its own
 * 32000-byte work buffer and its own lock. Compress and DeCompress run the native routine into the
 * shared buffer under their lock, then copy out exactly the length the native side reports. A
 * nonzero native status becomes an exception carrying that code, the handle's native error code
 * and the mode. Dispose releases both handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RENBEMEX.Utilities.Compression
{
	public class GCompressor:AbstractCompressor,IDisposable
	{
    //*******************************************************************
    //External function definitions to the GenericCompressor.dll.
    //*******************************************************************

		public const string CONST_COMP_DLL = "GenericCompressor.dll";

		/// <summary>
		/// The status comes back as the return value and the handle through the out parameter; a
		/// return of zero counts as success.
		/// </summary>
		[DllImport(CONST_COMP_DLL, EntryPoint="InitializeCompressor")]
        public static extern int InitializeCompressor(int mode, out IntPtr hComp);

        [DllImport(CONST_COMP_DLL, EntryPoint="CompressBuffer")]
        public static extern int CompressBuffer(IntPtr hCompHandle, byte[] pInputBuffer, int nInputBufferLen, byte[] pOutputbuffer,ref int npOutputBufferLen);

        [DllImport(CONST_COMP_DLL, EntryPoint="UncompressBuffer")]
        public static extern int UncompressBuffer(IntPtr hCompHandle, byte[] pInputBuffer, int nInputBufferLen, byte[] pOutputbuffer,ref int npOutputBufferLen);

        /// <summary>
        /// The Ex variants add offsets into the input and output arrays. As Compress uses it,
        /// npOutputBufferLen carries the output capacity in and the number of bytes written back
        /// out.
        /// </summary>
        [DllImport(CONST_COMP_DLL, EntryPoint="CompressBufferEx")]
        public static extern int CompressBufferEx(IntPtr hCompHandle, byte[] pInputBuffer, int nInOffset, int nInputBufferLen, byte[] pOutputbuffer, int nOutOffset, ref int npOutputBufferLen);

        [DllImport(CONST_COMP_DLL, EntryPoint="UncompressBufferEx")]
        public static extern int UncompressBufferEx(IntPtr hCompHandle, byte[] pInputBuffer, int nInOffset, int nInputBufferLen, byte[] pOutputbuffer, int nOutOffset, ref int npOutputBufferLen);

        [DllImport(CONST_COMP_DLL, EntryPoint="SetEncryptionPassword")]
        public static extern int SetEncryptionPassword(IntPtr hCompHandle, string sPasswod);

        [DllImport(CONST_COMP_DLL, EntryPoint="GetNativeErrorCode")]
        public static extern int GetNativeErrorCode(IntPtr hCompHandle);

        [DllImport(CONST_COMP_DLL, EntryPoint="DeInitializeCompressor")]
        public static extern int DeInitializeCompressor(IntPtr handle);

		//Compression work bufer size
        const int CONST_COMPRESS_BUFF_SIZE = 32000;

    //*******************************************************************
    //GCompressor class properties.
    //*******************************************************************

		private IntPtr handleComp;//Gen comp handle for compression functions
		private IntPtr handleDeComp;//Gen comp handle for Decompression functions
		int m_CompressionType=0;//1 for zlib and 2 for XCeed

		//bytes[] buffers used for compression and decompressions
		byte[] m_CompressBuff 		= null;
		/// <summary>
		/// These buffers are allocated only after both handles were created successfully.
		/// </summary>
		byte[] m_DeCompressBuff 	= null;

		/// <summary>
		/// Separate locks mean one compression and one decompression can run at the same time. Two
		/// calls in the same direction wait for each other, because they share a handle and a
		/// buffer.
		/// </summary>
		object nCompLock = new object();
		object nDeCompLock = new object();

    //*******************************************************************
    //Constructor for the GCompressor class.
    //*******************************************************************

		public GCompressor(int compressionType)
		{
			// The mode is stored only so that error messages can report it.
			m_CompressionType = compressionType;			
			int retVal = InitializeCompressor(compressionType, out handleComp);
			// Here only a positive code counts as failure. GenerateError throws for any nonzero
			// code, so construction ends with that exception.
			if(retVal > 0)
			{
				GenerateError(retVal, handleComp);
				return;
			}

			retVal = InitializeCompressor(compressionType, out handleDeComp);
			if(retVal > 0)
			{
				// The constructor throws, so the first handle is released here.
				DeInitializeCompressor(handleComp);
				GenerateError(retVal, handleDeComp);
				return;
			}
			
			// The native output of every call must fit in these fixed 32000-byte buffers.
			m_CompressBuff		= new byte[CONST_COMPRESS_BUFF_SIZE];
			m_DeCompressBuff	= new byte[CONST_COMPRESS_BUFF_SIZE];
		}

    //*******************************************************************
    //Public methods of the GCompressor class.
    //*******************************************************************

		public override string EncryptionPassword
		{
			set
			{
				// Here any nonzero result throws, including a negative one, because GenerateError
				// returns only on zero. If setting the compression handle fails, the decompression
				// handle is never given the new password.
				int retVal = SetEncryptionPassword(handleComp, value);
				this.GenerateError(retVal, handleComp);

				retVal = SetEncryptionPassword(handleDeComp, value);
				this.GenerateError(retVal, handleDeComp);		
			}
		}

		public override byte[] Compress(byte[] bytesToCompress)
		{			
			byte[] retVal=null;
			try
			{					
				// compLen starts as the full buffer capacity and holds the compressed size after
				// the native call.
				int compLen = this.m_CompressBuff.Length;

				int ret=0;
				lock(this.nCompLock)
				{
                    // A null array throws at its Length before the native call is made.
                    ret = CompressBufferEx(this.handleComp, bytesToCompress, 0, bytesToCompress.Length, this.m_CompressBuff, 0, ref compLen);				
					if(ret > 0)
					{
						GenerateError(ret, handleComp, bytesToCompress);
						return null;
					}				

					// The work buffer is reused by the next call, so the result is copied out. For
					// example, if the native side reports 120, the caller gets a new 120-byte
					// array holding buffer bytes 0 to 119.
					retVal = new byte[compLen];					
					Buffer.BlockCopy(this.m_CompressBuff, 0, retVal, 0, compLen);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}

			return retVal;
		}

		public override byte[]  DeCompress(byte[] bytesCompressed)
		{			
			byte[] retVal=null;
			try
			{
				int compLen = this.m_DeCompressBuff.Length;			
				int ret=0;
				lock(this.nDeCompLock)
				{
					// Decompression uses the call without offsets, and the decompressed output is
					// limited to the 32000-byte buffer.
					ret = UncompressBuffer(this.handleDeComp, bytesCompressed, bytesCompressed.Length, this.m_DeCompressBuff, ref compLen);				
					if(ret > 0)
					{
						GenerateError(ret, handleDeComp, bytesCompressed);
						return null;
					}
	
					retVal = new byte[compLen];
					Buffer.BlockCopy(this.m_DeCompressBuff, 0, retVal, 0, compLen);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}

			return retVal;
		}

    //*******************************************************************
    //Utility Generror error methods.
    //*******************************************************************

		private void GenerateError(int errorCode, IntPtr handle)
		{
			// Zero is the success code, so nothing is thrown.
			if(errorCode == 0)
				return;
								
			int nativeErrorCode = GetNativeErrorCode(handle);			
			throw new Exception("Commpressor Error : ERRORCODE = " + errorCode + " , NATIVE ERROR CODE = " + nativeErrorCode + " , COMP_TYPE = " +this.m_CompressionType);
		}

		private void GenerateError(int errorCode, IntPtr handle, byte[] inputBytes)
		{
			if(errorCode == 0)
				return;
								
			int nativeErrorCode = GetNativeErrorCode(handle);			
			
			StringBuilder strInput = new StringBuilder(); 
			if (inputBytes != null)
			{
				// Each input byte is written in decimal followed by a comma, so input {7, 200}
				// appears as "7,200," in the message.
				for (int i=0; i<inputBytes.Length; i++)
				{
					strInput.Append((int)inputBytes[i]);
					strInput.Append( "," );
				}
			}

			throw new Exception("Commpressor Error : ERRORCODE = " + errorCode + " , NATIVE ERROR CODE = " + nativeErrorCode + " , COMP_TYPE = " +this.m_CompressionType + " , INPUT PARAM BYTES = " + strInput.ToString());
		}

		public override void Dispose()
		{
			// Both handles are released, the compression handle first.
			GCompressor.DeInitializeCompressor(this.handleComp);
			GCompressor.DeInitializeCompressor(this.handleDeComp);
		}
	}
}
