using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    /// <summary>
    /// This class should be used to notify all the exceptions. ExceptionMgr .Publish can be used to Notify all message
    /// </summary>
    public class ExceptionMgr
    {
        

        public delegate void ErrorOccuredHandler(Exception error);        
        /// <summary>
        /// Registered handlers are combined into this one delegate and run in registration order.
        /// </summary>
        private static ErrorOccuredHandler _registeredHandler; //this dlelgate will simply refer to other delegates with call being make exclusively to this.



        /// <summary>
        /// Published the exception with just a message. in this method new Exception is created with only message provided and then publish.
        /// </summary>
        /// <param name="_message"></param>
        public static void Publish(String _message)
        {
            Notifier.Notify(_message);
            Exception errorException = new Exception(_message);
            raiseDelegate(errorException);
        }

        /// <summary>
        /// method writes the error in the notifier and also all the error handler which is resiging with ExceptionMgr
        /// </summary>
        /// <param name="source"></param>
        /// <param name="error"></param>
        public static void Publish(string source, Exception error)
        {
            Notifier.NotifyError(source + ":" + error.Message);
            Notifier.NotifyError("Stack Trace : " + error.StackTrace);
            raiseDelegate(error);
        }

        /// <summary>
        /// method writes the error details in the notifier
        /// </summary>
        /// <param name="error"></param>
        public static void Publish(Exception error)
        {
            // Unlike the other overloads, this one only writes to the notifier and never calls the
            // registered handlers.
            Notifier.NotifyError(GetPublishString(error));
        }

        /// <summary>
        /// gets the exception details including the inner exceptions
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string GetPublishString(Exception error)
        {
            string errStr = "";

            // A null error also ends the recursion, so the text always closes with this marker.
            if (error == null)
            {
                errStr += "No inner Exceptions";
                return errStr;
            }

            errStr += "Error Occured : " + Environment.NewLine + "-----------------------------------------" + Environment.NewLine + DateTime.Now.ToString(Methods.DateFormat) + ": " + error.ToString() + Environment.NewLine;

            // Frames are counted from this method. Entered from Publish(Exception), frames 3 and 4
            // are the two callers above Publish's caller. Each inner-exception level moves them
            // one frame closer to this method.
            StackFrame stackFrame = new StackFrame(3);
            errStr += GetStackString(stackFrame) + Environment.NewLine;

            stackFrame = new StackFrame(4);
            errStr += GetStackString(stackFrame) + Environment.NewLine;

            stackFrame = new StackFrame(5);
            // Recurses down the InnerException chain, one block per level.
            errStr += GetPublishString(error.InnerException);

            return errStr;

        }


        /// <summary>
        /// gets the stack string by passing it stack frame object. 
        /// </summary>
        /// <param name="_frame"></param>
        /// <returns></returns>
        private static string GetStackString(StackFrame _frame)
        {
            string strStack = "";

            if (_frame != null)
            {
                // Reports the operating-system thread id, not the managed thread id.
                strStack = "\t at Thread :" + AppDomain.GetCurrentThreadId() + "\t" + _frame.ToString();
            }
            else
            {
                strStack = "No Stack frame";
            }
            return strStack;
        }

        /// <summary>
        /// passing the info of a type as its source we can publish the error
        /// </summary>
        /// <param name="source"></param>
        /// <param name="error"></param>
        public static void Publish(Type source, Exception error)
        {
            Notifier.NotifyError(source.Name + ":" + error.Message);
            Notifier.NotifyError("Stack Trace : " + error.StackTrace);
            raiseDelegate(error);
        }


        /// <summary>
        /// different overloaded method to publish the error.
        /// </summary>
        /// <param name="_memberinfo"></param>
        /// <param name="error"></param>
        public static void Publish(MemberInfo _memberinfo, Exception error)
        {
            string messageStr = "Error Occured : =========================================" + "Class : " + _memberinfo.DeclaringType.Name + "Method : " + _memberinfo.Name + "Message : " + error.Message + "Stack Trace : " + error.StackTrace + "=========================================";
            Notifier.NotifyError(messageStr);
            Notifier.NotifyError("Stack Trace : " + error.StackTrace);
            raiseDelegate(error);
        }

        /// <summary>
        /// unhandled exception method
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="error"></param>
        public static void UnHandledExceptionHandler(System.Object obj, UnhandledExceptionEventArgs error)
        {

            Notifier.NotifyError(((Exception)error.ExceptionObject).Message);
            Notifier.NotifyError(((Exception)error.ExceptionObject).StackTrace);
            raiseDelegate((Exception)error.ExceptionObject);
        }


        /// <summary>
        /// this method raises the exception on the error handler
        /// </summary>
        /// <param name="_error"></param>
        private static void raiseDelegate(Exception _error)
        {
            // A handler that throws stops the ones after it, and the exception reaches the Publish
            // caller.
            if (_registeredHandler != null)
            {
                _registeredHandler(_error);
            }
        }


        public static void RegisterErrorHandler(ErrorOccuredHandler _handler)
        {
            // Adding the same handler twice makes it run twice. No member removes a handler.
            _registeredHandler += _handler;
        }
    }

    /// <summary>
    /// The message always starts with the fixed logon text. The string overload appends its
    /// argument with no separator.
    /// </summary>
    public class OMSLogonExeception : Exception
    {
        public OMSLogonExeception()
            : base("Logon Authentication Failure with OMS...")
        {

        }
        public OMSLogonExeception(string errorstring)
            : base("Logon Authentication Failure with OMS..." + errorstring)
        {

        }

    }

}
