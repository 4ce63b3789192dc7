/*
 * Offers awaitable login, logout and call methods that build the same headers and bodies as
 * ICCMConnector, but take the ticket as an argument and store no Ticket. ExecuteAsync runs the
 * same hello, prefix and command exchange with async stream calls. It has no lock, no retry loop
 * and no per-call socket timeouts; sendTimeout only bounds the connect in GetTcpClient. A
 * SocketException caught there becomes a WSException. A connection is closed afterwards only when
 * GetTcpClient reports it as new.
 */
using FENDANIA.Connect.Security;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace FENDANIA.Connect
{
	public class ICCMConnectorAsync : ICCMConnector
	{
		public ICCMConnectorAsync()
			: base()
		{ }
		/// <summary>
		/// Sets host and port after the parameterless chain, which passes null and 0 to the base.
		/// </summary>
		public ICCMConnectorAsync(string hostname, int port)
			: this()
		{
			this.Hostname = hostname;
			this.Port = port;
		}

		public async Task<string> LoginAsync(string userName, string password)
		{
			var headers = prepareHeaders();
			var body = new NameValueCollection
			{
				{ "Method", "Login" },
				{ "UserName", userName },
				{ "Pwd", password }
			};
			var response = await ExecuteAsync(headers, body);

			// Returns LoginResult, or null if the reply lacks it; nothing is stored on the
			// connector.
			return response["LoginResult"];
		}

		public async Task LogoutAsync(string ticket)
		{
			NameValueCollection headers = this.prepareHeaders();
			headers.Add("Session", ticket);
			var body = new NameValueCollection
			{
				{ "Method", "Logout" },
				{ "Ticket", ticket }
			};
			await ExecuteAsync(headers, body);
		}

		public async Task<NameValueCollection> CallWSAsync(string methodName, string ticket, NameValueCollection parameters)
		{
			var headers = this.prepareHeaders();
			headers.Add("Session", ticket);
			var body = new NameValueCollection
			{
				{ "Method", methodName },
				parameters
			};
			return await this.ExecuteAsync(headers, body);
		}

		public async Task<NameValueCollection> CallWSExAsync(string methodName, string userName, string password, NameValueCollection parameters)
		{
			var headers = this.prepareHeaders();
			var body = new NameValueCollection
			{
				{ "Method", methodName + "_ex" },
				{ "UserName", userName },
				{ "Pwd", password },
				parameters
			};
			return await ExecuteAsync(headers, body);
		}


		private async Task<NameValueCollection> ExecuteAsync(NameValueCollection headers, NameValueCollection body)
		{
			return await ExecuteAsync(headers, body, SendTimeout, ReceiveTimeout);
		}

		/// <summary>
		/// Expects non-null headers and body, since both are joined through AllKeys directly; the
		/// body is encrypted along with the header when UseEncryption is set.
		/// </summary>
		private async Task<NameValueCollection> ExecuteAsync(NameValueCollection headers, NameValueCollection body, int sendTimeout, int receiveTimeout)
		{
			NameValueCollection retval = null;

			string headerStr = string.Join(" ", headers.AllKeys.Select(key => (key + "=" + headers[key])).ToArray());

			string bodyStr = string.Join(ICCMConnector.itemSeparator, body.AllKeys.Select(key => (key + "=" + body[key])).ToArray());

			if (UseEncryption)
				Encrypt(ref headerStr, ref bodyStr);

			byte[] headerBytes = Encoding.UTF8.GetBytes(headerStr);
			byte[] bodyBytes = Encoding.UTF8.GetBytes(bodyStr);

			TcpClient client = null;
			bool isNewConnection = false;


			NetworkStream stream = null;
			try
			{
				isNewConnection = GetTcpClient(sendTimeout, out client);

				stream = client.GetStream();
				// send hello
				await stream.WriteAsync(helloBytes, 0, helloBytes.Length);

				// read hello result string
				string receivedString = await stream.ReadShortStringAsync(-1);

				// send prefix
				await stream.WriteAsync(prefixBytes, 0, prefixBytes.Length);
				// send stream 
				await stream.WriteAsDelphiStreamAsync(cmdBytes, headerBytes, crlfBytes, bodyBytes);

				// read prefix
				receivedString = await stream.ReadShortStringAsync(prefixBytes.Length);
				if (receivedString != ICCMConnector.prefix)
					throw new Exception("Invalid prefix");
				// read response
				receivedString = await stream.ReadDelphiStreamAsStringAsync();
				retval = ParseResponse(receivedString);
			}
			catch (SocketException x)
			{
				throw new WSException(x.Message, null, null, x);
			}
			finally
			{
				// With KeepConnection set, the socket stays in _tcpClient for later calls.
				if (isNewConnection)
				{
					if (stream != null)
						stream.Close();

					if (client != null)
						client.Close();
				}
			}
			return retval;
		}
	}
}
