/*
 * Describes a key exchange algorithm that runs the exchange over a transport and packet manager,
 * using the host key algorithm and both sides' initialization payloads.
 */
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
	public interface ISSHKeyExchangeAlgorithm : ISSHAlgorithm
	{
		/// <summary>
		/// Results come back through the out parameters: the shared secret, the exchange hash and
		/// its signature.
		/// </summary>
		void PerformKeyExchange( ISSHTransportLayerProtocol transportLayerProtocol,
										  SSHPacketIOManager packetIOManager,
										  KeyExchangeInitializationPayload clientKeyExchangeInitialization,
										  KeyExchangeInitializationPayload serverKeyExchangeInitialization,
										  ISSHPublicKeyAlgorithm publicKeyAlgorithm,
										  out byte[] sharedSecret,
										  out byte[] exchangeHash,
										  out byte[] exchangeHashSignature );
	}
}
