using System;
using System.IO;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// A packet as SSHPacketIOManager sends and receives it: one payload.
  /// </summary>
  public class SSHPacket
  {
    protected SSHPacket(SSHPacketPayload payload)
    {
      this.OpaquePayloadInternal = payload;
    }

    public SSHPacketPayload OpaquePayload
    {
      get { return this.OpaquePayloadInternal; }
    }

    public static SSHPacket Create(SSHPacketPayload payload)
    {
      return new SSHPacket(payload);
    }

    /// <summary>
    /// The type must be an SSHPacketPayload with a public parameterless constructor.
    /// </summary>
    public static SSHPacket Create(Type payloadType)
    {
      return new SSHPacket((SSHPacketPayload) Activator.CreateInstance(payloadType));
    }

    protected SSHPacketPayload OpaquePayloadInternal;
  }

  /// <summary>
  /// The payload of an ID that no payload type is registered for. It keeps the ID it was read
  /// with, and as body the bytes that the packet length gives beyond the ID (none when the length
  /// is not known).
  /// </summary>
  public class UnknownPayload : SSHPacketPayload
  {
    public override byte ID
    {
      get { return this.m_id; }
    }

    public byte[] Data = new byte[0];

    public override void SetID(byte id)
    {
      this.m_id = id;
    }

    public override void SetPacketLength(int length)
    {
      this.m_packetLength = length;
    }

    protected override int DoGetCurrentSize()
    {
      return this.Data.Length;
    }

    protected override void DoRead(Stream stream, ref int count)
    {
      this.Data = new byte[Math.Max(0, this.m_packetLength - SSHByte.Size)];
      SSHString.ReadFully(stream, this.Data);
      count += this.Data.Length;
    }

    protected override int DoWrite(Stream stream)
    {
      stream.Write(this.Data, 0, this.Data.Length);
      return this.Data.Length;
    }

    private byte m_id;
    private int m_packetLength;
  }
}
