/*
 * Runs a server SocketDriver and a client SocketDriver against each other on a loopback port and
 * exchanges two messages with acknowledgements. The server then sends STOP_SERVICE and the program
 * waits for the client's disconnect. The server's receive handler records the sender's hashCode,
 * and the STOP_SERVICE message is addressed with that value. Afterwards the program writes an
 * error through LogManager and prints each file found in DriverLogs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Drivers;

namespace Examples
{
    static class Program
    {
        static void Main()
        {
            // Binding to port 0 lets the system pick a free port, and stopping the listener at
            // once leaves that port for the server driver.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new SocketDriver(new ConnectionInfo { DriverType = 1, Port = port, CompressionType = 1 });
            var client = new SocketDriver(new ConnectionInfo { DriverType = 2, Port = port, CompressionType = 1 });
            int clientHash = 0;
            // The count starts at two, one for each message sent, and each reply the client
            // receives takes one off.
            var answers = new CountdownEvent(2);
            var closed = new ManualResetEvent(false);

            server.onConnect += handle => Console.WriteLine("Server: client connected, hashCode " + handle);
            server.onReceive += message =>
            {
                var wrapper = (MessageWrapper)message;
                clientHash = wrapper.hashCode;
                string text = Encoding.ASCII.GetString(wrapper.message);
                Console.WriteLine("Server received \"" + text + "\" from hashCode " + wrapper.hashCode);
                // The reply goes back on the connection that the incoming wrapper's hashCode
                // identifies.
                server.Send(new MessageWrapper { message = Encoding.ASCII.GetBytes("ack " + text), hashCode = wrapper.hashCode });
            };
            client.onReceive += message =>
            {
                Console.WriteLine("Client received \"" + Encoding.ASCII.GetString(((MessageWrapper)message).message) + "\"");
                answers.Signal();
            };
            client.onDisconnect += handle => { Console.WriteLine("Client: disconnected (" + handle + ")"); closed.Set(); };

            Console.WriteLine("Server started on 127.0.0.1:" + port + ": " + server.Start());
            Console.WriteLine("Client started: " + client.Start());
            client.Send(Encoding.ASCII.GetBytes("first order"));
            client.Send(Encoding.ASCII.GetBytes("second order"));
            // The result of the wait is not checked, so the program goes on after ten seconds even
            // if a reply is missing.
            answers.Wait(10000);

            server.Send(new MessageWrapper { messageType = (short)Constants.RequestTypes.STOP_SERVICE, hashCode = clientHash, message = Encoding.ASCII.GetBytes("service stopped") });
            Console.WriteLine("Client closed by STOP_SERVICE: " + closed.WaitOne(10000));

            LogManager.Write(new LogField(new Exception("example error line"), FileType.EXCEPTION, clientHash));
            // The pause gives LogManager time to put the line in its file before DriverLogs is
            // listed.
            Thread.Sleep(500);
            foreach (string file in Directory.GetFiles("DriverLogs"))
                Console.WriteLine("Error log " + file + ": " + File.ReadAllText(file).Trim());

            client.Stop();
            server.Stop();
            // Exit ends the process even if threads that the drivers started are still running.
            Environment.Exit(0);
        }
    }
}
