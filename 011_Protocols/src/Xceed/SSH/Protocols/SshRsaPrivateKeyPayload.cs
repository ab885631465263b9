/*
 * Holds the private parts of an RSA key: PrivateExponent, P, Q and InverseQModP, followed by
 * whatever bytes trail them as Padding. Reading parses the four integers and then drains the
 * stream to its end into Padding, and writing emits the same fields in that order, so a payload
 * read and written back keeps its trailing bytes. Dispose, or the finalizer when Dispose is never
 * called, clears the four secret arrays.
 */
using System;
using System.IO;

using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SshRsaPrivateKeyPayload : SshPrivateKeyPayload
  {
    #region Payload data

    public Byte[] PrivateExponent;
    public Byte[] P;
    public Byte[] Q;
    public Byte[] InverseQModP;
    public Byte[] Padding;

    #endregion

    #region Constructor

    public SshRsaPrivateKeyPayload()
    {
      // Padding starts as an empty array so DoGetCurrentSize and DoWrite can use its length before
      // any read.
      this.Padding = new Byte[ 0 ];
    }

    #endregion

    /// <summary>
    /// Finalizer path; wipes the private key parts like Dispose.
    /// </summary>
    ~SshRsaPrivateKeyPayload()
    {
      Dispose( false );
    }

    public override void Dispose()
    {
      Dispose( true );
      // The finalizer is suppressed because the arrays have already been cleared.
      GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Zeroes the exponent, P, Q and InverseQModP before dropping the references, so a second
    /// call is harmless.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      // Each array is cleared in place before its reference is dropped, so any other holder of the
      // same array also sees zeros.
      foreach( Byte[] secret in new Byte[][] { this.PrivateExponent, this.P, this.Q, this.InverseQModP } )
      {
        if( secret != null )
        {
          Array.Clear( secret, 0, secret.Length );
        }
      }

      this.PrivateExponent = null;
      this.P = null;
      this.Q = null;
      this.InverseQModP = null;
    }
    #region Properties

    public override string PublicKeyAlgorithmString
    {
      get
      {
        return "ssh-rsa";
      }
    }

    #endregion

    protected override int DoGetCurrentSize()
    {
      UInt32 length = 0;

      length += (UInt32)SSHMPInt.GetSize( this.PrivateExponent );
      length += (UInt32)SSHMPInt.GetSize( this.P );
      length += (UInt32)SSHMPInt.GetSize( this.Q );
      length += (UInt32)SSHMPInt.GetSize( this.InverseQModP );
      length += (UInt32)this.Padding.Length;

      return (int)length;
    }

    protected override void DoRead( Stream stream, ref int count )
    {
      this.PopulatePrivateKeyData( stream, ref count );
    }

    protected override int DoWrite( Stream stream )
    {
      UInt32 length = 0;

      length += (UInt32)SSHMPInt.Write( this.PrivateExponent, stream );
      length += (UInt32)SSHMPInt.Write( this.P, stream );
      length += (UInt32)SSHMPInt.Write( this.Q, stream );
      length += (UInt32)SSHMPInt.Write( this.InverseQModP, stream );
      stream.Write( this.Padding, 0, this.Padding.Length );
      length += (UInt32)this.Padding.Length;

      return (int)length;
    }

    public override void PopulatePrivateKeyData( Stream stream, ref int count )
    {
      SSHMPInt.Read( stream, out this.PrivateExponent, false, ref count );
      SSHMPInt.Read( stream, out this.P, false, ref count );
      SSHMPInt.Read( stream, out this.Q, false, ref count );
      SSHMPInt.Read( stream, out this.InverseQModP, false, ref count );

      using( MemoryStream paddingStream = new MemoryStream() )
      {
        Int32 tempByte;
        // Every byte left in the stream becomes padding, so the stream must end where this payload
        // ends; ReadByte returns -1 at the end, which stops the loop.
        while( ( tempByte = stream.ReadByte() ) >= 0 )
        {
          paddingStream.WriteByte( (Byte)tempByte );
        }
        this.Padding = paddingStream.ToArray();
      }
    }
  }
}
