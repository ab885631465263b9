/*
 * Writes application messages to log files in a logs folder under the current directory. Notify,
 * NotifyError and NotifyExclusiveError also raise a static Notification event with a timestamped
 * copy of the message. The static constructor creates the folder and two Logger instances:
 * Logs.txt and an error log named for the start-up date and time. Every file write is serialized
 * on one shared lock, and the event is raised after that lock is released.
 */
using System;
using System.IO;


namespace RENBEMEX.OMS.DeliveryAgent.Common
{	
	/// <summary>
	/// Carries the formatted message text to Notification subscribers.
	/// </summary>
	public class NotificationEventArgs: EventArgs
	{
		private string m_Message;

		public string Message
		{
			get
			{
				return m_Message;
			}
		}
		
		public NotificationEventArgs(string message)
		{
			m_Message = message;
		}
	}
		
	public class Notifier
	{
        public static event NotificationEventHandler Notification;
        private static Logger Logger;
        private static Logger ErrorLogger;
        private static Object obj;

        /// <summary>
        /// Runs once before first use. The error log name is Error followed by yyyyMMdd and HHmm,
        /// so each start in a different minute gets its own file.
        /// </summary>
        static Notifier()
        {
            obj = new object();
            if (!Directory.Exists(Environment.CurrentDirectory + "\\logs"))
            {
                Directory.CreateDirectory(Environment.CurrentDirectory + "\\logs");
            }
            Logger = new Logger(Environment.CurrentDirectory + "\\logs\\Logs.txt");
            ErrorLogger = new Logger(Environment.CurrentDirectory + "\\logs\\Error"+DateTime.Now.ToString("yyyyMMdd")+DateTime.Now.ToString("HHmm")+".log");
        }
		
		public Notifier()
		{
		}

        /// <summary>
        /// The handler is read once into a local, so a subscriber removed after the null check is
        /// not invoked through a null reference. Subscribers get the message prefixed with the time
        /// in Methods.DateFormat and ending in a newline.
        /// </summary>
        public static void Notify(string _message)
        {
            lock (obj)
            {
                Logger.WriteLine(_message);
            }
            NotificationEventHandler notification = Notification;
            if (notification != null)
            {
                notification(null, new NotificationEventArgs(DateTime.Now.ToString(Methods.DateFormat) + " " + _message + Environment.NewLine));
            }
        }

        public static void NotifyLogOnly(string _message)
        {
            lock (obj)
            {
                Logger.WriteLine(_message);
            }
        }

        /// <summary>
        /// Writes to both logs inside one lock, so the two files receive messages in the same
        /// order.
        /// </summary>
        public static void NotifyError(string _message)
        {
            lock (obj)
            {
                Logger.WriteLine(_message);
                ErrorLogger.WriteLine(_message);
            }
            NotificationEventHandler notification = Notification;
            if (notification != null)
            {
                notification(null, new NotificationEventArgs(DateTime.Now.ToString(Methods.DateFormat) + " " + _message + Environment.NewLine));
            }
        }

        /// <summary>
        /// Goes to the error log and the event only; nothing is written to Logs.txt.
        /// </summary>
        public static void NotifyExclusiveError(string _message)
        {
            lock (obj)
            {
                ErrorLogger.WriteLine(_message);                
            }
            NotificationEventHandler notification = Notification;
            if (notification != null)
            {
                notification(null, new NotificationEventArgs(DateTime.Now.ToString(Methods.DateFormat) + " " + _message + Environment.NewLine));
            }
        }


		/// <summary>
		/// Writes to the console and Logs.txt without a line break and raises no event; the console
		/// write happens outside the lock.
		/// </summary>
		public static void Notify_NoNewLine(string _message)
		{
            Console.Write(_message);
            lock (obj)
            {
                Logger.Write(_message);
            }
		}

        public static void BroadcastEngineStarted()
        {
        }

        public static void BroadcastEngineStopped()
        {
        }	
	}
}
