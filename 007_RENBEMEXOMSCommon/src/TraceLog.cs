/*
 * Appends text lines to a file through one TextWriterTraceListener, reached through the shared
 * static Instance. Nothing is written until LogFileName is set to a path that opens. WriteLog
 * flushes each line at once, while BufferLog writes without flushing until FlushLog is called.
 * Dispose stops WriteLog and the timed writes by setting IsDisposed.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace RENBEMEX.OMS.Common
{
    /// <summary>
    /// Summary description for TraceLog.
    /// </summary>
    public class TraceLog : IDisposable
    {
        public static TraceLog Instance = new TraceLog();

        private TraceListener m_TraceListener;
        private bool m_IsDisposed;

        string m_FileName = "";

        public TraceLog()
        {
        }


        public bool IsDisposed{ get { return m_IsDisposed;}set{m_IsDisposed = value;}}
        /// <summary>
        /// The listener field is kept after it is disposed, so the IsDisposed checks are what stop
        /// writes. Setting LogFileName afterwards opens a file, but IsDisposed stays true.
        /// </summary>
        public void Dispose(){
            IsDisposed = true;
            if (m_TraceListener != null)
                m_TraceListener.Dispose();
        }

        public string LogFileName
        {
            get { return m_FileName; }
            set
            {
                // Null, empty or blank names are ignored, and the current file stays open.
                if (value != null && value.Trim().Length != 0)
                {
                    m_FileName = value;

                    // The name is stored first because InitializeComponent reads LogFileName. On
                    // failure the old listener is already gone, so the name is cleared and later
                    // writes are dropped.
                    bool retVal = InitializeComponent();
                    if (!retVal)
                        m_FileName = "";
                }
            }
        }

        /// <summary>
        /// Append mode keeps earlier content, and FileShare.Read lets other processes read the log
        /// while it is open. Any exception yields false.
        /// </summary>
        private bool InitializeComponent()
        {
            try
            {
                // The listener of a previous LogFileName is closed first.
                if (m_TraceListener != null)
                    m_TraceListener.Dispose();
                m_TraceListener = null;
                if (!Directory.Exists(Path.GetDirectoryName(LogFileName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));

                FileStream fs = new FileStream(LogFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                m_TraceListener = new System.Diagnostics.TextWriterTraceListener(fs);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #region Write a Log
        //Instance logging is used to log the logs.
        public void WriteLog(string stringlog)
        {
            if (m_TraceListener == null)
                return;
            if(IsDisposed)
                return;
            m_TraceListener.WriteLine(stringlog);
            m_TraceListener.Flush();
        }

        /// <summary>
        /// Buffered logs are written without flushing;
        /// call FlushLog to flush them.
        /// </summary>
        /// <param name="stringlog"></param>
        public void BufferLog(string stringlog)
        {
            if (m_TraceListener == null)
                return;
            // Unlike WriteLog, this does not check IsDisposed.
            m_TraceListener.WriteLine(stringlog);
        }
        public void FlushLog()
        {
            if (m_TraceListener != null)
                m_TraceListener.Flush();
        }
        
        public void WriteLog(DateTime datetime, string stringlog)
        {
            try
            {
                if (m_TraceListener == null)
                    return;
                if (LogFileName.Length == 0)
                    return;
                if (IsDisposed)
                    return;
                // HH is a 24-hour clock, so 14:05:09.123 with "ready" writes "14:05:09.123 :
                // ready".
                m_TraceListener.WriteLine(datetime.ToString("HH:mm:ss.fff") + " : " + stringlog);
                m_TraceListener.Flush();
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
        }
        
        public void WriteTimeLog(string stringlog)
        {
            try
            {
                if (m_TraceListener == null)
                    return;
                if (IsDisposed)
                    return;
                DateTime datetime = DateTime.Now;
                m_TraceListener.WriteLine(datetime.ToString("HH:mm:ss.fff") + " : " + stringlog);
                m_TraceListener.Flush();
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
        }
        #endregion Write a Log
    }

}
