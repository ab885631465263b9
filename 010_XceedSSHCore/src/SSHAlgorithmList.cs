using System.Collections.Generic;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// Algorithm names in order of preference. Built from a default list it is a copy, so each
  /// connection can change its own.
  /// </summary>
  public class SSHAlgorithmList : List<string>
  {
    public SSHAlgorithmList()
    {
    }

    public SSHAlgorithmList(IEnumerable<string> algorithms)
      : base(algorithms)
    {
    }
  }

  // The defaults use the algorithm names of RFC 4253 section 6.

  public static class SSHKeyExchangeMethods
  {
    public static readonly string[] DefaultKeyExchangeMethods = { "diffie-hellman-group14-sha1", "diffie-hellman-group1-sha1" };
  }

  public static class SSHPublicKeyMethods
  {
    public static readonly string[] DefaultPublicKeyAlgorithms = { "ssh-rsa", "ssh-dss" };
  }

  public static class SSHEncryptionMethods
  {
    public static readonly string[] DefaultEncryptionMethodsClientToServer = { "aes128-cbc", "3des-cbc" };
    public static readonly string[] DefaultEncryptionMethodsServerToClient = { "aes128-cbc", "3des-cbc" };
  }

  public static class SSHDataIntegrityMethods
  {
    public static readonly string[] DefaultDataIntegrityMethodsClientToServer = { "hmac-sha1" };
    public static readonly string[] DefaultDataIntegrityMethodsServerToClient = { "hmac-sha1" };
  }

  public static class SSHCompressionMethods
  {
    public static readonly string[] DefaultCompressionMethodsClientToServer = { "none", "zlib" };
    public static readonly string[] DefaultCompressionMethodsServerToClient = { "none", "zlib" };
  }
}
