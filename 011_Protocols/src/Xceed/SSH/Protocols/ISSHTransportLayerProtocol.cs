/*
 * Describes the SSH transport layer: factories for each algorithm kind, the algorithms chosen for
 * each direction, identification strings, disconnect details, packet sequence numbers and the
 * exchange hash. KeyExchange returns the shared secret, the exchange hash and every chosen
 * algorithm through out parameters. HostKeyReceived reports on a received host key, and
 * RequestService asks for a named service.
 */
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
	public interface ISSHTransportLayerProtocol : ISSHProtocol
	{
		ISSHKeyExchangeAlgorithmFactory KeyExchangeAlgorithmFactory
		{
			get;
		}
		ISSHEncryptionAlgorithmFactory EncryptionAlgorithmFactory
		{
			get;
		}
		ISSHDataIntegrityAlgorithmFactory DataIntegrityAlgorithmFactory
		{
			get;
		}
		ISSHCompressionAlgorithmFactory CompressionAlgorithmFactory
		{
			get;
		}
		ISSHPublicKeyAlgorithmFactory PublicKeyAlgorithmFactory
		{
			get;
		}

		ISSHKeyExchangeAlgorithm KeyExchangeAlgorithm
		{
			get;
		}
		ISSHPublicKeyAlgorithm PublicKeyAlgorithm
		{
			get;
		}
		/// <summary>
		/// Encryption, integrity and compression each have separate client-to-server and
		/// server-to-client properties, so the two directions can use different algorithms.
		/// </summary>
		ISSHEncryptionAlgorithm EncryptionAlgorithmClientToServer
		{
			get;
		}
		ISSHEncryptionAlgorithm EncryptionAlgorithmServerToClient
		{
			get;
		}
		ISSHDataIntegrityAlgorithm DataIntegrityAlgorithmClientToServer
		{
			get;
		}
		ISSHDataIntegrityAlgorithm DataIntegrityAlgorithmServerToClient
		{
			get;
		}
		ISSHCompressionAlgorithm CompressionAlgorithmClientToServer
		{
			get;
		}
		ISSHCompressionAlgorithm CompressionAlgorithmServerToClient
		{
			get;
		}

		SSHIdentificationString ClientSSHIdentificationString
		{
			get;
		}
		/// <summary>
		/// The server's identification string is typed as a byte reader, unlike the client's.
		/// </summary>
		SSHIdentificationStringByteReader ServerSSHIdentificationString
		{
			get;
		}
        
		/// <summary>
		/// These three disconnect members are read-write, unlike every other member of this
		/// interface.
		/// </summary>
		int DisconnectReasonCode
		{
			get;
			set;
		}
		string DisconnectDescription
		{
			get;
			set;
		}
		string DisconnectLanguageTag
		{
			get;
			set;
		}

		/// <summary>
		/// Send and receive sequence numbers are exposed separately, one count per direction.
		/// </summary>
		int SendPacketSequenceNumber
		{
			get;
		}
		int ReceivePacketSequenceNumber
		{
			get;
		}

		bool PerformingKeyExchange
		{
			get;
		}

		byte[] ExchangeHash
		{
			get;
		}

		void KeyExchange( out byte[] sharedSecret,
								  out byte[] exchangeHash,
								  out ISSHKeyExchangeAlgorithm keyExchangeAlgorithm,
								  out ISSHPublicKeyAlgorithm publicKeyAlgorithm,
								  out ISSHEncryptionAlgorithm encryptionAlgorithmClientToServer,
								  out ISSHEncryptionAlgorithm encryptionAlgorithmServerToClient,
								  out ISSHDataIntegrityAlgorithm dataIntegrityAlgorithmClientToServer,
								  out ISSHDataIntegrityAlgorithm dataIntegrityAlgorithmServerToClient,
								  out ISSHCompressionAlgorithm compressionAlgorithmClientToServer,
								  out ISSHCompressionAlgorithm compressionAlgorithmServerToClient );

		/// <summary>
		/// Returns a nullable bool, so callers must handle null as a third outcome besides true and
		/// false.
		/// </summary>
		bool? HostKeyReceived( ISSHPublicKeyAlgorithm publicKeyAlgorithm,
							   byte[] hostKey );

		void RequestService( string serviceName );
	}
}
