/*
 * Describes a key algorithm that acts as a factory. It builds hash algorithms, keys from SSH key
 * payloads, signature formatters and verifiers, and new payload objects.
 */
using Xceed.SSH.Core;
using System.Security.Cryptography;

namespace Xceed.SSH.Protocols
{
	public interface ISSHPublicKeyAlgorithm : ISSHAlgorithm
	{
		/// <summary>
		/// Redeclares ToString so it is part of the interface contract.
		/// </summary>
		string ToString();

		HashAlgorithm CreateHashAlgorithm();
		AsymmetricAlgorithm CreatePublicKey( SshPublicKeyPayload publicKeyPayload );
		/// <summary>
		/// Building a private key also takes the public payload.
		/// </summary>
		AsymmetricAlgorithm CreatePrivateKey( SshPublicKeyPayload publicKeyPayload, SshPrivateKeyPayload privateKeyPayload );

		AsymmetricSignatureFormatter CreateSignatureFormatter( AsymmetricAlgorithm key );
		AsymmetricSignatureDeformatter CreateSignatureVerifier( AsymmetricAlgorithm key );

		SshPublicKeyPayload CreatePublicKeyPayload();
		SshPrivateKeyPayload CreatePrivateKeyPayload();
		SshSignaturePayload CreateSignaturePayload();
	}
}
