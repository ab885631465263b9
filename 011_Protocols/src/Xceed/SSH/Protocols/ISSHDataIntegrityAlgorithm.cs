/*
 * Describes a disposable message authentication algorithm by its key length, its digest length and
 * the keyed hash that computes it.
 */
using System.Security.Cryptography;
using System;

namespace Xceed.SSH.Protocols
{
	public interface ISSHDataIntegrityAlgorithm : IDisposable
	{
		int KeyLength
		{
			get;
		}
		int DigestLength
		{
			get;
		}

		KeyedHashAlgorithm DataIntegrityAlgorithm
		{
			get;
		}
	}
}
