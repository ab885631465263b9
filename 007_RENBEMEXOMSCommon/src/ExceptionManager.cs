/*
 * Reports errors in two steps: each Publish overload first hands text to Notifier, then passes the
 * exception to the handlers joined through RegisterErrorHandler. GetExceptionMessage builds the
 * long report and names the calling class and method from the stack. PublishAndDumpError adds a
 * modal dialog and, on OK, writes a process dump through ProcessDumpGenerator on a thread-pool
 * thread. The only state is the static handler chain.
 */
using System;
using System.Threading;
using RENBEMEX.OMS.DeliveryAgent.Common;

namespace RENBEMEX.OMS.Common
{
	/// <summary>
	/// Summary description for ExceptionManager.
	/// </summary>
	public class ExceptionMgr
	{
        static ExceptionMgr()
        {
        }
		#region Expose
		/// <summary>
		/// To be called by the sinks generally.
		/// </summary>
		/// <param name="_message"></param>
		public static void Publish(string _message)
		{
            Notifier.Notify  (_message);
			// This exception is never thrown, so handlers receive it with a null StackTrace.
			Exception error=new Exception(_message);
			raiseDelegate(error);
		}

        
        public static void Publish(string source ,Exception error)
		{
            // The message is prefixed with the source text, so "Loader" and "Timeout" give
            // "Loader:Timeout".
            Notifier.Notify(source + ":" + error.Message);
            Notifier.Notify("Stack Trace : " + error.StackTrace);
			raiseDelegate(error);
		}

		/// <summary>
		/// To be called by the sinks generally.
		/// </summary>
		/// <param name="error"></param>
		public static void Publish(Exception error)
		{
            string ErrorMessage = GetExceptionMessage(error);
            Notifier.Notify(ErrorMessage);
			raiseDelegate(error);
		}

        /// <summary>
        /// StackFrame(1) is the caller of this method, or of Publish when that called it, so Class
        /// and Method name the code that built the message.
        /// </summary>
        public static string GetExceptionMessage(Exception error)
        {
            System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(1);
            if (sf.GetMethod().DeclaringType == typeof(ExceptionMgr)) sf = new System.Diagnostics.StackFrame(2);
            string ErrorMessage = "Error Occured : " + error.Message + System.Environment.NewLine + "-----------------------------------------" + System.Environment.NewLine +
                                  "Date/Time : " + System.DateTime.Now.ToString() + System.Environment.NewLine +
                                  "Class : " + sf.GetMethod().DeclaringType.Name + System.Environment.NewLine +
                                  "Method : " + sf.GetMethod().Name + System.Environment.NewLine +
                                  "Message : " + error.Message + System.Environment.NewLine +
                                  "Module : " + sf.GetFileName() + System.Environment.NewLine +
                                  "Stack Trace : " + error.StackTrace + System.Environment.NewLine +
                                  "=========================================" + System.Environment.NewLine;
            // Walks the whole inner chain, outermost first. Each level appends a header line, its
            // message and its stack trace with no separator between them, so two nested inner
            // exceptions add two blocks.
            while (error.InnerException != null)
            {
                ErrorMessage += "Inner Exception " + System.Environment.NewLine;
                ErrorMessage += error.InnerException.Message;
                ErrorMessage += error.InnerException.StackTrace;
                error = error.InnerException;
            }

            return ErrorMessage;
        }

		/// <summary>
		/// A null source throws NullReferenceException at source.Name before anything is notified.
		/// </summary>
		public static void Publish(Type source ,Exception error)
		{
            Notifier.Notify(source.Name + ":" + error.Message);
            Notifier.Notify("Stack Trace : " + error.StackTrace);
			raiseDelegate(error);
		}
		public static void Publish(System.Reflection.MemberInfo _memberinfo ,Exception error)
		{
            // Unlike GetExceptionMessage, the parts are joined with no line breaks, and the stack
            // trace is sent again in the second notification.
            string ErrorMessage = "Error Occured : " +
																	"=========================================" +
																	"Class : " + _memberinfo.DeclaringType.Name + 
																	"Method : " + _memberinfo.Name + 
																	"Message : " + error.Message + 
																	"Stack Trace : " + error.StackTrace + 
																	"=========================================";
            Notifier.Notify(ErrorMessage);
            Notifier.Notify("Stack Trace : " + error.StackTrace);
			raiseDelegate(error);
		}

