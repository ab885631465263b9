/*
 * Exception types for the SSH core, all deriving from SSHException so callers can catch them
 * together; the subclasses build their messages from their arguments.
 */
using System;

namespace Xceed.SSH.Core
{
  public class SSHException : Exception
  {
    public SSHException(string message)
      : base(message)
    {
    }

    public SSHException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  public class SSHTimeoutException : SSHException
  {
    /// <summary>
    /// For example, timeout 5000 and operation Connect give a message that starts "Connect timed
    /// out after 5000 ms".
    /// </summary>
    public SSHTimeoutException(int timeout, string operation, string payloadTypes)
      : base(string.Format("{0} timed out after {1} ms waiting for {2}.", operation, timeout, payloadTypes))
    {
    }
  }

  public class SSHDisconnectedException : SSHException
  {
    /// <summary>
    /// format goes through string.Format, so literal braces in it must be doubled.
    /// </summary>
    public SSHDisconnectedException(string format, params object[] args)
      : base(string.Format(format, args))
    {
    }

    public SSHDisconnectedException(Exception innerException, string format, params object[] args)
      : base(string.Format(format, args), innerException)
    {
    }
  }

  public class InvalidPacketIDException : SSHException
  {
    public InvalidPacketIDException(byte id, byte expectedID)
      : base(string.Format("Packet ID {0} was read where ID {1} was expected.", id, expectedID))
    {
    }
  }
}
