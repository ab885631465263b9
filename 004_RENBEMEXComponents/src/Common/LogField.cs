/*
 * Holds one log entry for DriverMethods.Write to route: raw bytes with a hash code, direction and
 * driver type for the bytes log, or a preformatted MessageString for the text logs. Each
 * constructor fills only the fields its destination uses. The rest keep their defaults:
 * Destination BYTES, driver type 1, a single space as direction, and empty strings. The exception
 * constructors compose the full message text up front, so the writers append it unchanged.
 */
using System;

namespace RENBEMEX.Components.Common
{
    public class LogField
    {
        int m_HashCode;
        public int HashCode
        {
            get
            {
                return m_HashCode;
            }
            set
            {
                m_HashCode = value;
            }
        }

        byte[] m_Bytes;
        public byte[] Bytes
        {
            get
            {
                return m_Bytes;
            }
            set
            {
                m_Bytes = value;
            }
        }

        /// <summary>
        /// Empty rather than null, so WriteBytes can test ErrorString.Length and adds no prefix
        /// when no constructor set it.
        /// </summary>
        string m_ErrorString = "";
        string m_MessageString = "";

        public string MessageString
        {
            get
            {
                return m_MessageString;
            }
            set
            {
                m_MessageString = value;
            }
        }

        public string ErrorString
        {
            get
            {
                return m_ErrorString;
            }
            set
            {
                m_ErrorString = value;
            }
        }

        Exception m_ExceptionObj;
        public Exception ExceptionObj
        {
            get
            {
                return m_ExceptionObj;
            }
            set
            {
                m_ExceptionObj = value;
            }
        }

        private FileType m_Destination = FileType.BYTES;
        public FileType Destination
        {
            get
            {
                return m_Destination;
            }
            set
            {
                m_Destination = value;
            }
        }

        byte driverType = 1; //Driver Type might be Server(1) or Client(2)

        public string SendOrReceive
        {
            get { return sendOrReceive; }
            set { sendOrReceive = value; }
        }

        public byte DriverType
        {
            get { return driverType; }
            set { driverType = value; }
        }

        string sendOrReceive = " ";

        public LogField()
        {
        }
        /// <summary>
        /// Leaves direction and driver type at their defaults. A null errorString would make
        /// WriteBytes throw at Length; it catches that exception there, so the entry is lost.
        /// </summary>
        public LogField(byte[] bytes, int hashCode, string errorString, FileType destType)
        {
            this.Bytes = bytes;
            m_HashCode = hashCode;
            this.ErrorString = errorString;
            this.Destination = destType;
        }

        public LogField(byte[] bytes, int hashCode, FileType destType)
        {
            this.Bytes = bytes;
            this.m_HashCode = hashCode;
            this.Destination = destType;
        }

        /// <summary>
        /// This is the only constructor that sets the direction text and driver type read by the
        /// bytes-log header.
        /// </summary>
        public LogField(byte[] bytes, int hashCode, FileType destType, byte _driverType, string _sendOrReceive)
        {
            this.Bytes = bytes;
            this.m_HashCode = hashCode;
            this.Destination = destType;
            this.DriverType = _driverType;
            this.sendOrReceive = _sendOrReceive;
        }

        public LogField(string MessageString, FileType destType)
        {
            this.MessageString = MessageString;
            this.Destination = destType;
        }

        /// <summary>
        /// Builds the text inside out: first the message and stack trace, then an error-code prefix
        /// for socket or DriverException errors, then a socket-id prefix when SocketID is above
        /// zero, then a time stamp with four fractional-second digits and a closing newline. A
        /// socket error 42 on socket 3 gives "&lt;HH:mm:ss:ffff&gt; : SocketID = 3 |  Socket
        /// ErrorCode = 42 | &lt;message&gt; : &lt;stack&gt;" plus a newline.
        /// </summary>
        public LogField(System.Exception Ex, FileType destType, int SocketID)
        {
            MessageString = Ex.Message + " : " + Ex.StackTrace;
            this.Destination = destType;
            if (Ex is System.Net.Sockets.SocketException)
            {
                MessageString = " Socket ErrorCode = " + (Ex as System.Net.Sockets.SocketException).ErrorCode.ToString() + " | " + MessageString;
            }
            else if (Ex is DriverException)
            {
                MessageString = " Xceed ErrorCode = " + (Ex as DriverException).ErrorCode.ToString() + " | " + MessageString;
            }

            if (SocketID > 0)
            {
                MessageString = "SocketID = " + SocketID.ToString() + " | " + MessageString;
            }
            MessageString = System.DateTime.Now.ToString("HH:mm:ss:ffff") + " : " + MessageString + System.Environment.NewLine;
        }

        /// <summary>
        /// Stamps the given text with the same time prefix and closing newline as the exception
        /// constructors.
        /// </summary>
        public LogField(string strMessage, FileType destType, bool var)
        {
            MessageString = strMessage;
            this.Destination = destType;
            MessageString = System.DateTime.Now.ToString("HH:mm:ss:ffff") + " : " + MessageString + System.Environment.NewLine;
        }

        /// <summary>
        /// Produces the same text as the three-argument exception constructor, followed by the
        /// LogBytes output and another newline when the array is non-empty.
        /// </summary>
        public LogField(System.Exception Ex, FileType destType, int SocketID, byte[] byteMessage)
        {
            MessageString = Ex.Message + " : " + Ex.StackTrace;
            this.Destination = destType;
            if (Ex is System.Net.Sockets.SocketException)
            {
                MessageString = " Socket ErrorCode = " + (Ex as System.Net.Sockets.SocketException).ErrorCode.ToString() + " | " + MessageString;
            }
            else if (Ex is DriverException)
            {
                MessageString = " Xceed ErrorCode = " + (Ex as DriverException).ErrorCode.ToString() + " | " + MessageString;
            }

            if (SocketID > 0)
            {
                MessageString = "SocketID = " + SocketID.ToString() + " | " + MessageString;
            }
            MessageString = System.DateTime.Now.ToString("HH:mm:ss:ffff") + " : " + MessageString + System.Environment.NewLine;
            if (byteMessage != null && byteMessage.Length > 0)
            {
                MessageString = MessageString + LogBytes(byteMessage) + Environment.NewLine;
            }
        }

        /// <summary>
        /// Starts with "&gt;&gt;" and writes each byte in decimal followed by a comma: {1, 255}
        /// gives "&gt;&gt;1,255,", and an empty array gives "&gt;&gt;".
        /// </summary>
        public string LogBytes(byte[] bytes)
        {
            string strBytes = ">>";
            foreach (byte b in bytes)
            {
                strBytes += b.ToString() + ",";
            }
            return strBytes;
        }
    }
}
