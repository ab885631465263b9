using System;
using System.IO;
using System.Diagnostics;

namespace RENBEMEX.OMS.Common
{
    /// <summary>
    /// This class can be used to create a memory dump of crashing process.
    /// http://msdn.microsoft.com/en-us/library/ms680519(VS.85).aspx
    /// </summary>
    public class ProcessDumpGenerator
    {
        #region Enum
        [Flags]
        public enum MINIDUMP_TYPE
        {
            /// <summary>
            /// Zero, so OR-ing it into a combination adds nothing.
            /// </summary>
            MiniDumpNormal = 0x00000000,
            MiniDumpWithDataSegs = 0x00000001,
            MiniDumpWithFullMemory = 0x00000002,
            MiniDumpWithHandle = 0x00000004,
            MiniDumpFilterMemory = 0x00000008,
            MiniDumpScanMemory = 0x00000010,
            MiniDumpWithUnloadedModules = 0x00000020,
            MiniDumpWithIndirectlyReferenced = 0x00000040,
            MiniDumpFilterModulePaths = 0x00000080,
            MiniDumpWithProcessThreadData = 0x00000100,
            MiniDumpWithPrivateReadWriteMemory = 0x00000200,
            MiniDumpWithoutOptionalData = 0x00000400,
            MiniDumpWithFullMemoryInfo = 0x00000800,
            MiniDumpWithThreadInfo = 0x00001000,
            MiniDumpWithCodeSegs = 0x00002000
        }
        #endregion

        #region DllImport
        /// <summary>
        /// dbghelp.dll exports this function as MiniDumpWriteDump.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dbghelp.dll")]
        private static extern bool MiniDumpWriteDump(
                            IntPtr hProcess,
                            Int32 ProcessId,
                            IntPtr hFile,
                            MINIDUMP_TYPE DumpType,
                            IntPtr ExceptionParam,
                            IntPtr UserStreamParam,
                            IntPtr CallbackParam);
        #endregion

        #region Public Function
        /// <summary>
        /// This method generates the memory dump of the current process.
        /// </summary>
        /// <param name="fileName"> Crash dump file complete path name</param>
        public static unsafe bool GenerateDumpFile(String fileName)
        {
            try
            {                
                // creates the crash file, replacing any older file of that name; it is closed on return.
                using (FileStream fs = new FileStream(fileName,FileMode.Create, FileAccess.ReadWrite))
                // Full memory makes the file about as large as the process memory in use. The
                // result is the native call's.
                return MiniDumpWriteDump(Process.GetCurrentProcess().Handle,
                                                        Process.GetCurrentProcess().Id,
                                                        fs.Handle,
                                                        MINIDUMP_TYPE.MiniDumpWithDataSegs |
                                                        MINIDUMP_TYPE.MiniDumpWithFullMemory |
                                                        MINIDUMP_TYPE.MiniDumpWithHandle |    //Debugger will load the handle data
                                                        MINIDUMP_TYPE.MiniDumpWithIndirectlyReferenced |
                                                        MINIDUMP_TYPE.MiniDumpWithProcessThreadData |
                                                        MINIDUMP_TYPE.MiniDumpWithPrivateReadWriteMemory |
                                                        MINIDUMP_TYPE.MiniDumpWithFullMemoryInfo |
                                                        MINIDUMP_TYPE.MiniDumpWithThreadInfo |
                                                        MINIDUMP_TYPE.MiniDumpNormal,
                                                        (IntPtr)0,
                                                        (IntPtr)0,
                                                        (IntPtr)0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
