/*
 * Describes a disposable compression algorithm with a context lifecycle and a stream wrapper.
 */
using System;
using System.IO;

namespace Xceed.SSH.Protocols
{
	public interface ISSHCompressionAlgorithm : IDisposable
	{
		void CreateCompressionContext();
		void ReleaseCompressionContext();

		Stream GetCompressionStream( Stream innerStream );
	}
}
