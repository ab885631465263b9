using System;
using System.IO;
using System.Threading;
using RENBEMEX.ODINLite.MobileGateway.IMQueue;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Process-wide logger: producers enqueue LogFields and one background thread writes them out,
	/// keeping file I/O off the socket threads.
	/// </summary>
	public class LogManager
	{
		private static Thread m_SocDriverToLogManagerQueueDrainer;
		private static ManualResetEvent m_mreSocDriverToLogManagerQueueDrainer;

		public static FTIMQueue SocDriverToLogManagerQueue;
		public static LogManager Instance = null;

		public LogManager(ConnectionInfo cInfo)
		{
			// The error file name carries the date it was created, so a process running past
			// midnight keeps writing to the first day's file.
			string fileName = System.DateTime.Now.ToString("ddMMMyyyy") + "-DriverErrors.log";
			string fullFilePath = "";
			if (cInfo.LogFilePath.Length == 0)
			{
				DirectoryInfo di = Directory.CreateDirectory("DriverLogs");
				fullFilePath = di.FullName + @"\" + fileName;
			}
			else
			{
				if (!Directory.Exists(cInfo.LogFilePath))
				{
					DirectoryInfo di = Directory.CreateDirectory(cInfo.LogFilePath);
					fullFilePath = di.FullName + @"\" + fileName;
				}
				else
				{
					fullFilePath = cInfo.LogFilePath + @"\" + fileName;
				}
			}

			// Append with FileShare.ReadWrite lets other processes or readers open the same daily
			// file at the same time.
			FileStream fsErrors = new FileStream(fullFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			DriverMethods.SWErrors = new StreamWriter(fsErrors);

			SocDriverToLogManagerQueue = FTIMQueue.CreateQueue("SocDriverToLogManagerQueue", true);
			SocDriverToLogManagerQueue.enqueueEvent += new EnqueueEvent(OnSocDriverToLogManagerQueueEnqueue);

			m_SocDriverToLogManagerQueueDrainer = new Thread(new ThreadStart(SocDriverToLogManagerQueueThread));
			m_SocDriverToLogManagerQueueDrainer.Name = "LogManager" + m_SocDriverToLogManagerQueueDrainer.ManagedThreadId.ToString();

			m_SocDriverToLogManagerQueueDrainer.Start();
		}

		/// <summary>
		/// Only the first call builds the logger; later calls ignore their ConnectionInfo.
		/// </summary>
		public static void Initialize(ConnectionInfo cInfo)
		{
			lock (typeof(LogManager))
			{
				if (Instance == null)
				{
					// The event must exist before the constructor runs, because the constructor
					// starts the drainer thread, which waits on it.
					m_mreSocDriverToLogManagerQueueDrainer = new ManualResetEvent(false);
					Instance = new LogManager(cInfo);
				}
			}
		}

		/// <summary>
		/// Sleeps while the queue is empty and is woken by the enqueue event. All exceptions are
		/// swallowed so the loop survives any failed write. It ends once Dispose has released it.
		/// </summary>
		private static void SocDriverToLogManagerQueueThread()
		{
			LogField log = null;
			while (m_SocDriverToLogManagerQueueDrainer == Thread.CurrentThread)
			{
				try
				{
					if (SocDriverToLogManagerQueue.Count == 0)
						m_mreSocDriverToLogManagerQueueDrainer.WaitOne();

					while (SocDriverToLogManagerQueue.Count > 0)
					{
						log = (LogField)SocDriverToLogManagerQueue.Dequeue();
						if (log != null)
							DriverMethods.Write(log);
					}
					// Reset after draining; an item enqueued between the last Count check and this
					// Reset waits until the next enqueue sets the event.
					m_mreSocDriverToLogManagerQueueDrainer.Reset();
				}
				catch (System.Exception)
				{ }
			}
		}

        /// <summary>
        /// Spins until the drainer has emptied the queue, lets it finish its last write and end,
        /// then closes the error writer. It calls Initialize-created state, so it needs Initialize
        /// to have run first.
        /// </summary>
        public static void Dispose()
        {
            while (SocDriverToLogManagerQueue.Count > 0)
            {
                // Wait for all logged messages to be written to files
            }
            Thread drainer = m_SocDriverToLogManagerQueueDrainer;
            m_SocDriverToLogManagerQueueDrainer = null;
            m_mreSocDriverToLogManagerQueueDrainer?.Set();
            drainer?.Join();
            m_mreSocDriverToLogManagerQueueDrainer = null;
            Instance = null;
            if (DriverMethods.SWErrors != null)
            {
                DriverMethods.SWErrors.Close();
            }
        }

		private void OnSocDriverToLogManagerQueueEnqueue()
		{
			if (m_mreSocDriverToLogManagerQueueDrainer != null)
			{
				m_mreSocDriverToLogManagerQueueDrainer.Set();
			}
		}

		/// <summary>
		/// Before Initialize the queue is null and the record is dropped silently.
		/// </summary>
		public static void Write(LogField _logField)
		{
			if (SocDriverToLogManagerQueue != null)
			{
				SocDriverToLogManagerQueue.Enqueue(_logField);
			}
		}
	}
}
