/*
 * Carries one message and its routing data between driver parts. messageData reads and writes the
 * same array as message, and messageType, hashCode and packetType start at -1.
 */
namespace RENBEMEX.Components.Common
{
	public class MessageWrapper
	{
		public byte[] message;
		public short messageType = -1;
		public short notifierCode;
		public object object1;
		public int hashCode = -1;
		public string userId = "";
		public short packetType = -1;

		private System.Net.IPEndPoint _ipEndPoint;

		public byte[] messageData
		{
			get { return message; }
			set { message = value; }
		}

		public System.Net.IPEndPoint IpEndPoint
		{
			get { return _ipEndPoint; }
			set { _ipEndPoint = value; }
		}

		object m_Handle;
		public object Handle
		{
			get { return m_Handle; }
			set { m_Handle = value; }
		}
	}
}
