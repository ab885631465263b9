/*
 * Contract for connection drivers: start, stop, send, dispose, last-error lookup and binding a
 * user id to a socket, plus four callback events.
 */
using System;

using RENBEMEX.Components.Common;

namespace RENBEMEX.Components.Interfaces
{
	public interface IDriver
	{
		// Methods
		bool Start();
		bool Stop();
		void Send(object message);

		// Events
		event Disconnect onDisconnect;
		event Connect onConnect;
		event Receive onReceive;
		event Error onError;
		void Dispose();
		ErrorObject GetLastError();
		void SetDealerId(string userId, Int32 SocketId);
	}
}
