using System;

namespace RENBEMEX.Components.Common
{
	/// <summary>
	/// The driver's codes as enums, valued from RENBEMEX.Components.Defines.Constants where one
	/// matches; the Defines constants themselves are inherited.
	/// </summary>
	public class Constants : RENBEMEX.Components.Defines.Constants
	{
		public enum DriverType { SERVER = CONST_DRIVERTYPE_SERVER, CLIENT = CONST_DRIVERTYPE_CLIENT }

		public enum ReceiveMethods { RECEIVE_METHOD = CONST_METHOD_SYNC, BEGIN_RECEIVE_METHOD = CONST_METHOD_ASYNC }

		// messageType of a notice, never -1 (the messageType of received data).
		public enum DataType { EXCEPTION = -2, EXCEPTION_NOT_LOGGED_IN = -3 }

		public enum Notifiers { CONNECTION_TERMINATED = CONST_DISCONNECTION_NOTIFIERCODE, LOGINRESPONSE = CONST_LOGGEDIN_NOTIFIERCODE }

		public enum RequestTypes { STOP_SERVICE = CONST_STOPDRIVER_CODE }

		// ConnectionInfo.ThrottlingType; -1 means no throttling.
		public enum ThrottlingType { MAX_MESSAGES = 1 }
	}
}
