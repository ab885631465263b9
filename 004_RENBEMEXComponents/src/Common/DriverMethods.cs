/*
 * Writes driver log entries through static append-mode writers shared across the process. Write
 * routes a LogField by its Destination to the bytes log, the message-count file, the variance file
 * or the error log, and swallows any exception. Initialize opens three of the writers; the error
 * writer is assigned from outside, and the bytes writer is reopened on demand when null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;

using RENBEMEX.Components.Defines;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Aliases share values: EXCEPTION is ERRORS (5), THROTTLING is TH_MSGS (3) and VULRESULT is
	/// TH_VARIANCE (4), so Write treats them alike. TH_BYTES (2) has no case there and is dropped.
	/// </summary>
	public enum FileType : short { BYTES = 1, TH_BYTES, TH_MSGS, TH_VARIANCE, ERRORS, EXCEPTION = ERRORS, THROTTLING = TH_MSGS, VULRESULT = TH_VARIANCE };

	public delegate void Connect(object handle);
	public delegate void Disconnect(object handle);
	public delegate void Receive(Object message);
	public delegate void Error(ErrorObject error);

	public class DriverMethods
	{
        /// <summary>
        /// Evaluated once, when the type is first used, so each name holds the day, month and year
        /// of that moment and keeps it for as long as the process runs.
        /// </summary>
        public static string LOG_MSGNO_FILENAME = "MessageNo_" + System.DateTime.Now.ToString("ddMMyyyy") + ".txt";
        public static string LOG_MSGBYTE_FILENAME = "MessageBytes_" + System.DateTime.Now.ToString("ddMMyyyy") + ".txt";
        public static string LOG_VARIANCE_FILENAME = "VarianceInfo_" + System.DateTime.Now.ToString("ddMMyyyy") + ".txt";
		
		public static TextWriter tw = null;
		public static TextWriter twMessageNo = null;
		public static TextWriter twVariance = null;
        public static StreamWriter SWErrors;

		public static void Initialize()
		{
			// Append mode keeps earlier content, and ReadWrite sharing lets other handles open the
			// file meanwhile.
			FileStream fsBytes = new FileStream("BYTES.Log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			tw = new StreamWriter(fsBytes);

			FileStream fs1 = new FileStream(LOG_MSGNO_FILENAME, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			twMessageNo = new StreamWriter(fs1);

			FileStream fs3 = new FileStream(LOG_VARIANCE_FILENAME, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			twVariance = new StreamWriter(fs3);
		}

		public static void WriteBytes(byte[] bytes, int hashCode, string errorString)
		{
			try
			{
                if (bytes == null || bytes.Length == 0)
				{
					return;
				}

				// The entry is the hash code, a line break, then each byte in decimal followed by
				// a comma. Bytes {1, 2} with hash 7 and error "bad" give "<time>:::bad:7", a
				// newline, then "1,2,".
				string strBytes = hashCode.ToString() + Environment.NewLine;
				foreach (byte b in bytes)
				{
					strBytes += b.ToString();
					strBytes += ",";
				}

				if (errorString.Length > 0)
				{
					errorString += ":";
				}

				if (tw == null)
				{
					FileStream fsBytes = new FileStream("BYTES.Log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					tw = new StreamWriter(fsBytes);
				}
				tw.WriteLine(System.DateTime.Now.ToString() + ":::" + errorString + strBytes);
				tw.Flush();
			}
			catch (Exception)
			{}
		}

		public static void WriteBytes(LogField logObject, int hashCode)
		{
			try
			{
                if (logObject.Bytes == null || logObject.Bytes.Length == 0)
				{
					return;
				}

                // The header adds the direction text and the driver type. Hash 7, direction "S",
                // type 1 and bytes {10} give "7,[S],DriverType: 1", a newline, then "10,".
                string strBytes = hashCode.ToString() + ",[" + logObject.SendOrReceive + "],DriverType: " + logObject.DriverType.ToString() + Environment.NewLine;
				foreach (byte b in logObject.Bytes)
				{
					strBytes += b.ToString();
					strBytes += ",";
				}

				if (tw == null)
				{
					FileStream fsBytes = new FileStream("BYTES.Log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					tw = new StreamWriter(fsBytes);
				}
				tw.WriteLine(System.DateTime.Now.ToString() + ":::" + (logObject.ErrorString.Length > 0 ? logObject.ErrorString + ":" : "") + strBytes);
				tw.Flush();
			}
			catch (Exception)
			{}
		}

		public static void WriteBytes(byte[] bytes, int hashCode)
		{
            WriteBytes(bytes, hashCode, "");
		}

		public static void WriteNoMessagesFile(string MessageString)
		{
            // Neither this method nor the two writers below has a try block, so a null writer
            // (before Initialize, or before the error writer is assigned) throws to the caller;
            // Write swallows that exception.
            twMessageNo.WriteLine(System.DateTime.Now.ToString() + ":" + System.DateTime.Now.Millisecond.ToString() + ":::" + MessageString);
			twMessageNo.Flush();
		}

        public static void WriteErrors(string MessageString)
        {
            SWErrors.WriteLine(MessageString);
            SWErrors.Flush();
        }

		public static void WriteVarianceFile(string MessageString)
		{
			twVariance.WriteLine(System.DateTime.Now.ToString() + "," + MessageString);
			twVariance.Flush();
		}

		public static void Write(LogField logObject)
		{
			try
			{
				switch (logObject.Destination)
				{
					case FileType.BYTES:
						DriverMethods.WriteBytes(logObject, logObject.HashCode);
						break;
					case FileType.TH_MSGS:
						DriverMethods.WriteNoMessagesFile(logObject.MessageString);
						break;
					case FileType.TH_VARIANCE:
						DriverMethods.WriteVarianceFile(logObject.MessageString);
						break;
					case FileType.ERRORS:
						DriverMethods.WriteErrors(logObject.MessageString);
						break;

					default:
						break;
				}
			}
			catch (IndexOutOfRangeException)
			{ }
			catch (Exception)
			{ }
		}
	}
}
