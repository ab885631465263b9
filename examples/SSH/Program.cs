/*
 * Connects two SSHConnectionManager ends over a loopback TCP pair, with no protocols above the
 * packet layer. TextPayload is registered under ID 200 on each end, and one payload goes from the
 * client to the server. A second receive with a 500 timeout shows SSHTimeoutException when nothing
 * arrives, and both ends are then disconnected. Finally an RSA public key is written with
 * SshRsaPublicKeyPayload, read back and compared with the original.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xceed.SSH.Core;
using Xceed.SSH.Protocols;

namespace Examples
{
    /// <summary>
    /// The byte transport the library's caller hands in: a connected TCP socket.
    /// </summary>
    public class SocketIOProvider : ISSHIOProvider
    {
        private readonly TcpClient m_client;
        public SocketIOProvider(TcpClient client) { m_client = client; }
        public void DoConnect() { }
        public void DoDisconnect() { m_client.Close(); }
        /// <summary>
        /// Input and output are the same stream of the connected socket. DoConnect does nothing
        /// because the TcpClient is connected before the provider is made.
        /// </summary>
        public Stream InputStream { get { return m_client.GetStream(); } }
        public int InputStreamBufferSize { get { return 4096; } }
        public Stream OutputStream { get { return m_client.GetStream(); } }
    }

    public class NoProtocols : ISSHProtocolProvider
    {
        /// <summary>
        /// Both methods do nothing, so the connection manager has no protocol to start on top of
        /// the packet layer.
        /// </summary>
        public void DoConnect(SSHIOManager ioManager) { }
        public void DoDisconnect() { }
    }

    public class TextPayload : SSHPacketPayload
    {
        public string Text = "";
        public override byte ID { get { return 200; } }
        /// <summary>
        /// The body is one RFC 4251 string of UTF-8 text, so "hello" takes 4 + 5 = 9 bytes.
        /// </summary>
        protected override int DoGetCurrentSize() { return SSHString.GetSize(Text, Encoding.UTF8); }
        protected override void DoRead(Stream stream, ref int count) { Text = SSHString.Read(stream, Encoding.UTF8, ref count); }
        protected override int DoWrite(Stream stream) { return SSHString.Write(Text, Encoding.UTF8, stream); }
    }

    static class Program
    {
        static SSHConnectionManager Connect(TcpClient client)
        {
            // The calls go OnConnecting, OnConnected, then ConnectPacketIOManager. The payload
            // type is registered on the packet manager that the last call returns, under the same
            // ID 200 that TextPayload.ID reports.
            var manager = new SSHConnectionManager(new SocketIOProvider(client), new NoProtocols(), null);
            manager.OnConnecting();
            manager.OnConnected(true);
            manager.ConnectPacketIOManager().AddPacketPayloadType<TextPayload>(200);
            return manager;
        }

        static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var clientSide = new TcpClient();
            clientSide.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // The client's Connect has already completed, so AcceptTcpClient returns the server
            // side of that same connection.
            TcpClient serverSide = listener.AcceptTcpClient();
            listener.Stop();

            SSHConnectionManager client = Connect(clientSide);
            SSHConnectionManager server = Connect(serverSide);
            Console.WriteLine("Both ends: " + client.State + ", " + server.State);

            client.PacketIOManager.SendPayload(new TextPayload { Text = "hello" });
            Console.WriteLine("Server received: \"" + server.PacketIOManager.ReceivePayload<TextPayload>().Text + "\"");

            // Nothing more is sent, so with this timeout the next ReceivePayload ends in
            // SSHTimeoutException instead of waiting without end.
            server.ReceivePayloadTimeout = 500;
            try
            {
                server.PacketIOManager.ReceivePayload<TextPayload>();
            }
            catch (SSHTimeoutException e)
            {
                Console.WriteLine("Nothing more: " + e.Message);
            }

            foreach (SSHConnectionManager manager in new[] { client, server })
            {
                // Each end is taken down in the reverse order of Connect: the packet manager
                // first, then OnDisconnecting and OnDisconnected.
                manager.DisconnectPacketIOManager();
                manager.OnDisconnecting();
                manager.OnDisconnected(true);
            }
            Console.WriteLine("Both ends: " + client.State + ", " + server.State);

            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // Passing false exports only the public part of the key, the exponent and the
                // modulus.
                RSAParameters key = rsa.ExportParameters(false);
                var blob = new MemoryStream();
                new SshRsaPublicKeyPayload { E = key.Exponent, N = key.Modulus }.WriteBody(blob);
                Console.WriteLine("RSA public key blob: " + blob.Length + " bytes, starting " + BitConverter.ToString(blob.ToArray(), 0, 11));

                blob.Position = 0;
                var read = new SshRsaPublicKeyPayload();
                int count = 0;
                // ReadBody adds the bytes it consumes to count, and the printed count is compared
                // against the blob length.
                read.ReadBody(blob, ref count);
                var imported = new RSACryptoServiceProvider();
                imported.ImportParameters(new RSAParameters { Exponent = read.E, Modulus = read.N });
                // Comparing the public XML of both keys checks that the exponent and modulus
                // survived the round trip.
                Console.WriteLine("Read back " + count + " bytes; same key: " + (imported.ToXmlString(false) == rsa.ToXmlString(false)));
            }
        }
    }
}
