using System;
using System.Collections.Generic;
using System.IO;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// Returns true when the packet was handled.
  /// </summary>
  public delegate bool PacketReceivedDelegate(SSHPacket packet);

  /// <summary>
  /// Returns true when the packet was handled; handlers after it do not see it.
  /// </summary>
  public delegate bool PacketHandlerDelegate(SSHPacket packet);

  public delegate void WaitingForPacketsDelegate();

  /// <summary>
  /// The byte transport of a connection, handed in by the library's caller.
  /// </summary>
  public interface ISSHIOProvider
  {
    void DoConnect();
    void DoDisconnect();
    Stream InputStream { get; }
    int InputStreamBufferSize { get; }
    Stream OutputStream { get; }
  }

  /// <summary>
  /// Sets up the protocols of a connection, handed in by the library's caller.
  /// </summary>
  public interface ISSHProtocolProvider
  {
    void DoConnect(SSHIOManager ioManager);
    void DoDisconnect();
  }

  public interface ISSHProtocol
  {
    void Connect(SSHConnectionManager connectionManager);
    void Disconnect();
  }

  /// <summary>
  /// One link of the receive chain: reads a packet and hands on to the next receiver.
  /// </summary>
  public interface ISSHPacketReceiver
  {
    void ReadPacket(IEnumerator<ISSHPacketReceiver> enumerator, Stream stream, ref int packetLength, ref SSHPacket packet, ref int count);
  }

  /// <summary>
  /// One link of the send chain: writes a packet and hands on to the next sender.
  /// </summary>
  public interface ISSHPacketSender
  {
    void WritePacket(IEnumerator<ISSHPacketSender> enumerator, Stream stream, SSHPacket packet, ref int count);
  }

  public interface ISSHPacketPayloadFactory
  {
    SSHPacketPayload Create(byte payloadID);
    Type Map(byte payloadID);
  }

  public interface ISSHSequenceNumberGenerator
  {
  }

  public interface ISSHKeyExchangeProvider
  {
  }
}
