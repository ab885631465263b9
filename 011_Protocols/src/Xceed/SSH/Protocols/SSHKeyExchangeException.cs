/*
 * An SSHException whose message is either given whole or built with string.Format from a format
 * and its arguments.
 */
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SSHKeyExchangeException : SSHException
  {
    public SSHKeyExchangeException( string message )
      : base( message )
    {
    }

    public SSHKeyExchangeException( string format, params object[] args )
      : base( string.Format( format, args ) )
    {
    }
  }
}
