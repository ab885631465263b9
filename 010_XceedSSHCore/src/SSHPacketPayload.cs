/*
 * Base for SSH message payloads: the ID byte comes first on the wire, followed by data that a
 * subclass reads and writes through DoRead and DoWrite.
 */
using System.IO;

namespace Xceed.SSH.Core
{
  public abstract class SSHPacketPayload : SSHPayload
  {
    public abstract byte ID { get; }

    public virtual void SetID(byte id) {
      byte existingID = this.ID;
      // An existing ID of 0 accepts any incoming ID; otherwise a different ID throws
      // InvalidPacketIDException.
      if( ( existingID > 0 )
        && ( id != existingID ) )
        throw new InvalidPacketIDException( id, existingID );
    }

    public virtual void SetPacketLength(int length)
    {
      // Do nothing by default.
    }

    public override int GetCurrentSize()
    {
      uint size = SSHByte.SizeU; // ID
      size += (uint) DoGetCurrentSize();

      return (int) size;
    }

    /// <summary>
    /// Returns the bytes consumed, ID byte included.
    /// </summary>
    public int Read(Stream stream)
    {
      int count = 0;
      this.Read(stream, ref count);

      return count;
    }

    public void Read(Stream stream, byte id, ref int count)
    {
      this.SetID(id);

      // Read the packet data.
      this.DoRead(stream, ref count);
    }

    public virtual void Read(Stream stream, ref int count)
    {
      byte packetType = SSHByte.Read(stream, ref count);

      this.Read(stream, packetType, ref count);
    }

    public virtual int Write(Stream stream, ref int count)
    {
      uint size = 0;

      // Packet ID.
      size += (uint) SSHByte.Write( this.ID, stream );

      // Packet data.
      size += (uint) this.DoWrite( stream );

      // Returns the caller's running total, not this call's size: count 10 with 21 bytes written
      // returns 31.
      count += (int) size;

      return count;
    }
  }
}
