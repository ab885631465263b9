/*
 * Describes key material for public key authentication, made of an algorithm name with public and
 * private payloads. It also describes a source that reads this material from a stream using a
 * passphrase.
 */
using System.IO;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
	public interface ISSHPublicKeyAuthenticationData
	{
		string PublicKeyAlgorithmString
		{
			get;
		}

		SshPublicKeyPayload PublicKeyPayload
		{
			get;
		}
		SshPrivateKeyPayload PrivateKeyPayload
		{
			get;
		}
	}

	public interface ISSHPublicKeyAuthenticationDataSource
	{
		void Read( Stream stream, byte[] passphrase );
	}
}
