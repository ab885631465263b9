using System;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    /// <summary>
    /// Formatting shared by the loggers: every log line starts with the time in DateFormat.
    /// </summary>
    public class Methods
    {
        public const string DateFormat = "dd-MM-yyyy HH:mm:ss.fff";

        public static string GetFormattedStringForLogging(string message)
        {
            return GetFormattedStringForLogging(message, DateTime.Now);
        }

        public static string GetFormattedStringForLogging(string message, DateTime dt)
        {
            return dt.ToString(DateFormat) + " : " + message + Environment.NewLine;
        }
    }
}
