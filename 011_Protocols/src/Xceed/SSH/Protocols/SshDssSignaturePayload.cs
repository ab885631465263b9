/*
 * Defines the common signature payload base and its ssh-dss form. The base turns a byte slice into
 * a read-only stream and hands it to the stream overload of PopulateSignature, which each subclass
 * implements to fill its signature bytes. The DSS payload writes the name ssh-dss and then the
 * signature as a length-prefixed string; on reading it uses Length, or the stream length, to
 * decide whether the name is present before the signature.
 */
using System;
using System.Text;
using System.IO;

using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public abstract class SshSignaturePayload : SshPublicKeyAlgorithmPayload
  {
    #region Inteface Specifications

    public abstract void PopulateSignature( Stream stream, ref int count );
    public abstract Byte[] Signature
    {
      get;
    }

    #endregion

    public virtual void PopulateSignature( Byte[] signature )
    {
      this.PopulateSignature( signature, 0, signature.Length );
    }

    /// <summary>
    /// The count parameter is reused as the running byte counter for the stream read, so the number
    /// of bytes consumed is not passed back to the caller.
    /// </summary>
    public virtual void PopulateSignature( Byte[] signature, Int32 offset, Int32 count )
    {
      using( var stream = new MemoryStream( signature, offset, count, false ) )
      {
        count = 0;
        this.PopulateSignature( stream, ref count );
      }
    }
  }

  public class SshDssSignaturePayload : SshSignaturePayload
  {
    #region public Constants

    public const int ExpectedSignatureBlobSize = 40;

    #endregion

    #region Fields

    public Byte[] SignatureInternal;
    protected int PayloadLengthInternal;

    #endregion


    #region Constructor

    public SshDssSignaturePayload()
    {
    }

    #endregion

    #region Properties

    public override string PublicKeyAlgorithmString
    {
      get
      {
        return "ssh-dss";
      }
    }


    public override byte[] Signature
    {
      get
      {
        return this.SignatureInternal;
      }
    }

    public int Length
    {
      get
      {
        return this.PayloadLengthInternal;
      }

      set
      {
        this.PayloadLengthInternal = value;
      }
    }
    #endregion

    protected override int DoGetCurrentSize()
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.GetSize( "ssh-dss", Encoding.ASCII );
      length += (UInt32)SSHString.GetSize( this.SignatureInternal );

      return (int)length;
    }

    protected override void DoRead( Stream stream, ref int count )
    {
      if( this.PayloadLengthInternal == 0 )
      {
        // With no length set, a seekable stream's full length stands in for the payload length; a
        // non-seekable stream cannot be measured, so the read is refused.
        if( stream.CanSeek )
        {
          this.PayloadLengthInternal = (int)stream.Length;
        }
        else
        {
          throw new SSHKeyExchangeException( "SshDssSignaturePayload.Length has to be set in order to check for the Commercial SSH (2.0.13) bug." );
        }
      }

      // This if{} is here to handle a bug found in the Commercial SSH 2.0.13
      // that sends the signature in an incorrect way(the length of the signature string
      // is not correct and there is no string length field).
      if( this.PayloadLengthInternal > SshDssSignaturePayload.ExpectedSignatureBlobSize )
      {
        // A payload holding the name (4 + 7 = 11 bytes) and a 40-byte signature string (4 + 40 =
        // 44 bytes) is 55 bytes, above 40, so the name is read and checked; at 40 or fewer the
        // stream goes straight to PopulateSignature without reading a name.
        string payloadType = SSHString.Read( stream, Encoding.ASCII, ref count );

        if( String.Compare( payloadType, "ssh-dss", StringComparison.Ordinal ) != 0 )
        {
          throw new SSHKeyExchangeException(
            "SshDssSignaturePayload extected to find the string {0} but {1} was read.",
            "ssh-dss",
            payloadType );
        }
      }

      this.PopulateSignature( stream, ref count );

      // Length is reset to zero so the next read recomputes it instead of reusing this payload's
      // value.
      this.PayloadLengthInternal = 0;
    }

    protected override int DoWrite( Stream stream )
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.Write( "ssh-dss", Encoding.ASCII, stream );
      length += (UInt32)SSHString.Write( this.SignatureInternal, stream );

      return (int)length;
    }

    /// <summary>
    /// This override stores the given array as is, so the whole-array call no longer parses a
    /// length-prefixed string as the base version does.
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
