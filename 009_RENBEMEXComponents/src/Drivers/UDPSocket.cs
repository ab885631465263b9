/*
 * Subclasses UdpClient only to expose its protected Client socket publicly.
 */
using System.Net.Sockets;

namespace RENBEMEX.Components.Drivers
{
    internal class UDPSocket : UdpClient
    {
        public UDPSocket() { }
        public Socket UnderlyingSocket { get { return Client; } }
    }
}
