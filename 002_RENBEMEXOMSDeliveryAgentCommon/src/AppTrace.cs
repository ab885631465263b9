using System;
using System.Diagnostics;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    /// <summary>
    /// contains all the things which can help the application to log the activities. Can use AutoQueue.
    /// </summary>
    public class AppTrace : IDisposable
    {

        #region Fields        
        private System.Diagnostics.TraceListener traceListener;
        private object syncWrite = new object();
        AutoQueue LogQueue;
        public TraceLevel TraceLevel;
        #endregion


        #region Constructor And Destructor
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="traceLevel"></param>
        public AppTrace(string FileName, TraceLevel traceLevel)
        {
            this.TraceLevel = traceLevel;

            // With Off, no listener or queue exists. Only the WriteLine overloads, which filter by
            // level first, can be called. Write, WriteOMSBcastLine and Dispose need both objects.
            if (traceLevel == TraceLevel.Off)
                return;

            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(FileName)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FileName));

            // Appends, and shares read/write so other handles can read the file while it is open.
            System.IO.FileStream fileStream = new System.IO.FileStream(FileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);

            traceListener = new System.Diagnostics.TextWriterTraceListener(fileStream);

            // Callers only enqueue. The listener is written from the queue's Enqueued event.
            LogQueue = new AutoQueue("Log-" + FileName, true);

            LogQueue.Enqueued += new AutoQueue.AutoQueueEnqueued(LogQueue_Enqueued);
            LogQueue.Start();

        }
        #endregion

        #region Public Methods
        /// <summary>
        /// method writes on the trace Listner with the message
        /// </summary>
        /// <param name="message"></param>
        public void Write(String message)
        {
            // Write ignores TraceLevel and always queues.
            lock (syncWrite)
            {
                LogQueue.Enqueue(Methods.GetFormattedStringForLogging(message));
            }
        }

        /// <summary>
        /// trace with a message and write it to the listner and FLUSHES
        /// </summary>
        /// <param name="traceLevel"></param>
        /// <param name="message"></param>
        public void WriteLine(TraceLevel traceLevel, String message)
        {
            // A message is dropped when its level compares greater than the configured level.
            if (traceLevel > this.TraceLevel)
                return;

            lock (syncWrite)
            {
                LogQueue.Enqueue(Methods.GetFormattedStringForLogging(message));
            }
        }


        public void WriteLine(TraceLevel traceLevel, String message, DateTime dt)
        {
            if (traceLevel > this.TraceLevel)
                return;

            lock (syncWrite)
            {
                LogQueue.Enqueue(Methods.GetFormattedStringForLogging(message, dt));
            }
        }
        public void WriteOMSBcastLine(string message)
        {
            lock (syncWrite)
            {
                // Uses its own timestamp with a 12-hour clock and AM/PM plus an explicit newline,
                // instead of the shared formatter.
                LogQueue.Enqueue(DateTime.Now.ToString("MM:dd:yyyy hh:mm:ss:ffff tt") + " : ," + message + "\n");
            }
        }
        void LogQueue_Enqueued(object sender, object data)
        {
            // Dispose queues this object as a marker, so the listener is closed only after every
            // message queued before it has been written; later messages are dropped by the queue.
            if (data == this)
            {
                LogQueue.Enqueued -= new AutoQueue.AutoQueueEnqueued(LogQueue_Enqueued);
                traceListener.Dispose();
                traceListener = null;
                return;
            }
            traceListener.Write(data);
            // Flushing after every entry puts each line in the file at the cost of one flush per
            // message.
            traceListener.Flush();
        }

        public void Dispose()
        {
            // The drain thread closes the listener when it reaches this marker.
            LogQueue.Enqueue(this);
        }
        #endregion
    }
}
