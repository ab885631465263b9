using System;
using System.IO;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  /// <summary>
  /// A key or signature payload of one public key algorithm.
  /// </summary>
  public abstract class SshPublicKeyAlgorithmPayload : SSHPayload
  {
    public abstract string PublicKeyAlgorithmString
    {
      get;
    }
  }

  public abstract class SshPublicKeyPayload : SshPublicKeyAlgorithmPayload
  {
    /// <summary>
    /// Reads the key's numbers, which follow the algorithm name.
    /// </summary>
    public abstract void PopulatePublicKeyData( Stream stream, ref int count );
  }

  public abstract class SshPrivateKeyPayload : SshPublicKeyAlgorithmPayload, IDisposable
  {
    public abstract void Dispose();

    public abstract void PopulatePrivateKeyData( Stream stream, ref int count );
  }
}
