/*
 * Sends requests to a server over a TCP line protocol and returns its reply as name/value pairs.
 * Login, logout, service calls and pings build headers and an optional body, then pass them to
 * Execute. Execute holds _syncLock, optionally encrypts, takes a socket from GetTcpClient, runs
 * the exchange and parses the reply. With KeepConnection set, one socket in _tcpClient is reused
 * across calls; otherwise each call opens and closes its own. Login stores Ticket, which later
 * calls send as the Session header.
 */
using FENDANIA.Connect.Security;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FENDANIA.Connect
{
	public class ICCMConnector : ConnectorBase
	{
		public override bool UseEncryption { get; set; } = true;

		public ICCMConnector()
			: this(null, null, 0)
		{
		}
		public ICCMConnector(string hostname, int port)
			: this(null, hostname, port)
		{
		}
		public ICCMConnector(string license, string hostname, int port)
			: base(license, hostname, port)
		{
		}

		/// <summary>
		/// Holds a socket only while KeepConnection is set. TcpClient resolves to
		/// FENDANIA.Connect.TcpClient, since a type in the enclosing namespace takes precedence
		/// over one imported by a using directive.
		/// </summary>
		private TcpClient _tcpClient;
		private void SetTimeouts(TcpClient client)
		{
			SetTimeouts(client, SendTimeout, ReceiveTimeout);
		}
		/// <summary>
		/// A non-positive value leaves that timeout unchanged, so Execute's -1 placeholders change
		/// nothing if they were never replaced.
		/// </summary>
		private void SetTimeouts(TcpClient client, int sendTimeout, int receiveTimeout)
		{
			if (sendTimeout > 0)
				client.SendTimeout = sendTimeout;
			if (receiveTimeout > 0)
				client.ReceiveTimeout = receiveTimeout;
		}

		/// <summary>
		/// Returns true only for a fresh connection the caller must close itself (KeepConnection
		/// off), and false for the shared _tcpClient, whether new or reused. timeout bounds only
		/// the connect wait, in milliseconds. A failed connect throws the recorded exception or a
		/// TimeoutException.
		/// </summary>
		protected virtual bool GetTcpClient(int timeout, out TcpClient client)
		{
			if (!KeepConnection || _tcpClient == null)
			{
				client = new TcpClient();
				SetTimeouts(client);
				var s = new ConnectState { Client = client, Success = true };
				var result = client.BeginConnect(Hostname, Port, EndConnect, s);
				// On expiry Success becomes false, which tells EndConnect to close a socket that
				// connects late.
				s.Success = result.AsyncWaitHandle.WaitOne(timeout, false);
				if (s.Success) // pokud se connect povede, tak na nej v grabConnection procedure vubec nemuze byt vyhozena exception
				{
					// The wait handle can signal before the EndConnect callback has run, so a
					// short pause lets Connected and s.Exception settle before the check below.
					if (client.Client == null || !client.Client.Connected)
						Thread.Sleep(100);
				}

				if (!s.Success || s.Exception != null || client.Client == null || !client.Client.Connected)
				{
					_tcpClient = null;
					if (s.Exception != null)
						throw s.Exception;
					else
						throw new TimeoutException();
				}

				if (!KeepConnection)
					return true; // vraci vzdy nove spojeni
				_tcpClient = client;
			}
			else
			{
				client = _tcpClient;
				SetTimeouts(client);
				// A dropped kept socket is closed and replaced through a recursive call, which
				// takes the first branch and stores the new socket in _tcpClient.
				if (client.Client == null || !client.Client.Connected)
				{
					client.Close();
					_tcpClient = null;
					GetTcpClient(timeout, out client);
				}
			}
			return false;
		}
		/// <summary>
		/// Records any connect exception for GetTcpClient to rethrow, and closes the socket when
		/// the wait already gave up or no connection came up.
		/// </summary>
		private void EndConnect(IAsyncResult ar)
		{
			var s = (ConnectState)ar.AsyncState;
			var client = s.Client;
			try
			{
				client.EndConnect(ar);
			}
			catch (Exception x)
			{
				s.Exception = x;
			}
			if (!(s.Success && client.Client != null && client.Client.Connected))
			{
				try
				{
					client.Close();
				}
				catch { }
			}
		}

		protected virtual void CloseTcpClient(TcpClient client)
		{
			try
			{
				if (client != null)
					client.Close();
				// Clearing the shared reference makes the next GetTcpClient open a new socket.
				if (client == _tcpClient)
					_tcpClient = null;
			}
			catch (Exception)
			{
			}
		}

		protected virtual NameValueCollection prepareHeaders()
		{
			var headers = new NameValueCollection
			{
				{ "action", "internalWS" }
			};
			return headers;
		}

		/// <summary>
		/// For example, "srv:8080" sets Hostname "srv" and Port 8080, while an address with any
		/// other number of colons throws ArgumentException. Null or empty keeps the current host
		/// and port.
		/// </summary>
		protected override void SetAddress(string serverAddress)
		{
			if (!string.IsNullOrEmpty(serverAddress))
			{
				var parts = serverAddress.Split(':');
				if (parts.Length != 2)
					throw new ArgumentException("Invalid format. \"Server:Port\" expected. ", serverAddress);
				Hostname = parts[0];
				Port = int.Parse(parts[1]);
			}
		}

		/// <summary>
		/// Zajistí přihlášení uživatele na server. Metoda inicializuje připojení k serveru a pokusí se provést přihlášení
		/// </summary>
		/// <param name="serverAddress">Adresa serveru, na který se má uskutečnit přihlášení</param>
		/// <param name="userName">Jméno uživatele, pod kterým se má přihlásit</param>
		/// <param name="password">Heslo uživatele, pod kterým se má přihlásit</param>
		/// <returns>Použité kladinké číslo (ticket)</returns>
		protected override string LoginInternal(string serverAddress, string userName, string password)
		{
			SetAddress(serverAddress);
			var headers = prepareHeaders();
			var body = new NameValueCollection
			{
				{ "Method", "Login" },
				{ "UserName", userName },
				{ "Pwd", password }
			};
			var response = Execute(headers, body, 10000, 10000);
			// A reply without LoginResult leaves Ticket null.
			Ticket = response["LoginResult"];
			_userName = userName;
			_password = password;
			return Ticket;
		}

		/// <summary>
		/// Odhlášení uživatele a release locků
		/// </summary>
		protected override void LogoutInternal()
		{
			var headers = prepareHeaders();
			headers.Add("Session", Ticket);
			var body = new NameValueCollection
			{
				{ "Method", "Logout" },
				{ "Ticket", Ticket }
			};
			// The kept socket is closed even when the logout request fails.
			try
			{
				Execute(headers, body, 5000, 5000);
			}
			finally
			{
				if (_tcpClient != null)
					CloseTcpClient(_tcpClient);
			}
		}

		protected override NameValueCollection CallWSInternal(string methodName, NameValueCollection parameters, int sendTimeout, int receiveTimeout)
		{
			var headers = this.prepareHeaders();
			headers.Add("Session", Ticket);
			var body = new NameValueCollection
			{
				{ "Method", methodName },
				parameters
			};
			return Execute(headers, body, sendTimeout, receiveTimeout);
		}

		/// <summary>
		/// Credentials travel in the body instead of a Session header, and a method "GetData" would
		/// go out as "GetData_ex".
		/// </summary>
		protected override NameValueCollection CallWSExInternal(string methodName, string userName, string password, NameValueCollection parameters, int sendTimeout, int receiveTimeout)
		{
			var headers = this.prepareHeaders();
			var body = new NameValueCollection
			{
				{ "Method", methodName + "_ex" },
				{ "UserName", userName },
				{ "Pwd", password },
				parameters
			};
			return Execute(headers, body, sendTimeout, receiveTimeout);
		}

		protected override void SendPingInternal()
		{
			var headers = new NameValueCollection
			{
				{ "action", "ping" },
				{ "session", Ticket }
			};
			Execute(headers, null);
		}

		private NameValueCollection Execute(NameValueCollection headers, NameValueCollection body)
		{
			return Execute(headers, body, SendTimeout, ReceiveTimeout);
		}

		private NameValueCollection Execute(NameValueCollection headers, NameValueCollection body, int sendTimeout, int receiveTimeout)
		{
			lock (_syncLock)
			{
				if (headers == null)
					throw new ArgumentNullException(nameof(headers), "Headers must be set.");

				NameValueCollection retval = null;

				// Decides the retry outcome below; a ping, having no body, is named by its action
				// header "ping".
				string methodName = body?["Method"] ?? headers["action"] ?? String.Empty;
				// Headers are joined with spaces, and body entries with "|$|", so Method=Login and
				// UserName=u give the body "Method=Login|$|UserName=u".
				string headerStr = string.Join(" ", headers.AllKeys.Select(key => (key + "=" + headers[key])).ToArray());

				string bodyStr = body == null ? null : string.Join(itemSeparator, body.AllKeys.Select(key => (key + "=" + body[key])).ToArray());

				if (UseEncryption)
					Encrypt(ref headerStr, ref bodyStr);

				var headerBytes = Encoding.UTF8.GetBytes(headerStr);
				var bodyBytes = body == null ? null : Encoding.UTF8.GetBytes(bodyStr);

				TcpClient client = null;
				bool isNewConnection = false;

				int originalSendTimeout = -1;
				int originalReceiveTimeout = -1;

				NetworkStream netStream = null;
				try
				{
					int retry = 0;
					// Three attempts in all: a SocketException on the first or second closes the
					// socket, waits 300 ms and loops, so GetTcpClient opens a fresh connection.
					while (true) // retry count = 3
					{
						try
						{
							isNewConnection = GetTcpClient(sendTimeout, out client);

							// Each attempt sends hello and reads its reply, sends the prefix, then
							// sends "XEXE ", header, CRLF and body as one stream. It then checks
							// the returned prefix before reading the response.
							netStream = client.GetStream();

							Extensions.Clear(netStream);

							// These are recorded before the per-call values replace them, so the
							// finally can restore them on a kept socket.
							originalSendTimeout = client.SendTimeout;
							originalReceiveTimeout = client.ReceiveTimeout;
							SetTimeouts(client, sendTimeout, receiveTimeout);

							// send hello
							netStream.Write(helloBytes, 0, helloBytes.Length);
							// read hello result string
							string receivedString = netStream.ReadShortString(-1);

							// send prefix
							netStream.Write(prefixBytes, 0, prefixBytes.Length);
							// send stream 
							netStream.WriteAsDelphiStream(cmdBytes, headerBytes, crlfBytes, bodyBytes);

							// read prefix
							receivedString = netStream.ReadShortString(prefixBytes.Length);
							if (receivedString != prefix)
								throw new Exception("Invalid prefix");
							// read response
							receivedString = netStream.ReadDelphiStreamAsString();
							retval = ParseResponse(receivedString);
							break;
						}
						catch (Exception x)
						{
							// Unwraps an IOException to see whether a SocketException caused it;
							// the throw below still rethrows the exception as it was caught.
							if (x is IOException)
								x = x.InnerException;
							if (x is SocketException socketException)
							{
								retry++;
								if (retry < 3)
								{
									try
									{
										if (netStream != null)
											netStream.Close();
									}
									catch (Exception)
									{
									}
									CloseTcpClient(client);
									Thread.Sleep(300);
									continue;
								}
								// After the third socket failure, calls other than Logout and Ping
								// throw a WSException wrapping it, while Logout and Ping get the
								// caught exception rethrown.
								if (!("Logout".Equals(methodName, StringComparison.CurrentCultureIgnoreCase) || "Ping".Equals(methodName, StringComparison.CurrentCultureIgnoreCase))
								)
								{
									throw new WSException(socketException.Message,
										null, null, socketException);
								}
							}
							throw;
						}
					}
				}
				finally
				{
					if (isNewConnection)
					{
						if (netStream != null)
							netStream.Close();

						if (client != null)
							client.Close();
					}
					else if (client?.Client != null)
					{
						// A kept socket stays open; only its timeouts are restored. A socket closed
						// by a failed call has none left to restore.
						SetTimeouts(client, originalSendTimeout, originalReceiveTimeout);
					}
				}
				return retval;
			}
		}

		/// <summary>
		/// The header becomes "encAction=" plus the encrypted header, so it is still one key=value
		/// pair; an empty or null body is left unencrypted.
		/// </summary>
		protected void Encrypt(ref string headerStr, ref string bodyStr)
		{
			using (QiSecurity security = new QiSecurity())
			{
				headerStr = "encAction=" + security.Encrypt(headerStr);
				if (!string.IsNullOrEmpty(bodyStr))
				{
					bodyStr = security.Encrypt(bodyStr);
				}
			}
		}

		/// <summary>
		/// Drops text up to and including the first CRLF, then splits on "|$|" and splits each item
		/// at its first '='. So "x\r\nLoginResult=T1|$|Note=a=b" yields LoginResult "T1" and Note
		/// "a=b". A non-empty $WSError becomes a WSException, with Date parsed as yyyy-MM-dd
		/// HH:mm:ss, or the local time if that fails.
		/// </summary>
		protected virtual NameValueCollection ParseResponse(string response)
		{
			NameValueCollection retval = new NameValueCollection();
			int i = response.IndexOf("\r\n");
			if (i > -1)
			{
				response = response.Substring(i + 2);
			}

			var parts = response.Split(new[] { itemSeparator }, StringSplitOptions.RemoveEmptyEntries);

			foreach (var part in parts)
			{
				i = part.IndexOf('=');
				retval.Add(part.Substring(0, i), part.Substring(i + 1));
			}

			if (!string.IsNullOrEmpty(retval["$WSError"]))
			{
				if (!DateTime.TryParseExact(retval["Date"], "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out var dt))
					dt = DateTime.Now;
				throw new WSException(retval["Message"], dt, retval["Version"], retval["FaultCode"],
					retval["FaultActor"], retval["FaultString"], retval["source"], retval["ClassName"], retval["MsgID"],
					retval["MainMSG"], retval["DetailMSG"]);
			}

			return retval;
		}

		protected static byte[] helloBytes = Encoding.UTF8.GetBytes("HELLO\r\n");
		protected const string prefix = "QI__";
		protected static byte[] prefixBytes = Encoding.UTF8.GetBytes(prefix);
		protected static byte[] cmdBytes = Encoding.UTF8.GetBytes("XEXE ");
		protected const string itemSeparator = "|$|";
		protected static byte[] crlfBytes = Encoding.UTF8.GetBytes("\r\n");

		/// <summary>
		/// Shared between GetTcpClient and the EndConnect callback, which runs on another thread.
		/// </summary>
		private class ConnectState
		{
			public TcpClient Client { get; set; }
			public bool Success { get; set; }
			public Exception Exception { get; set; }
		}
	}
}
