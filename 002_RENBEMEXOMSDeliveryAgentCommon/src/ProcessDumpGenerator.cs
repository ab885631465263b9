/*
 * Writes a memory dump of the running process to a file through the Windows debug help library,
 * including full memory, handles, thread data and memory information. Success and failure are both
 * reported through Notifier, and failures are also passed to ExceptionMgr rather than thrown to
 * the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public class ProcessDumpGenerator
    {
        [DllImport("dbghelp.dll")]
        static extern bool MiniDumpWriteDump(
        IntPtr hProcess,
        int ProcessId,
        IntPtr hFile,
        MINIDUMP_TYPE DumpType,
        IntPtr ExceptionParam,
        IntPtr UserStreamParam,
        IntPtr CallbackParam
        );

        /// <summary>
        /// Bit flags that are combined with | to choose what the dump contains. MiniDumpNormal adds
        /// nothing to the others.
        /// </summary>
        [Flags]
        public enum MINIDUMP_TYPE
        {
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
          
        /// <summary>
        /// The file stream is closed whether or not the dump succeeds.
        /// </summary>
        public static unsafe void GenerateDumpFile(string fileName)
        {
            FileStream fs = null;

            try
            {
                // Create truncates an existing file, so no bytes of an older dump remain.
                fs = new FileStream(fileName, FileMode.Create,FileAccess.ReadWrite);
                // The native call reports failure only through its return value, so false is
                // turned into an exception to reach the shared error path below.
                if (!MiniDumpWriteDump(Process.GetCurrentProcess().Handle, Process.GetCurrentProcess().Id, fs.Handle,
                    MINIDUMP_TYPE.MiniDumpWithDataSegs| MINIDUMP_TYPE.MiniDumpWithFullMemory | MINIDUMP_TYPE.MiniDumpWithHandle
                    | MINIDUMP_TYPE.MiniDumpWithIndirectlyReferenced | MINIDUMP_TYPE.MiniDumpWithProcessThreadData | MINIDUMP_TYPE.MiniDumpWithPrivateReadWriteMemory
                    | MINIDUMP_TYPE.MiniDumpWithFullMemoryInfo | MINIDUMP_TYPE.MiniDumpWithThreadInfo,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                    throw new IOException("MiniDumpWriteDump failed for " + fileName);
                Notifier.NotifyError("Dump File Created successfully with the filename : " + fileName);
            }
            catch (Exception ex)
            {
                // Errors from opening the file or from the dump end here and are not rethrown.
                Notifier.NotifyError("Error in creating the Dump file");
                ExceptionMgr.Publish(ex);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
    }
}
