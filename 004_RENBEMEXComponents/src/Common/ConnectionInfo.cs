using System;
using System.Collections;

using RENBEMEX.Components.Defines;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// Settings for one driver instance. Byte and short fields take values from Constants, and the
	/// defaults below apply when the caller sets nothing.
	/// </summary>
	public class ConnectionInfo
	{
        #region Class Variables

        //Default Boolean True
        bool m_enableFragmentation = true;
        /// <summary>
        /// Only applies to the server driver.
        /// </summary>
        bool m_disconnectIdleClients = true;

        //Default byte 1
        byte protocolType = 1;

        //Default byte 1
        byte driverType = 1;

        //Default byte 2
        byte sendMethod = 2;

        //Default byte 2
        byte receiveMethod = 2;

        //Default short -1
        short throttlingType = -1;

        //Default short -1
        short throttlingTypeAfterLogin = -1;

        //Default short 25
        short maxNoOfMsgsAllowed = 25;

        //Default long 20000
        long maxNoOfBytesAllowed = 20000;

        // Time duration to send maxNoOfMsgsAllowed or maxNoOfBytesAllowed per second 
        //Unit Time is Seconds
        short timeDuration = 1;

        // Variance allowed for a user per unit time.
        long varianceAllowed = 3;

        //Variance time value
        long varianceTimeValue = 30;

		//Default long -1
		long termId = -1;

        //Default int 8765
        int port = 8765;

        // Multicast TTL
        int m_multicastTimeToLive;

        //Default short 2
        short compressionType = Constants.COMPRESSOR_XCEED;

        //Default false
        bool m_logBytes;

        //Default false
        bool m_enableBroadcasting;

        // Connection Driver IP Address
        // Default "127.0.0.1"
        string ipAddress = "127.0.0.1";

        // Incoming Queue for Connection Driver (For Server Driver only)
        // Default serverInQ
        string inQ = "serverInQ";

        // Outgoing Queue for Connection Driver(For Server Driver only)
        // Default serverOutQ
        string outQ = "serverOutQ";

        //Default true
        bool m_multiPack = true;

        //Default false
        bool throttlinglog = false;

        /// <summary>
        /// Static, so it is shared by every ConnectionInfo and every driver in the process, not
        /// held per connection.
        /// </summary>
        static Hashtable m_hTUsersWithTHLimit;

        //Default is "" and the "DriverLogs" folder is taken as Log File Path
        string m_LogFilePath = "";

        /// <summary>
        /// False by default, so defragmentation errors do not disconnect clients unless a caller
        /// turns this on.
        /// </summary>
        bool m_ToDisconnectOnDefragError;

        bool m_CompressionEnabled = true;

        bool m_TCPNoDelay = true;
        #endregion

        // Folder in which the error log is written
        public string LogFilePath
        {
            // LogManager checks Length on this, so setting null makes Initialize throw; an empty
            // string means the "DriverLogs" folder.
            get { return m_LogFilePath; }
            set { m_LogFilePath = value; }
        }

        public bool TCPNoDelay
        {
            get { return m_TCPNoDelay; }
            set { m_TCPNoDelay = value; }
        }
        
        // true - drivers handles Multi-Pack messages
        // true by default
        public bool EnableMultiPack
        {
            get { return m_multiPack; }
            set { m_multiPack = value; }
        }

        //Whether driver have to log the messages or not
        //Default false
        public bool ToLogBytes
        {
            get { return m_logBytes; }
            set { m_logBytes = value; }
        }

        // Compression Type
        public short CompressionType
        {
            get { return compressionType; }
            set { compressionType = value; }
        }

        // Whether TCP or UDP
        // TCP -> 1
        // UDP -> 2
        public byte ProtocolType
        {
            get { return protocolType; }
            set { protocolType = value; }
        }

        // Multicast TTL valid only for UDP client. For TCP Clients/servers and performs no operation
        public int MulticastTimeToLive
        {
            get { return m_multicastTimeToLive; }
            set { m_multicastTimeToLive = value; }
        }

        public bool EnableBroadcasting
        {
            get { return m_enableBroadcasting; }
            set { m_enableBroadcasting = value; }
        }

        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public byte DriverType
        {
            get { return driverType; }
            set { driverType = value; }
        }

        public short ThrottlingType
        {
            get { return throttlingType; }
            set { throttlingType = value; }
        }

        public short ThrottlingTypeAfterLogin
        {
            get { return throttlingTypeAfterLogin; }
            set { throttlingTypeAfterLogin = value; }
        }

        /// <summary>
        /// With TimeDuration = 1 the defaults allow 25 messages or 20000 bytes per second.
        /// </summary>
        public short MaxNoOfMsgsAllowed
        {
            get { return maxNoOfMsgsAllowed; }
            set { maxNoOfMsgsAllowed = value; }
        }

        public long MaxNoOfBytesAllowed
        {
            get { return maxNoOfBytesAllowed; }
            set { maxNoOfBytesAllowed = value; }
        }

        /// <summary>
        /// Unit is seconds; it is the window in which MaxNoOfMsgsAllowed and MaxNoOfBytesAllowed
        /// apply.
        /// </summary>
        public short TimeDuration
        {
            get { return timeDuration; }
            set { timeDuration = value; }
        }

        public bool Throttlinglog
        {
            get { return throttlinglog; }
            set { throttlinglog = value; }
        }

		//Term Id required for TCP connection driver for validating clients
		//not in user list and to implement per Term throttling
		public long TermId
		{
			get { return termId; }
			set { termId = value; }
		}

        public string InQ
        {
            get { return inQ; }
            set { inQ = value; }
        }

        public string OutQ
        {
            get { return outQ; }
            set { outQ = value; }
        }

        // send messages asynchronously or synchronously
        public byte SendMethod
        {
            get { return sendMethod; }
            set { sendMethod = value; }
        }

        // receive messages asynchronously or synchronously
        public byte ReceiveMethod
        {
            get { return receiveMethod; }
            set { receiveMethod = value; }
        }

        public bool EnableFragmentation
        {
            get { return m_enableFragmentation; }
            set { m_enableFragmentation = value; }
        }

        // only applicable for Server driver. Deafult(True)
        public bool DisconnectIdleClients
        {
            get { return m_disconnectIdleClients; }
            set { m_disconnectIdleClients = value; }
        }

        public static Hashtable HTUsersWithTHLimit
        {
            get { return m_hTUsersWithTHLimit; }
            set { m_hTUsersWithTHLimit = value; }
        }

        /// <summary>
        /// The default of 3 goes with VarianceTimeValue's default of 30.
        /// </summary>
        public long VarianceAllowed
        {
            get { return varianceAllowed; }
            set { varianceAllowed = value; }
        }

        public long VarianceTimeValue
        {
            get { return varianceTimeValue; }
            set { varianceTimeValue = value; }
        }
        // true for disconnecting session manager clients in case of defragmentation errors.
        public bool ToDisconnectOnDefragError
        {
            get { return this.m_ToDisconnectOnDefragError; }
            set { this.m_ToDisconnectOnDefragError = value; }
        }

        public bool CompressionEnabled
        {
            get { return this.m_CompressionEnabled; }
            set { this.m_CompressionEnabled = value; }
        }

        /// <summary>
        /// Read-only; it always returns Constants.MAX_BUFFER_SIZE (4096).
        /// </summary>
        public int MaxBufferSize
        {
            get { return Constants.MAX_BUFFER_SIZE; }
        }
	}
}
