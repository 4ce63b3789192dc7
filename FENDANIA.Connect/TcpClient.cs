/*
 * Subclasses the framework TcpClient with all four base constructors and adds Clear. Clear returns
 * when there is no socket or no bytes waiting, and otherwise passes the stream to
 * Extensions.Clear.
 */
using System.Net;
using System.Net.Sockets;

namespace FENDANIA.Connect
{
	public class TcpClient : System.Net.Sockets.TcpClient
	{
		public TcpClient()
			: base()
		{ }

		public TcpClient(IPEndPoint localEP)
			: base(localEP)
		{ }
		public TcpClient(AddressFamily family)
			: base(family)
		{ }
		public TcpClient(string hostname, int port)
			: base(hostname, port)
		{ }

		public void Clear()
		{
			if (Client == null || Client.Available == 0)
				return;
			var stream = GetStream();
			if (stream == null)
				return;
			FENDANIA.Connect.Extensions.Clear(stream);
		}
	}
}
