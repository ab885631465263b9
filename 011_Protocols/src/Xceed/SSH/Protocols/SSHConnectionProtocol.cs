using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  // Declarations of the protocol types that the transport layer's and channels' signatures name.

  public abstract class KeyExchangeInitializationPayload : SSHPacketPayload
  {
  }

  public class SSHIdentificationString
  {
  }

  public class SSHIdentificationStringByteReader
  {
  }

  public abstract class SSHConnectionProtocol
  {
  }
}
