/*
 * Tests the SSH connection layer over loopback sockets and in-memory providers. LoopbackPair
 * connects a TCP socket to itself and wraps each end in a connection manager with a socket-backed
 * IO provider and an empty protocol provider. It then connects the packet layer and registers
 * TextPayload, so ID 200 parses as that type. PacketExchangeTests send from the client manager and
 * receive or handle on the server, covering timeouts, selective receive, handler priority, masks,
 * unknown IDs, receiver chains and disconnection. StateTests drive lifecycle calls without a
 * network, and ProtocolTests the protocol registry and channel events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xceed.SSH.Core;
using Xceed.SSH.Protocols;
using Xunit;

namespace SSH.Tests
{
    /// <summary>
    /// Input and output are the same network stream; DoConnect does nothing because the socket is
    /// already open, and DoDisconnect closes it.
    /// </summary>
    public class SocketIOProvider : ISSHIOProvider
    {
        private readonly TcpClient m_client;
        public SocketIOProvider(TcpClient client) { m_client = client; }
        public void DoConnect() { }
        public void DoDisconnect() { m_client.Close(); }
        public Stream InputStream { get { return m_client.GetStream(); } }
        public int InputStreamBufferSize { get { return 4096; } }
        public Stream OutputStream { get { return m_client.GetStream(); } }
    }

    /// <summary>
    /// Layers no protocols, so only the packet layer runs above the socket.
    /// </summary>
    public class NoProtocols : ISSHProtocolProvider
    {
        public void DoConnect(SSHIOManager ioManager) { }
        public void DoDisconnect() { }
    }

    /// <summary>
    /// Two connection managers over a loopback TCP pair, packet managers connected.
    /// </summary>
    sealed class LoopbackPair : IDisposable
    {
        public readonly SSHConnectionManager Client;
        public readonly SSHConnectionManager Server;
        public readonly StringWriter ServerTrace = new StringWriter();

        public LoopbackPair()
        {
            // Port 0 lets the system pick a free port. Connect completes before AcceptTcpClient
            // because the listener queues the pending connection, so one thread sets up both ends.
            // Stopping the listener leaves the accepted connection open.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var clientSide = new TcpClient();
            clientSide.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient serverSide = listener.AcceptTcpClient();
            listener.Stop();
            Client = Connect(clientSide);
            Server = Connect(serverSide);
            // Only the server is traced and given a receive timeout; tests read the trace for
            // received packet IDs.
            Server.ExternalTraceWriter = ServerTrace;
            Server.ReceivePayloadTimeout = 5000;
        }

        static SSHConnectionManager Connect(TcpClient client)
        {
            // OnConnecting must precede OnConnected(true), as StateTests shows transitions are
            // checked. After registration, ID 200 arrives as TextPayload and unregistered IDs
            // arrive as UnknownPayload.
            var manager = new SSHConnectionManager(new SocketIOProvider(client), new NoProtocols(), null);
            manager.OnConnecting();
            manager.OnConnected(true);
            manager.ConnectPacketIOManager().AddPacketPayloadType<TextPayload>(TextPayload.PayloadID);
            return manager;
        }

        public void Dispose()
        {
            // Tears down client then server, each in reverse of setup: packet layer first, then
            // the disconnect notifications.
            foreach (SSHConnectionManager manager in new[] { Client, Server })
            {
                manager.DisconnectPacketIOManager();
                manager.OnDisconnecting();
                manager.OnDisconnected(true);
            }
        }
    }

    public class PacketExchangeTests
    {
        [Fact]
        public void PayloadSentOneWayIsReceivedOnTheOther()
        {
            using (var pair = new LoopbackPair())
            {
                pair.Client.PacketIOManager.SendPayload(new TextPayload { Text = "hello" });
                Assert.Equal("hello", pair.Server.PacketIOManager.ReceivePayload<TextPayload>().Text);
                Assert.Contains("SSH Packet Received: 200", pair.Server.ExternalTraceWriter.ToString());

                // Nothing more is sent, so the shorter wait ends in SSHTimeoutException; with
                // false the call is expected to return null instead.
                pair.Server.ReceivePayloadTimeout = 300;
                Assert.Throws<SSHTimeoutException>(() => pair.Server.PacketIOManager.ReceivePayload<TextPayload>());
                Assert.Null(pair.Server.PacketIOManager.ReceivePayload<TextPayload>(false));
            }
        }

        [Fact]
        public void ReceivePayloadTakesTheFirstMatch()
        {
            using (var pair = new LoopbackPair())
            {
                foreach (string text in new[] { "one", "two", "three" })
                    pair.Client.PacketIOManager.SendPayload(new TextPayload { Text = text });
                // The predicate skips "one" and takes "two", the first text starting with "t"; the
                // skipped payload stays queued, so the next receives give "one" then "three".
                var match = (TextPayload)pair.Server.PacketIOManager.ReceivePayload(p => ((TextPayload)p).Text.StartsWith("t"), typeof(TextPayload));
                Assert.Equal("two", match.Text);
                Assert.Equal("one", pair.Server.PacketIOManager.ReceivePayload<TextPayload>().Text);
                Assert.Equal("three", pair.Server.PacketIOManager.ReceivePayload<TextPayload>().Text);
            }
        }

        [Fact]
        public void HandlersRunByPriorityAndMask()
        {
            using (var pair = new LoopbackPair())
            {
                var calls = new List<string>();
                var done = new ManualResetEvent(false);
                SSHPacketIOManager server = pair.Server.PacketIOManager;
                // Expected order: the high-priority mask 0xC8 (200, TextPayload's ID) runs and
                // returns false, so handling continues; the 0x0F mask is not called. The normal
                // handler returns true, and the low one never runs.
                server.AddPacketHandler(TextPayload.PayloadID, p => { calls.Add("low"); return true; }, SSHPacketIOManager.PacketHandlerPriorityLow);
                server.AddPacketHandler(TextPayload.PayloadID, p => { calls.Add("normal:" + ((TextPayload)p.OpaquePayload).Text); done.Set(); return true; }, SSHPacketIOManager.PacketHandlerPriorityNormal);
                server.AddPacketHandler(new SSHPacketIOManager.PacketHandler(0xC8, SSHPacketIOManager.PacketHandlerPriorityHigh, p => { calls.Add("mask"); return false; }) { IsMask = true });
                server.AddPacketHandler(new SSHPacketIOManager.PacketHandler(0x0F, SSHPacketIOManager.PacketHandlerPriorityHigh, p => { calls.Add("other mask"); return false; }) { IsMask = true });

                pair.Client.PacketIOManager.SendPayload(new TextPayload { Text = "x" });
                // done is set inside the server's handler, so the wait bounds the test and lets
                // calls be read only after the handler has run.
                Assert.True(done.WaitOne(5000));
                Assert.Equal(new[] { "mask", "normal:x" }, calls);
            }
        }

        [Fact]
        public void UnregisteredIdReachesItsHandler()
        {
            using (var pair = new LoopbackPair())
            {
                var seen = new List<SSHPacket>();
                var done = new ManualResetEvent(false);
                // 201 is EmptyPayload's ID, registered nowhere, so the server builds an
                // UnknownPayload that still carries ID 201.
                pair.Server.PacketIOManager.AddPacketHandler(201, p => { seen.Add(p); done.Set(); return true; }, SSHPacketIOManager.PacketHandlerPriorityNormal);
                pair.Client.PacketIOManager.SendPayload(new EmptyPayload());
                Assert.True(done.WaitOne(5000));
                Assert.IsType<UnknownPayload>(seen[0].OpaquePayload);
                Assert.Equal(201, seen[0].OpaquePayload.ID);
            }
        }

        /// <summary>
        /// Forwards each read unchanged to the next receiver in the chain, so adding it should not
        /// alter what arrives.
        /// </summary>
        public class PassOn : ISSHPacketReceiver
        {
            public void ReadPacket(IEnumerator<ISSHPacketReceiver> enumerator, Stream stream, ref int packetLength, ref SSHPacket packet, ref int count)
            {
                SSHPacketIOManager.GetNextPacketReceiver(enumerator).ReadPacket(enumerator, stream, ref packetLength, ref packet, ref count);
            }
        }

        [Fact]
        public void ReceiverAddedDuringARead()
        {
            using (var pair = new LoopbackPair())
            {
                // Gives the server's reading time to start, so the receiver is added while a read
                // may be pending; both payloads must still arrive in order.
                Thread.Sleep(200);
                pair.Server.PacketIOManager.AddPacketReceiver(new PassOn());
                pair.Client.PacketIOManager.SendPayload(new TextPayload { Text = "first" });
                pair.Client.PacketIOManager.SendPayload(new TextPayload { Text = "second" });
                Assert.Equal("first", pair.Server.PacketIOManager.ReceivePayload<TextPayload>().Text);
                Assert.Equal("second", pair.Server.PacketIOManager.ReceivePayload<TextPayload>().Text);
            }
        }

        [Fact]
        public void WaitersWakeWhenTheConnectionEnds()
        {
            using (var pair = new LoopbackPair())
            {
                // Disconnects the packet layer after a pause while the main thread waits for a
                // TextPayload that never comes; that waiter must end with SSHDisconnectedException
                // rather than the timeout.
                pair.Server.PacketIOManager.AddPacketHandler(201, p => { Thread.Sleep(300); pair.Server.DisconnectPacketIOManager(); return true; }, SSHPacketIOManager.PacketHandlerPriorityNormal);
                pair.Client.PacketIOManager.SendPayload(new EmptyPayload());
                Assert.Throws<SSHDisconnectedException>(() => pair.Server.PacketIOManager.ReceivePayload<TextPayload>());
            }

            // Without sockets, the input stream fails after a pause, and a waiting receive must
            // again see SSHDisconnectedException; teardown follows LoopbackPair's order.
            var manager = new SSHConnectionManager(new FailingIOProvider(), new NoProtocols(), null) { ReceivePayloadTimeout = 5000 };
            manager.OnConnecting();
            manager.OnConnected(true);
            Assert.Throws<SSHDisconnectedException>(() => manager.ConnectPacketIOManager().ReceivePayload<TextPayload>());
            manager.DisconnectPacketIOManager();
            manager.OnDisconnecting();
            manager.OnDisconnected(true);
        }

        class FailingStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count) { Thread.Sleep(300); throw new IOException("link down"); }
        }

        /// <summary>
        /// Re-listing ISSHIOProvider lets this class's new InputStream implement the interface
        /// member; otherwise the interface would keep NullIOProvider's empty stream.
        /// </summary>
        class FailingIOProvider : StateTests.NullIOProvider, ISSHIOProvider
        {
            public new Stream InputStream { get { return new FailingStream(); } }
        }

        [Fact]
        public void DisconnectedPacketManagerRefusesToSend()
        {
            var pair = new LoopbackPair();
            pair.Dispose();
            // Once disposed, the client's packet manager is expected to refuse to send.
            Assert.Throws<SSHDisconnectedException>(() => pair.Client.PacketIOManager.SendPayload(new TextPayload()));
        }
    }

    public class StateTests
    {
        static SSHConnectionManager NewManager()
        {
            return new SSHConnectionManager(new NullIOProvider(), new NoProtocols(), null);
        }

        /// <summary>
        /// Input is an empty memory stream and output discards writes, so lifecycle calls run
        /// without a network.
        /// </summary>
        public class NullIOProvider : ISSHIOProvider
        {
            public void DoConnect() { }
            public void DoDisconnect() { }
            public Stream InputStream { get { return new MemoryStream(); } }
            public int InputStreamBufferSize { get { return 16; } }
            public Stream OutputStream { get { return Stream.Null; } }
        }

        [Fact]
        public void LifecycleAndAuthenticationRefuseWrongTransitions()
        {
            SSHConnectionManager manager = NewManager();
            Assert.Equal(SSHConnectionManager.States.NotConnected, manager.State);
            // Authentication is refused before connecting; Connected is already true after
            // OnConnecting, and a second OnConnecting is refused.
            Assert.Throws<InvalidOperationException>(() => manager.OnAuthenticateStarting());
            manager.OnConnecting();
            Assert.True(manager.Connected);
            Assert.Throws<InvalidOperationException>(() => manager.OnConnecting());
            manager.OnConnected(true);

            manager.OnAuthenticateStarting();
            Assert.Equal(SSHConnectionManager.States.Authenticating, manager.State);
            manager.OnAuthenticateEnded(true);
            Assert.True(manager.Authenticated);
            // Authentication may start only once per connection.
            Assert.Throws<InvalidOperationException>(() => manager.OnAuthenticateStarting());

            // The first OnDisconnecting returns true and clears Authenticated; a second returns
            // false.
            Assert.True(manager.OnDisconnecting());
            Assert.False(manager.Authenticated);
            Assert.False(manager.OnDisconnecting());
            manager.OnDisconnected(false);
            Assert.Equal(SSHConnectionManager.States.NotConnected, manager.State);

            // A timeout of 0 is expected to read back as -1.
            manager.ReceivePayloadTimeout = 0;
            Assert.Equal(-1, manager.ReceivePayloadTimeout);
        }

        [Fact]
        public void FailedConnectReturnsToNotConnected()
        {
            SSHConnectionManager manager = NewManager();
            manager.OnConnecting();
            // A connect reported as failed returns to NotConnected.
            manager.OnConnected(false);
            Assert.Equal(SSHConnectionManager.States.NotConnected, manager.State);
            Assert.False(manager.Connected);
        }
    }

    public class BaseProtocol : ISSHProtocol
    {
        /// <summary>
        /// Records the manager passed to Connect and whether Disconnect ran.
        /// </summary>
        public SSHConnectionManager ConnectedTo;
        public bool Disconnected;
        public void Connect(SSHConnectionManager connectionManager) { ConnectedTo = connectionManager; }
        public void Disconnect() { Disconnected = true; }
    }

    /// <summary>
    /// Subclass so lookups by base type can be tested.
    /// </summary>
    public class UpperProtocol : BaseProtocol
    {
    }

    public class ProtocolTests
    {
        [Fact]
        public void LayerProtocolAddsOnceAndGetProtocolFindsIt()
        {
            var protocols = new SSHProtocolManager(new NoProtocols());
            // A missing protocol gives null, or SSHException when true is passed.
            Assert.Null(protocols.GetProtocol<BaseProtocol>(false));
            Assert.Throws<SSHException>(() => protocols.GetProtocol<BaseProtocol>(true));

            // Layering the same type twice gives the same instance, found by base type as well.
            // ConnectedTo stays null, so layering here is not expected to call Connect.
            UpperProtocol upper = protocols.LayerProtocol<UpperProtocol>(null, false);
            Assert.Same(upper, protocols.LayerProtocol<UpperProtocol>(null, false));
            Assert.Same(upper, protocols.GetProtocol<BaseProtocol>(true));
            Assert.Null(upper.ConnectedTo);

            // DoDisconnect calls Disconnect on the layered protocol and drops it from the
            // registry.
            protocols.DoDisconnect();
            Assert.True(upper.Disconnected);
            Assert.Null(protocols.GetProtocol<UpperProtocol>(false));
        }

        [Fact]
        public void ChannelRaisesChannelClosedWithItselfAsSender()
        {
            var channel = new SSHConnectionProtocolChannel(null, 1, 2, 1000, 32768);
            object sender = null;
            channel.ChannelClosed += (s, e) => sender = s;
            channel.OnChannelClosed();
            Assert.Same(channel, sender);
        }
    }
}
