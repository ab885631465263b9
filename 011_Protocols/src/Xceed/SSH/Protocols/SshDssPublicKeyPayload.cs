/*
 * Models an ssh-dss public key as the algorithm name followed by the four integers P, Q, G and Y.
 * DoGetCurrentSize and DoWrite walk the same fields in the same order, so the size reported
 * matches the bytes written. Reading starts at the name through DoRead or, when a caller has
 * already consumed the name, goes straight to PopulatePublicKeyData.
 */
using System;
using System.Text;
using System.IO;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SshDssPublicKeyPayload : SshPublicKeyPayload
  {
    #region Payload data

    public byte[] P;
    public byte[] Q;
    public byte[] G;
    public byte[] Y;

    #endregion

    #region Constructor

    public SshDssPublicKeyPayload()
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

    #endregion

    protected override int DoGetCurrentSize()
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.GetSize( "ssh-dss", Encoding.ASCII );
      length += (UInt32)SSHMPInt.GetSize( this.P );
      length += (UInt32)SSHMPInt.GetSize( this.Q );
      length += (UInt32)SSHMPInt.GetSize( this.G );
      length += (UInt32)SSHMPInt.GetSize( this.Y );

      return (int)length;
    }

    protected override void DoRead( Stream stream, ref int count )
    {
      //read payload type
      SSHString.Read( stream, Encoding.ASCII, ref count );

      // The name read just above is not compared with ssh-dss, so any algorithm name is accepted
      // before the integers are parsed.
      this.PopulatePublicKeyData( stream, ref count );
    }

    protected override int DoWrite( Stream stream )
    {
      UInt32 length = 0;

      length += (UInt32)SSHString.Write( "ssh-dss", Encoding.ASCII, stream );
      length += (UInt32)SSHMPInt.Write( this.P, stream, false );
      length += (UInt32)SSHMPInt.Write( this.Q, stream, false );
      length += (UInt32)SSHMPInt.Write( this.G, stream, false );
      length += (UInt32)SSHMPInt.Write( this.Y, stream, false );

      return (int)length;
    }

    public override void PopulatePublicKeyData( Stream stream, ref int count )
    {
      // The integers are read in the order P, Q, G, Y, the same order DoWrite emits them.
      SSHMPInt.Read( stream, out this.P, false, ref count );
      SSHMPInt.Read( stream, out this.Q, false, ref count );
      SSHMPInt.Read( stream, out this.G, false, ref count );
      SSHMPInt.Read( stream, out this.Y, false, ref count );
    }
  }
}
