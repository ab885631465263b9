/*
 * Shared numeric codes for driver settings and notifications. Values 1 and 2 line up with the
 * ConnectionInfo defaults: server driver, TCP, async send and receive, and compressor code 2.
 */
using System;

namespace RENBEMEX.Components.Defines
{
	public class Constants
	{
        public const byte CONST_DRIVERTYPE_SERVER = 1;
        public const byte CONST_DRIVERTYPE_CLIENT = 2;

        public const byte CONST_PROTOCOLTYPE_TCP = 1;
        public const byte CONST_PROTOCOLTYPE_UDP = 2;

        public const byte CONST_METHOD_SYNC = 1;
        public const byte CONST_METHOD_ASYNC = 2;

        public const short CONST_STOPDRIVER_CODE = 1;

        public const short CONST_LOGGEDIN_NOTIFIERCODE  = 100;
        public const short CONST_CLOSE_NOTIFIERCODE     = 101;
        public const short CONST_DISCONNECTION_NOTIFIERCODE = 102;
        
        public const short COMPRESSOR_LZO = 1;
        public const short COMPRESSOR_XCEED  = 2;

        public const short CONST_DOWNLOADSTART_CODE = 1001;
        public const short CONST_DOWNLOADING_CODE   = 1002;
        public const short CONST_DOWNLOADEND_CODE   = 1003;

        public const short CONST_BROADCASTING_HASHCODE = -100;

        public const Int32 CONST_SERVER_BACKLOG = 1000;

        public const short CONST_DISCONNECTWAIT_TIME = 100;

        /// <summary>
        /// ConnectionInfo.MaxBufferSize returns this value and has no setter, so the buffer size
        /// changes only here.
        /// </summary>
        public const Int32 MAX_BUFFER_SIZE = 4096;

        //Throttling logging
        public const short THRESHOLD_PER_SEC_DISCONNECTION = 101;
        /// <summary>
        /// These values equal CONST_CLOSE_NOTIFIERCODE and CONST_DISCONNECTION_NOTIFIERCODE, so a
        /// bare short cannot tell the two sets apart.
        /// </summary>
        public const short THRESHOLD_PER_INTERVAL_DISCONNECTION = 102;
	}
}
