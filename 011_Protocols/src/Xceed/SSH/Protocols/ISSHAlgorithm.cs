namespace Xceed.SSH.Protocols
{
  // Declarations of the algorithm types that the transport layer's signatures name.

  public interface ISSHAlgorithm
  {
  }

  public interface ISSHKeyExchangeAlgorithmFactory
  {
  }

  public interface ISSHEncryptionAlgorithmFactory
  {
  }

  public interface ISSHDataIntegrityAlgorithmFactory
  {
  }

  public interface ISSHCompressionAlgorithmFactory
  {
  }

  public interface ISSHPublicKeyAlgorithmFactory
  {
  }
}
