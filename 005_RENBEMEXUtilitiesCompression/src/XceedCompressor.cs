/*
 * Wraps the native XceedZip library behind AbstractCompressor. Construction initialises the DLL
 * and creates a compression handle from a key string, and Compress, DeCompress and the
 * EncryptionPassword setter all pass that handle to the native calls. Each conversion sends the
 * whole input in one call, copies the native output buffer into a new managed array, and frees the
 * native buffers with XzFree. The compress and uncompress calls run under a static lock, so they
 * are serialised across every instance. Native failures surface as a DriverException that carries
 * the input and the error code. Dispose, or the finalizer, destroys the handle and shuts the DLL
 * down.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using RENBEMEX.Components.Common;

namespace RENBEMEX.Utilities.Compression
{ 
	public class XCeedCompressor: AbstractCompressor,IDisposable 
	{
		#region ExternDeclarations
		
		public const string STR_DLL_NAME = "XceedZip.dll";

		//Extern Function declarations - Represent unmanaged code.

		[DllImport("XceedZip.dll",EntryPoint="XceedZipInitDLL")]
		public static extern bool XceedZipInitDLL();
    
		[DllImport("XceedZip.dll",EntryPoint="XceedZipShutdownDLL")]
		public static extern bool XceedZipShutdownDLL();
		
		[DllImport("XceedZip.dll",EntryPoint="XcCreateXceedCompressionA")]
		protected static extern IntPtr XcCreateXceedCompressionA(string key);

		[DllImport("XceedZip.dll",EntryPoint="XcDestroyXceedCompression")]
		public static extern void XcDestroyXceedCompression(IntPtr handle);
    
		[DllImport("XceedZip.dll",EntryPoint="XzAlloc")]
		public static extern IntPtr XzAlloc(int dataSize);

		[DllImport("XceedZip.dll",EntryPoint="XzFree")]
		public static extern void XzFree(System.IntPtr ptr);

		
		[DllImport("XceedZip.dll",EntryPoint="XcCompress")]
		public static extern int XcCompress(IntPtr handle,byte[] bytesTocompress, int bytesToCompressLength ,ref IntPtr bytesCompressed, out int bytesCompressedLength, bool isEndOfData);
	    
		[DllImport("XceedZip.dll",EntryPoint="XcUncompress")]
		public static extern int XcUncompress(IntPtr handle,byte[] bytesCompress, int bytesCompressLength , out IntPtr bytesUnCompress, out int bytesUnCompressLength, bool isEndOfData);

		[DllImport("XceedZip.dll",EntryPoint="XcSetEncryptionPassword")]
		public static extern void XcSetEncryptionPassword(IntPtr handle,string stringPassWordKey);


		//The key for Xceed Compression
		protected readonly string XCEEDZIP_Compress = "YOUR_XCEED_LICENSE_KEY";
        
		/// <summary>
		/// Uses the default key held in XCEEDZIP_Compress and ignores the result of
		/// XceedZipInitDLL.
		/// </summary>
		public XCeedCompressor()
		{
			XceedZipInitDLL();
			handle = XcCreateXceedCompressionA(XCEEDZIP_Compress);
		}

		#endregion ExternDeclarations

		/// <summary>
		/// This handle is created in the constructor and used by every native call until Dispose
		/// destroys it.
		/// </summary>
		protected IntPtr handle;
		protected IntPtr CompAlloc;
		protected IntPtr DeCompAlloc;
    
		#region Constructor
		public XCeedCompressor(string XCEEDZIP_KEY)
		{

			// If initialisation fails, the constructor returns early, which leaves handle as
			// IntPtr.Zero and keeps the default key.
			if( !XceedZipInitDLL() )
			{
				Console.WriteLine("Cannot initialize XceedZip");
				return;
			}

			// A readonly field may still be assigned in a constructor, so the key passed in
			// replaces the default before the handle is created.
			XCEEDZIP_Compress = XCEEDZIP_KEY;

			handle = XcCreateXceedCompressionA(XCEEDZIP_Compress);
		}
		#endregion Constructor

		#region Overriden Properties

		public override string EncryptionPassword
		{
			set
			{
				// The password is applied to the shared handle, so it affects later Compress and
				// DeCompress calls on this instance.
				XcSetEncryptionPassword(handle,value);
			}
		}
		#endregion Overriden Properties


		#region OverRidden Methods

		/// <summary>
		/// calls XceedZIP dll functions to compress the data.
		/// </summary>
		/// <param name="bytesToCompress"></param>
		/// <returns></returns>
		public override byte[] Compress(byte[] bytesToCompress)
		{
			//check if data is not null   
			if( bytesToCompress == null || bytesToCompress.Length == 0)
			{
				// This check sits outside the try, so null or empty input escapes as a plain
				// Exception and is not wrapped in a DriverException.
				throw new Exception("Compress() : Length of data received is 0");
			}

			IntPtr iBufCompress = CompAlloc;
			int CompressLength = 0;
			byte[] bytesCompressed = null ;
			IntPtr ptrData = IntPtr.Zero;
			int errno=0;

			try
			{
				//set aside the memory for the byte to be compressed.
				iBufCompress = XzAlloc(bytesToCompress.Length);
                                              
				//check if memory has been exhausted.
				if( iBufCompress.Equals(null) )
				{
                                                  

					throw new OutOfMemoryException();
                                            
				}
                                          
				// Comp_Lock is static, so compression calls on different instances also wait for
				// each other, even though each instance has its own handle.
				lock(Comp_Lock)
				{
					//do the compression
					errno = XcCompress(handle,bytesToCompress,bytesToCompress.Length,ref ptrData,out CompressLength,true);                                                              
				}
				//Check if the Compression is success
				if( errno != 0)
				{
					XzFree(iBufCompress);
					throw new DriverException(bytesToCompress,"XCeedCompressor:Compress()",errno);
				}
				//set aside memory for the compressed data
				bytesCompressed = new byte[CompressLength];
				//copy the compressed data
				Marshal.Copy(ptrData,bytesCompressed,0,CompressLength);

				//free the memory
				XzFree(iBufCompress);
				//free the memory
				XzFree(ptrData);
			}
			catch(Exception ex)
			{
				// The catch also catches the DriverException thrown above, so a native error is
				// wrapped a second time with the message and stack trace appended, while errno
				// keeps the native code.
				throw new DriverException(bytesToCompress,"XCeedCompressor:Compress() "+ex.Message+ex.StackTrace,errno);
			}

			// The result is a managed copy, so the caller owns it and it is independent of the
			// native buffers freed above.
			return bytesCompressed;
        
		}
		
		/// <summary>
		/// calls XceedZIP dll functions to decompress the compressed data.
		/// </summary>
		/// <param name="bytesCompressed"></param>
		/// <returns></returns>
		public override byte[] DeCompress(byte[] bytesCompressed)
		{
			//Check if it is null.

			if( bytesCompressed == null || bytesCompressed.Length == 0)
			{
				// Null and empty input are rejected before any native call or allocation happens.
				throw new Exception("DeCompress() : Length of the data received is 0");
			}

			IntPtr iBuf_DeCompress = this.DeCompAlloc;
			int iBufSize=0;
			int nError = 0;
			byte[] bufRet = null;

			try
			{
				//get memory
				iBuf_DeCompress = XzAlloc(bytesCompressed.Length);
				//check exhausted
				if( iBuf_DeCompress.Equals(null) )
				{
					throw new OutOfMemoryException();
				
				}
				//Lock the resource
                                          
				IntPtr ptrData;
				// This is the same static lock as Compress, so compression and decompression never
				// run at the same time in any instance.
				lock (Comp_Lock)
				{
					// The native call returns its own output pointer and length, and iBufSize
					// sizes the managed copy.
					nError = XcUncompress(handle, bytesCompressed,bytesCompressed.Length,out ptrData, out iBufSize, true);
				}
                                        
				if(nError != 0)
				{
					XzFree(iBuf_DeCompress);
					throw new DriverException(bytesCompressed,"XCeedCompressor:DeCompress",nError);
				}
				//set memory for uncompressed data
                                                                    
				bufRet = new byte[iBufSize];
				//copy the uncompressed data
				Marshal.Copy(ptrData,bufRet,0,iBufSize);

				//free memory
				XzFree(iBuf_DeCompress);
				//free memory
				XzFree(ptrData);

			}
			catch (Exception ex)
			{
				// Every failure inside the try, including the DriverException thrown above, is
				// rethrown as a new DriverException with the stack trace appended.
				throw new DriverException(bytesCompressed,"XCeedCompressor:DeCompress "+ex.StackTrace,nError);
			}

			return bufRet;
            
		}
		~XCeedCompressor()
		{
			// The finalizer runs the same cleanup as Dispose when the object was never disposed.
			Dispose();
		}
		public void Dispose()
		{
			// Suppressing finalization here keeps the finalizer from running the cleanup a second
			// time after an explicit Dispose.
			GC.SuppressFinalize(this);
			// The handle is destroyed while the DLL is still initialised, before the shutdown
			// call.
			XcDestroyXceedCompression(handle);
			XceedZipShutdownDLL();        
		}
		#endregion OverRidden Methods


		/// <summary>
		/// A single lock shared by all instances serialises every XcCompress and XcUncompress call.
		/// </summary>
		private static object Comp_Lock = new object();

	}

}
