/*
 * Wraps an exception for error callbacks. ErrorCode is copied only from a SocketException and
 * otherwise stays 0.
 */
using System;
using System.Net.Sockets;

namespace RENBEMEX.Components.Common
{
	public class ErrorObject
	{
        public Exception excp;
        public Int32 ErrorCode;

		public ErrorObject()
		{ }

		public ErrorObject(Exception excp)
		{
			this.excp = excp;
			if (excp is SocketException)
			{
				ErrorCode = (excp as SocketException).ErrorCode;
			}
		}
	}

}
