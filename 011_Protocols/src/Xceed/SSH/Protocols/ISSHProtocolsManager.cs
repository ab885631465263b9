/*
 * Exposes the transport layer protocol alongside connect and disconnect operations.
 */
using System.Net.Sockets;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
	public interface ISSHProtocolsManager
	{
		ISSHTransportLayerProtocol TransportLayerProtocol { get; }

		void Connect();

		void Disconnect();
	}
}
