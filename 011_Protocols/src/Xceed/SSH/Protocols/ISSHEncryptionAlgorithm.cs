/*
 * Describes a disposable symmetric cipher by its block and IV sizes and its underlying algorithm.
 */
using System;
using System.Security.Cryptography;

namespace Xceed.SSH.Protocols
{
	public interface ISSHEncryptionAlgorithm : IDisposable
	{
		int CipherBlockSize
		{
			get;
		}
		int IVSize
		{
			get;
		}

		SymmetricAlgorithm EncryptionAlgorithm
		{
			get;
		}

		/// <summary>
		/// Read-write, so callers can replace the active transform.
		/// </summary>
		ICryptoTransform CurrentTransform
		{
			get;
			set;
		}
	}
}
