/*
 * Implements the connector's calls over HTTP. Each call builds a SOAP body holding one element
 * named after the method, with one child element per parameter, and POSTs it. The children of the
 * <method>Response element come back as a NameValueCollection. Login stores the returned ticket,
 * and later calls send it as their Ticket parameter. The _ex calls send the user name and password
 * instead. One HttpClient is created on first use and kept until Dispose.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace FENDANIA.Connect
{
	/// <summary>
	/// Client for the server's web service: every call POSTs a SOAP 1.1 envelope to the URL.
	/// </summary>
	public class WSConnector : ConnectorBase
	{
		private static readonly XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
		private string _url;
		private HttpClient _httpClient;

		public WSConnector()
			: this(null, null)
		{
		}
		/// <summary>
		/// The base class gets no host or port; SetAddress derives them from url. With a null url,
		/// as from the parameterless constructor, _url stays null until a login passes an address.
		/// </summary>
		public WSConnector(string license, string url)
			: base(license, null, 0)
		{
			SetAddress(url);
		}

		protected override void SetAddress(string serverAddress)
		{
			// An empty address keeps the current URL. Hostname and Port follow it, so the base
			// Login check finds a server when it logs in again.
			if (!string.IsNullOrEmpty(serverAddress))
			{
				// new Uri throws on a relative or malformed address before any field changes, so
				// the old URL, Hostname and Port remain.
				var uri = new Uri(serverAddress);
				_url = serverAddress;
				Hostname = uri.Host;
				Port = uri.Port;
			}
		}

		protected override string LoginInternal(string serverAddress, string userName, string password)
		{
			SetAddress(serverAddress);
			// Login has fixed send and receive timeouts of 10 seconds each, so the whole request
			// may take up to 20 seconds. The LoginResult element becomes the ticket; if it is
			// missing, Ticket becomes null.
			var response = Execute("Login", new NameValueCollection { { "UserName", userName }, { "Pwd", password } }, 10000, 10000);
			Ticket = response["LoginResult"];
			_userName = userName;
			_password = password;
			return Ticket;
		}

		protected override void LogoutInternal()
		{
			Execute("Logout", new NameValueCollection { { "Ticket", Ticket } }, 5000, 5000);
		}

		protected override NameValueCollection CallWSInternal(string methodName, NameValueCollection parameters, int sendTimeout, int receiveTimeout)
		{
			// The ticket is added first, then the caller's pairs are merged in. A caller key named
			// Ticket would be joined to the ticket with a comma.
			return Execute(methodName, new NameValueCollection { { "Ticket", Ticket }, parameters }, sendTimeout, receiveTimeout);
		}

		protected override NameValueCollection CallWSExInternal(string methodName, string userName, string password, NameValueCollection parameters, int sendTimeout, int receiveTimeout)
		{
			// The method name gets the suffix _ex, and the credentials go in place of the ticket.
			return Execute(methodName + "_ex", new NameValueCollection { { "UserName", userName }, { "Pwd", password }, parameters }, sendTimeout, receiveTimeout);
		}

		protected override void SendPingInternal()
		{
			Execute("Ping", new NameValueCollection { { "Ticket", Ticket } }, SendTimeout, ReceiveTimeout);
		}

		private NameValueCollection Execute(string methodName, NameValueCollection parameters, int sendTimeout, int receiveTimeout)
		{
			// The handler is fixed when the client is created, so AcceptAllHttpsCertificates is
			// read only on the first call. Setting the field to null in Dispose lets a later call
			// create a new client.
			if (_httpClient == null)
			{
				var handler = new HttpClientHandler();
				if (AcceptAllHttpsCertificates)
					handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
				// HttpClient's own timeout is turned off; the token below bounds each request
				// instead.
				_httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
			}

			// Each parameter becomes an element in no namespace, and a null value is written as an
			// empty element. A key that is not a valid XML name makes XElement throw.
			var envelope = new XDocument(new XElement(soapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soapNs),
				new XElement(soapNs + "Body", new XElement(methodName,
					parameters.AllKeys.Select(key => new XElement(key, parameters[key] ?? string.Empty))))));
			var request = new HttpRequestMessage(HttpMethod.Post, _url)
			{
				Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
			};
			request.Headers.Add("SOAPAction", methodName);

			string responseText;
			// The send and receive timeouts together bound the whole request.
			using (var cancel = new CancellationTokenSource(Math.Max(sendTimeout, 0) + Math.Max(receiveTimeout, 0)))
			{
				// Example: Logout's 5000 and 5000 allow 10 seconds in all. A negative timeout
				// counts as 0.
				try
				{
					var response = _httpClient.SendAsync(request, cancel.Token).ConfigureAwait(false).GetAwaiter().GetResult();
					// The status code is not checked, because a SOAP 1.1 fault normally comes with
					// HTTP 500 and its body must still be parsed below.
					responseText = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
				}
				catch (OperationCanceledException x)
				{
					throw new WSException("The request to " + _url + " timed out.", DateTime.Now, null, x);
				}
				catch (HttpRequestException x)
				{
					throw new WSException(x.Message, DateTime.Now, null, x);
				}
			}

			// A response that is not XML makes XDocument.Parse throw an exception that is not
			// wrapped. A missing Body leaves body null, so the fault check is skipped and the
			// missing response raises WSException.
			var body = XDocument.Parse(responseText).Root.Element(soapNs + "Body");
			var fault = body?.Element(soapNs + "Fault");
			if (fault != null)
			{
				// Fault children are looked up without a namespace, as SOAP 1.1 writes them.
				// faultstring serves as the message and is also passed as its own argument.
				string faultString = (string)fault.Element("faultstring");
				throw new WSException(faultString, DateTime.Now, null, (string)fault.Element("faultcode"),
					(string)fault.Element("faultactor"), faultString, null, null, null, null, null);
			}

			var result = new NameValueCollection();
			// The response element is matched by local name only, in any namespace; for example,
			// Login expects LoginResponse. Each child is added under its local name with its text
			// content.
			var methodResponse = body?.Elements().FirstOrDefault(e => e.Name.LocalName == methodName + "Response");
			if (methodResponse == null)
				throw new WSException("Invalid response of " + methodName, DateTime.Now, null);
			foreach (var element in methodResponse.Elements())
				result.Add(element.Name.LocalName, element.Value);
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			_httpClient?.Dispose();
			_httpClient = null;
		}
	}
}
