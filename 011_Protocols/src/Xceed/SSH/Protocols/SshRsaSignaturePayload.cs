/*
 * Models an ssh-rsa signature as the algorithm name followed by the signature bytes as a
 * length-prefixed string. Unlike the DSS form, reading always expects the name first and rejects
 * any other name, with no length check.
 */
using System;
using System.Text;
using System.IO;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SshRsaSignaturePayload : SshSignaturePayload
  {
    #region public Constants

    public const int ExpectedSignatureBlobSize = 40;

    #endregion

    #region Fields

    public Byte[] SignatureInternal;

    #endregion

    #region Constructor

    public SshRsaSignaturePayload()
    {
    }

    #endregion

    #region Properties

    public override string PublicKeyAlgorithmString
    {
      get
      {
        return "ssh-rsa";
      }
    }


    public override byte[] Signature
    {
      get
      {
        return this.SignatureInternal;
      }
    }

    #endregion

    protected override int DoGetCurrentSize()
    {
      UInt32 length = 0;

      // The size counts the name and the signature string the same way DoWrite writes them.
      length += (UInt32)SSHString.GetSize( "ssh-rsa", Encoding.ASCII );
      length += (UInt32)SSHString.GetSize( this.SignatureInternal );

      return (int)length;
    }

    protected override void DoRead( Stream stream, ref int count )
    {
      // A name other than ssh-rsa, compared ordinally and so case-sensitively, aborts the read
      // with SSHKeyExchangeException before any signature bytes are consumed.
      string payloadType = SSHString.Read( stream, Encoding.ASCII, ref count );

      if( String.Compare( payloadType, "ssh-rsa", StringComparison.Ordinal ) != 0 )
      {
        throw new SSHKeyExchangeException( "SshRsaSignaturePayload extected to find the string {0} but {1} was read.",
          "ssh-rsa", payloadType );
      }

      this.PopulateSignature( stream, ref count );
    }

    protected override int DoWrite( Stream stream )
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.Write( "ssh-rsa", Encoding.ASCII, stream );
      length += (UInt32)SSHString.Write( this.SignatureInternal, stream );

      return (int)length;
    }

    /// <summary>
    /// Stores the caller's array itself without copying or parsing, so later changes to that array
    /// show through Signature.
    /// </summary>
    public override void PopulateSignature( Byte[] signature )
    {
      this.SignatureInternal = signature;
    }

    public override void PopulateSignature( Stream stream, ref int count )
    {
      SSHString.Read( stream, out this.SignatureInternal, ref count );
    }
  }
}