		/// <summary>
		/// Fits the AppDomain.UnhandledException event. It assumes ExceptionObject is an Exception;
		/// any other object makes each cast throw InvalidCastException.
		/// </summary>
		public static void UnHandledExceptionHandler(Object obj, UnhandledExceptionEventArgs error)
		{
            Notifier.Notify(((Exception)error.ExceptionObject).Message);
            Notifier.Notify(((Exception)error.ExceptionObject).StackTrace);
			raiseDelegate(((Exception)error.ExceptionObject));
		}
		#endregion Expose
		
		#region Internal
		public delegate void ErrorOccuredHandler(Exception error);
		/// <summary>
		/// This is a multicast chain: registering the same handler twice makes it run twice, and
		/// each UnRegisterErrorHandler call removes one copy.
		/// </summary>
		private static ErrorOccuredHandler _registeredHandler;
		
		/// <summary>
		/// Raises a local copy; with no handlers registered, errors are only notified.
		/// </summary>
		private static void raiseDelegate(Exception _error)
		{
			ErrorOccuredHandler handler = _registeredHandler;
			if(handler != null)
				handler(_error);
		}
		
		public static void RegisterErrorHandler(ErrorOccuredHandler _handler)
		{
            _registeredHandler += _handler;
		}

		public static void UnRegisterErrorHandler(ErrorOccuredHandler _handler)
		{
            _registeredHandler -= _handler;
		}

        /// <summary>
        /// This method generates the memory dump of the current process.
        /// </summary>
        /// <param name="fileName"> Crash dump file complete path name</param>
        public static bool GenerateDumpFile(string fileName)
        {
            return ProcessDumpGenerator.GenerateDumpFile(fileName);
        }

        /// <summary>
        /// Notifies and raises the handlers before the dialog is shown, so they run even if the
        /// dump is declined. ShowDialog blocks the calling thread until the form closes.
        /// </summary>
        public static void PublishAndDumpError(string errormessage, Exception error)
        {
            //generate a dump file and a error message dialog
            Notifier.Notify("Error: " + errormessage);
            Notifier.Notify("Stack Trace : " + error.StackTrace);
            raiseDelegate(error);
            frmDumpError frmError = new frmDumpError();
            string castraceimp = "Error: " + errormessage + System.Environment.NewLine +
                "Stack Trace: " + error.StackTrace;
            
            if (error.InnerException != null)
                castraceimp += System.Environment.NewLine + error.InnerException.ToString();
            
            frmError.SetErrorstring(castraceimp);
            System.Windows.Forms.DialogResult result = frmError.ShowDialog();
            frmError.Dispose();
            
            // Only an OK result queues the dump, and the method returns without waiting for the
            // dump to be written.
            if (result == System.Windows.Forms.DialogResult.OK)
                ThreadPool.QueueUserWorkItem(new WaitCallback(WriteDumpThreadProc));
        }

        private static void WriteDumpThreadProc(object state)
        {
            // The name comes from local time, with hh on a 12-hour clock and sss printed as two
            // digits. For example, 2:05:09.123 PM gives Dump020509123.dmp, written in the current
            // directory.
            ProcessDumpGenerator.GenerateDumpFile("Dump" + System.DateTime.Now.ToString("hhmmsssfff") + ".dmp");            
        }
        #endregion Internal
    }

    /// <summary>
    /// The fixed text is joined with no separator, so "bad password" becomes "Logon Authentication
    /// Failure with OMS...bad password".
    /// </summary>
    public class OMSLogonExeception : Exception
    {
        public OMSLogonExeception() : base("Logon Authentication Failure with OMS...")
        {
        }
        public OMSLogonExeception(string errorstring) : base("Logon Authentication Failure with OMS..." + errorstring)
        {
        }
    }
}
