/*
 * Exception type that carries a module name, a numeric error code and the message bytes being
 * handled when it was raised, and builds its text form from those fields.
 */
using System;

namespace RENBEMEX.Components.Common
{
	public class DriverException : Exception
	{
        int m_errorCode;
        int m_hashCode;

        string m_moduleName = "";
        byte[] m_bytes = null;

        public string ModuleName
        {
            get { return m_moduleName; }
        }

        public int HashCode
        {
            get { return m_hashCode; }
            set { m_hashCode = value; }
        }

        public int ErrorCode
        {
            get { return m_errorCode; }
        }

        public byte[] BytesMessage
        {
            get { return m_bytes; }
            set { m_bytes = value; }
        }


        /// <summary>
        /// Passes no message to the base Exception, so Message stays the framework default and
        /// ToString builds the readable text instead.
        /// </summary>
        public DriverException(byte[] bytes, string moduleName, int errorCode)
        {
            m_bytes = bytes;
            m_moduleName = moduleName;
            m_errorCode = errorCode;
        }

        public override string ToString()
        {
            return "Error in Method - " + m_moduleName + ", ErrorCode = " + this.ErrorCode + Environment.NewLine + this.StackTrace;
        }
	}
}
