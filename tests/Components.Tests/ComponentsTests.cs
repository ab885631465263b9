/*
 * xUnit tests for SocketDriver and for the driver logging. Pair starts a server driver, and
 * optionally a client driver, on a free loopback port, and turns their receive, disconnect and
 * error events into blocking collections. Each test can then wait up to ten seconds for the next
 * event with Take. DriverTests cover message exchange in each mode, synchronous send, broadcast,
 * STOP_SERVICE, the login timeout, throttling before and after login, bad frames and multicast
 * UDP. LoggingTests check the lines that LogManager and LogField write. Parallel runs are off
 * because the tests share static settings and log files.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Drivers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Components.Tests
{
    /// <summary>
    /// A server driver and, optionally, a client driver on 127.0.0.1 and a free port.
    /// </summary>
    sealed class Pair : IDisposable
    {
        public readonly SocketDriver Server;
        public readonly SocketDriver Client;
        /// <summary>
        /// Each driver event adds to one of these collections, so a test receives events in the
        /// order they arrived.
        /// </summary>
        public readonly BlockingCollection<MessageWrapper> ServerReceived = new BlockingCollection<MessageWrapper>();
        public readonly BlockingCollection<MessageWrapper> ClientReceived = new BlockingCollection<MessageWrapper>();
        public readonly BlockingCollection<object> ServerDisconnects = new BlockingCollection<object>();
        public readonly BlockingCollection<object> ClientDisconnects = new BlockingCollection<object>();
        public readonly BlockingCollection<ErrorObject> ServerErrors = new BlockingCollection<ErrorObject>();
        /// <summary>
        /// The port is chosen before either driver starts, and both drivers use it.
        /// </summary>
        public readonly int Port = FreePort();

        /// <summary>
        /// The configure action runs on each ConnectionInfo before its driver is built, so one
        /// action sets up server and client alike. It can tell them apart by DriverType, which is 1
        /// for the server and 2 for the client.
        /// </summary>
        public Pair(Action<ConnectionInfo> configure, bool withClient = true)
        {
            Server = Start(1, configure, ServerReceived, ServerDisconnects);
            Server.onError += e => ServerErrors.Add(e);
            if (withClient)
                Client = Start(2, configure, ClientReceived, ClientDisconnects);
        }

        SocketDriver Start(byte driverType, Action<ConnectionInfo> configure, BlockingCollection<MessageWrapper> received, BlockingCollection<object> disconnects)
        {
            var info = new ConnectionInfo { DriverType = driverType, Port = Port, CompressionType = 1 };
            if (configure != null) configure(info);
            var driver = new SocketDriver(info);
            driver.onReceive += m => received.Add((MessageWrapper)m);
            driver.onDisconnect += h => disconnects.Add(h);
            // Asserting Start makes a driver that fails to start fail the test while the Pair is
            // being built.
            Assert.True(driver.Start());
            return driver;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The system picks the port for port 0, and stopping the listener leaves the port free
            // for the drivers.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static T Take<T>(BlockingCollection<T> items, int seconds = 10)
        {
            T item;
            // The assert turns a missing event into a test failure after the timeout, instead of a
            // hang.
            Assert.True(items.TryTake(out item, seconds * 1000), "nothing arrived in time");
            return item;
        }

        public static string Text(MessageWrapper wrapper)
        {
            return Encoding.ASCII.GetString(wrapper.message);
        }

        public static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public void Dispose()
        {
            // The client driver, if any, is stopped before the server.
            if (Client != null) Client.Stop();
            Server.Stop();
        }
    }

    public class DriverTests
    {
        /// <summary>
        /// Covers every combination of EnableMultiPack and ReceiveMethod 1 or 2.
        /// </summary>
        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 2)]
        [InlineData(true, 1)]
        [InlineData(false, 1)]
        public void ServerAndClientExchangeBothWays(bool multiPack, byte receiveMethod)
        {
            using (var pair = new Pair(i => { i.EnableMultiPack = multiPack; i.ReceiveMethod = receiveMethod; }))
            {
                // Sends one message with each Send overload, raw bytes and a MessageWrapper, and
                // both must arrive in order.
                pair.Client.Send(Pair.Bytes("one"));
                pair.Client.Send(new MessageWrapper { message = Pair.Bytes("two") });
                MessageWrapper first = Pair.Take(pair.ServerReceived);
                Assert.Equal("one", Pair.Text(first));
                Assert.Equal("two", Pair.Text(Pair.Take(pair.ServerReceived)));
                // The wrapper on the server side carries the client's endpoint, so its address is
                // the loopback address.
                Assert.Equal(IPAddress.Loopback, first.IpEndPoint.Address);

                // Replies are addressed with the hashCode the server put on the client's message.
                pair.Server.Send(new MessageWrapper { message = Pair.Bytes("reply 1"), hashCode = first.hashCode });
                pair.Server.Send(new MessageWrapper { message = Pair.Bytes("reply 2"), hashCode = first.hashCode });
                Assert.Equal("reply 1", Pair.Text(Pair.Take(pair.ClientReceived)));
                Assert.Equal("reply 2", Pair.Text(Pair.Take(pair.ClientReceived)));
            }
        }

        [Fact]
        public void SynchronousSendAndAnUnknownHashCode()
        {
            using (var pair = new Pair(i => i.SendMethod = 1))
            {
                pair.Client.Send(Pair.Bytes("sync"));
                MessageWrapper received = Pair.Take(pair.ServerReceived);
                Assert.Equal("sync", Pair.Text(received));
                pair.Server.Send(new MessageWrapper { message = Pair.Bytes("sync reply"), hashCode = received.hashCode });
                Assert.Equal("sync reply", Pair.Text(Pair.Take(pair.ClientReceived)));

                // No connection has the hashCode 99999, so the test expects onError to fire and
                // GetLastError to return the same error, both naming that code.
                pair.Server.Send(new MessageWrapper { message = Pair.Bytes("lost"), hashCode = 99999 });
                Assert.Contains("99999", Pair.Take(pair.ServerErrors).excp.Message);
                Assert.Contains("99999", pair.Server.GetLastError().excp.Message);
            }
        }

        [Fact]
        public void BroadcastReachesEveryClient()
        {
            using (var pair = new Pair(null))
            {
                var received = new BlockingCollection<MessageWrapper>();
                var second = new SocketDriver(new ConnectionInfo { DriverType = 2, Port = pair.Port, CompressionType = 1 });
                second.onReceive += m => received.Add((MessageWrapper)m);
                Assert.True(second.Start());
                try
                {
                    pair.Client.Send(Pair.Bytes("hello"));
                    second.Send(Pair.Bytes("hello"));
                    Pair.Take(pair.ServerReceived);
                    Pair.Take(pair.ServerReceived);
                    // Both clients have sent a message first, so the server has accepted both
                    // before the broadcast hashCode is used in place of a single connection's
                    // hashCode.
                    pair.Server.Send(new MessageWrapper { message = Pair.Bytes("to all"), hashCode = Constants.CONST_BROADCASTING_HASHCODE });
                    Assert.Equal("to all", Pair.Text(Pair.Take(pair.ClientReceived)));
                    Assert.Equal("to all", Pair.Text(Pair.Take(received)));
                }
                finally
                {
                    second.Stop();
                }
            }
        }

        [Fact]
        public void StopServiceSendsItsMessageThenClosesTheClient()
        {
            using (var pair = new Pair(null))
            {
                pair.Client.Send(Pair.Bytes("hello"));
                int hashCode = Pair.Take(pair.ServerReceived).hashCode;
                pair.Server.Send(new MessageWrapper { messageType = (short)Constants.RequestTypes.STOP_SERVICE, hashCode = hashCode, message = Pair.Bytes("bye") });
                // The client must receive the STOP_SERVICE message itself before its disconnect
                // event arrives.
                Assert.Equal("bye", Pair.Text(Pair.Take(pair.ClientReceived)));
                Pair.Take(pair.ClientDisconnects);
            }
        }

        [Fact]
        public void ClientThatNeverLogsInIsDroppedAfter30Seconds()
        {
            using (var pair = new Pair(null))
            {
                pair.Client.Send(Pair.Bytes("hello"));
                int hashCode = Pair.Take(pair.ServerReceived).hashCode;
                // A client that has not logged in must still be connected 25 seconds after its
                // first message. It must then be dropped within the following 10 seconds.
                Thread.Sleep(25000);
                Assert.Empty(pair.ServerDisconnects);
                Assert.Equal(hashCode, Pair.Take(pair.ServerDisconnects, 10));
                Pair.Take(pair.ClientDisconnects);
            }
        }

        [Fact]
        public void ThrottlingBeforeLoginDropsTheClient()
        {
            // With at most 2 messages allowed before login, six quick sends must get the client
            // disconnected with a throttling error, and only flood 0 and flood 1 reach onReceive.
            using (var pair = new Pair(i => { i.ThrottlingType = 1; i.MaxNoOfMsgsAllowed = 2; i.VarianceAllowed = 1; i.Throttlinglog = true; }))
            {
                for (int n = 0; n < 6; n++)
                    pair.Client.Send(Pair.Bytes("flood " + n));
                int hashCode = (int)Pair.Take(pair.ServerDisconnects);
                Assert.Contains("ThrottlingExceptionMsgsBfrLogon", Pair.Take(pair.ServerErrors).excp.Message);
                Assert.True(hashCode > 0);
                Assert.Equal(new[] { "flood 0", "flood 1" }, pair.ServerReceived.Take(2).Select(Pair.Text));
                Assert.DoesNotContain("flood 2", pair.ServerReceived.Select(Pair.Text));
            }
        }

        [Fact]
        public void KnownUsersLimitStaysWithItsConnection()
        {
            // The static limit table is set before the pair starts. The test checks that
            // SetDealerId, which applies the vip limit to one connection, leaves the server's own
            // ConnectionInfo at 2.
            ConnectionInfo.HTUsersWithTHLimit = new Hashtable { { "vip", new UserThrottlingLimits { ThresholdPerSecond = 100 } } };
            ConnectionInfo serverInfo = null;
            using (var pair = new Pair(i => { if (i.DriverType == 1) serverInfo = i; i.ThrottlingType = 1; i.MaxNoOfMsgsAllowed = 2; }))
            {
                pair.Client.Send(Pair.Bytes("hello"));
                int hashCode = Pair.Take(pair.ServerReceived).hashCode;
                pair.Server.SetDealerId("vip", hashCode);
                pair.Client.Send(Pair.Bytes("known"));
                Pair.Take(pair.ServerReceived);
                Assert.Equal(2, serverInfo.MaxNoOfMsgsAllowed);
            }
        }

        [Fact]
        public void ThrottlingAfterLoginCountsPerWindow()
        {
            // After login the user windowed is allowed 3 messages per interval. The pause before
            // "c" is longer than the VarianceTimeValue of 1, so a and b fall in one window, c and
            // d fall in another, and all four must be delivered.
            ConnectionInfo.HTUsersWithTHLimit = new Hashtable { { "windowed", new UserThrottlingLimits { ThresholdPerSecond = 100, ThresholdPerInterval = 3 } } };
            using (var pair = new Pair(i => { i.ThrottlingTypeAfterLogin = 1; i.VarianceTimeValue = 1; }))
            {
                pair.Client.Send(Pair.Bytes("hello"));
                int hashCode = Pair.Take(pair.ServerReceived).hashCode;
                // Login is marked by the server's own reply: notifierCode LOGINRESPONSE together
                // with userId ties the connection to the limits stored for windowed.
                pair.Server.Send(new MessageWrapper { message = Pair.Bytes("welcome"), hashCode = hashCode, notifierCode = (short)Constants.Notifiers.LOGINRESPONSE, userId = "windowed" });
                Pair.Take(pair.ClientReceived);
                foreach (string text in new[] { "a", "b", "c", "d" })
                {
                    if (text == "c") Thread.Sleep(1200);
                    pair.Client.Send(Pair.Bytes(text));
                    Assert.Equal(text, Pair.Text(Pair.Take(pair.ServerReceived)));
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BadFrameRaisesOnErrorAndDisconnectsWhenAsked(bool disconnect)
        {
            // There is no client driver here. A raw TcpClient sends eight bytes that are not a
            // valid frame. onError must fire either way, and a disconnect must follow within two
            // seconds only when ToDisconnectOnDefragError is set.
            using (var pair = new Pair(i => i.ToDisconnectOnDefragError = disconnect, false))
            using (var raw = new TcpClient("127.0.0.1", pair.Port))
            {
                raw.GetStream().Write(Pair.Bytes("garbage!"), 0, 8);
                Assert.NotNull(Pair.Take(pair.ServerErrors).excp);
                object dropped;
                Assert.Equal(disconnect, pair.ServerDisconnects.TryTake(out dropped, 2000));
            }
        }

        [Fact]
        public void UdpDatagramArrivesWithItsEndpoint()
        {
            int port = Pair.FreePort();
            var received = new BlockingCollection<MessageWrapper>();
            // ProtocolType 2 with the multicast group 239.1.2.3. The receiver is DriverType 2 and
            // the sender DriverType 1, and a TTL of 1 keeps the datagrams on the local network
            // segment.
            var receiver = new SocketDriver(new ConnectionInfo { ProtocolType = 2, DriverType = 2, IPAddress = "239.1.2.3", Port = port, CompressionType = 1 });
            var sender = new SocketDriver(new ConnectionInfo { ProtocolType = 2, DriverType = 1, IPAddress = "239.1.2.3", MulticastTimeToLive = 1, Port = port, CompressionType = 1 });
            receiver.onReceive += m => received.Add((MessageWrapper)m);
            Assert.True(receiver.Start());
            Assert.True(sender.Start());
            try
            {
                sender.Send(Pair.Bytes("datagram"));
                MessageWrapper wrapper = Pair.Take(received);
                Assert.Equal("datagram", Pair.Text(wrapper));
                // The source address can be any address of this host or loopback, depending on the
                // interface the datagram left from.
                Assert.Contains(wrapper.IpEndPoint.Address, Dns.GetHostAddresses(Dns.GetHostName()).Concat(new[] { IPAddress.Loopback }));
            }
            finally
            {
                sender.Stop();
                receiver.Stop();
            }
        }
    }

    public class LoggingTests
    {
        static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Polls every 100 ms, for at most 50 tries or about five seconds, until the file contains
        /// the text, and returns the content it read last. Log lines are expected to reach their
        /// files some time after Write returns.
        /// </summary>
        static string WaitFor(string path, string text)
        {
            string content = "";
            for (int i = 0; i < 50 && !content.Contains(text); i++)
            {
                Thread.Sleep(100);
                content = ReadShared(path);
            }
            return content;
        }

        [Fact]
        public void LogManagerRoutesEachKindToItsFile()
        {
            // Both are set up before writing, and DriverMethods supplies the message number and
            // variance file names checked below.
            LogManager.Initialize(new ConnectionInfo());
            DriverMethods.Initialize();
            string marker = Guid.NewGuid().ToString("N");
            // Each FileType goes to its own file: EXCEPTION to the *-DriverErrors.log in
            // DriverLogs, BYTES to BYTES.Log, and THROTTLING and VULRESULT to the DriverMethods
            // files.
            LogManager.Write(new LogField(new Exception("error " + marker), FileType.EXCEPTION, 4));
            LogManager.Write(new LogField(new byte[] { 7, 8 }, 4, FileType.BYTES, 1, "R"));
            LogManager.Write(new LogField("throttled " + marker, FileType.THROTTLING));
            LogManager.Write(new LogField("1,2," + marker, FileType.VULRESULT));

            // Single requires exactly one error log in DriverLogs.
            string errors = Directory.GetFiles("DriverLogs", "*-DriverErrors.log").Single();
            Assert.Contains("SocketID = 4 | error " + marker, WaitFor(errors, marker));
            Assert.Contains("4,[R],DriverType: 1" + Environment.NewLine + "7,8,", WaitFor("BYTES.Log", "7,8,"));
            Assert.Contains(":::throttled " + marker, WaitFor(DriverMethods.LOG_MSGNO_FILENAME, marker));
            Assert.Contains(",1,2," + marker, WaitFor(DriverMethods.LOG_VARIANCE_FILENAME, marker));

            LogManager.Write(new LogField("last " + marker, FileType.EXCEPTION));
            // Dispose must flush anything still pending, so the last line is read at once without
            // polling.
            LogManager.Dispose();
            Assert.Contains("last " + marker, ReadShared(errors));
        }

        [Fact]
        public void LogFieldErrorLineNamesSocketAndCode()
        {
            string driverLine = new LogField(new DriverException(null, "Compress", 7), FileType.EXCEPTION, 3).MessageString;
            // An error line starts with the time as two-digit hours, minutes and seconds followed
            // by four digits, then the SocketID and the DriverException's code, here 7.
            Assert.Matches(@"^\d\d:\d\d:\d\d:\d{4} : SocketID = 3 \|  Xceed ErrorCode = 7 \| ", driverLine);
            // A SocketException line shows its socket error code, leaves out SocketID when the ID
            // is 0, and ends with the given bytes as decimals, each followed by a comma, after the
            // ">>" marker.
            string socketLine = new LogField(new SocketException(10054), FileType.EXCEPTION, 0, new byte[] { 1, 255 }).MessageString;
            Assert.Contains(" Socket ErrorCode = 10054 | ", socketLine);
            Assert.DoesNotContain("SocketID", socketLine);
            Assert.EndsWith(">>1,255," + Environment.NewLine, socketLine);
        }
    }
}
