/*
 * Models an ssh-rsa public key as the algorithm name followed by the exponent E and the modulus N,
 * with DoGetCurrentSize and DoWrite covering the same fields in the same order so their totals
 * agree.
 */
using System;
using System.Text;
using System.IO;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SshRsaPublicKeyPayload : SshPublicKeyPayload
  {
    #region Payload data

    public Byte[] E; // Public exponent
    public Byte[] N; // Modulus

    #endregion

    #region Constructor

    public SshRsaPublicKeyPayload()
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

    #endregion

    protected override int DoGetCurrentSize()
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.GetSize( "ssh-rsa", Encoding.ASCII );
      length += (UInt32)SSHMPInt.GetSize( this.E );
      length += (UInt32)SSHMPInt.GetSize( this.N );

      return (int)length;
    }

    protected override void DoRead( Stream stream, ref int count )
    {
      //read payload type
      SSHString.Read( stream, Encoding.ASCII, ref count );

      // The name is skipped without checking it; callers that have already consumed the name call
      // PopulatePublicKeyData directly.
      this.PopulatePublicKeyData( stream, ref count );
    }

    protected override int DoWrite( Stream stream )
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.Write( "ssh-rsa", Encoding.ASCII, stream );
      length += (UInt32)SSHMPInt.Write( this.E, stream, false );
      length += (UInt32)SSHMPInt.Write( this.N, stream, false );

      return (int)length;
    }

    public override void PopulatePublicKeyData( Stream stream, ref int count )
    {
      // E is read before N, matching the order DoWrite emits them.
      SSHMPInt.Read( stream, out this.E, false, ref count );
      SSHMPInt.Read( stream, out this.N, false, ref count );
    }
  }
}
