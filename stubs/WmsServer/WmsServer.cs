// Stand-in for the FENDANIA WMS server, which can't be had here: ICCM over TCP and the SOAP web
// service over HTTP, both on 127.0.0.1, in front of the small warehouse of warehouse.json, kept
// in memory while it runs. Every answer is computed from that data and the request.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using FENDANIA.Connect;

namespace FENDANIA.Stubs.WmsServer
{
    public class WmsServer : IDisposable
    {
        private const string ItemSeparator = "|$|";
        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly TcpListener _iccm;
        private readonly HttpListener _http;
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<System.Net.Sockets.TcpClient, bool> _clients = new ConcurrentDictionary<System.Net.Sockets.TcpClient, bool>();

        public Warehouse Warehouse { get; }
        public int IccmPort { get; }
        public int HttpPort { get; }
        public string IccmAddress => "127.0.0.1:" + IccmPort;
        public string HttpAddress => "http://127.0.0.1:" + HttpPort + "/wms";

        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        public WmsServer(int iccmPort = 0, int httpPort = 0, string dataFile = null)
        {
            Warehouse = Warehouse.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "warehouse.json"));
            _iccm = new TcpListener(IPAddress.Loopback, iccmPort);
            _iccm.Start();
            IccmPort = ((IPEndPoint)_iccm.LocalEndpoint).Port;
            HttpPort = httpPort != 0 ? httpPort : FreePort();
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            _http.Start();
            Task.Run(AcceptIccm);
            Task.Run(AcceptHttp);
        }

        public bool HasSession(string ticket) => ticket != null && _sessions.ContainsKey(ticket);

        /// <summary>
        /// Ends every open session, as a server restart does.
        /// </summary>
        public void EndSessions() => _sessions.Clear();

        public void Dispose()
        {
            _iccm.Stop();
            _http.Close();
            foreach (var client in _clients.Keys)
                client.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        #region Methods
        private class Fault : Exception
        {
            public Fault(string message) : base(message) { }
        }

        private string CheckUser(string userName, string password)
        {
            if (!Warehouse.Users.Any(u => u.UserName == userName && u.Password == password))
                throw new Fault("Invalid user name or password.");
            return userName;
        }

        private string CheckSession(string ticket)
        {
            if (ticket == null || !_sessions.TryGetValue(ticket, out var user))
                throw new Fault("E#ICCM_T_EXPR# The session has ended or is unknown.");
            return user;
        }

        private NameValueCollection Call(string method, NameValueCollection args, string ticket, string user = null)
        {
            switch (method)
            {
                case "Login":
                    var newTicket = Guid.NewGuid().ToString("N");
                    _sessions[newTicket] = CheckUser(args["UserName"], args["Pwd"]);
                    return new NameValueCollection { { "LoginResult", newTicket } };
                case "Logout":
                    _sessions.TryRemove(args["Ticket"] ?? ticket ?? string.Empty, out _);
                    return new NameValueCollection { { "LogoutResult", "OK" } };
                case "Ping":
                    CheckSession(args["Ticket"] ?? ticket);
                    return new NameValueCollection { { "PingResult", "OK" } };
                case "WMSCall":
                case "WMSCallSystem":
                    var sessionTicket = args["Ticket"] ?? ticket;
                    var result = Warehouse.Process(user ?? CheckSession(sessionTicket), args["xmlInput"], out var endSession);
                    if (endSession && sessionTicket != null)
                        _sessions.TryRemove(sessionTicket, out _);
                    return new NameValueCollection { { method + "Result", result } };
                case "WMSCall_ex":
                case "WMSCallSystem_ex":
                    return Call(method.Substring(0, method.Length - 3), args, null, CheckUser(args["UserName"], args["Pwd"]));
                default:
                    throw new Fault("Unknown method " + method + ".");
            }
        }
        #endregion

        #region ICCM
        private async Task AcceptIccm()
        {
            while (true)
            {
                System.Net.Sockets.TcpClient client;
                try
                {
                    client = await _iccm.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeIccm(client));
            }
        }

        private void ServeIccm(System.Net.Sockets.TcpClient client)
        {
            try
            {
                _clients[client] = true;
                using (client)
                using (var stream = client.GetStream())
                {
                    // Several calls on one kept socket: HELLO, greeting, "QI__" and a Delphi stream each.
                    while (ReadLine(stream) == "HELLO")
                    {
                        var greeting = Encoding.UTF8.GetBytes("ICCM WMS server stand-in\r\n");
                        stream.Write(greeting, 0, greeting.Length);
                        var prefix = new byte[4];
                        stream.ReadExactly(prefix, 0, 4);
                        if (Encoding.UTF8.GetString(prefix) != "QI__")
                            return;
                        var answer = Encoding.UTF8.GetBytes("ICCM\r\n" + HandleIccm(stream.ReadDelphiStreamAsString()));
                        // The whole answer goes out in one write.
                        var buffer = new MemoryStream();
                        buffer.Write(prefix, 0, 4);
                        buffer.WriteAsDelphiStream(answer);
                        stream.Write(buffer.ToArray(), 0, (int)buffer.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                _clients.TryRemove(client, out _);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                line.Append((char)b);
            return b < 0 ? null : line.ToString().TrimEnd('\r');
        }

        private static NameValueCollection Items(string text, string separator)
        {
            var items = new NameValueCollection();
            foreach (var part in text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = part.IndexOf('=');
                if (i > 0)
                    items.Add(part.Substring(0, i), part.Substring(i + 1));
            }
            return items;
        }

        private string HandleIccm(string request)
        {
            try
            {
                if (!request.StartsWith("XEXE "))
                    throw new Fault("Invalid command.");
                var end = request.IndexOf("\r\n", StringComparison.Ordinal);
                var headers = Items(end < 0 ? request.Substring(5) : request.Substring(5, end - 5), " ");
                if (headers["encAction"] != null)
                    throw new Fault("Encrypted requests are not supported by the WMS server stand-in (set UseEncryption=false).");
                if (headers["action"] == "ping")
                {
                    CheckSession(headers["session"]);
                    return "Result=OK";
                }
                var body = Items(end < 0 ? string.Empty : request.Substring(end + 2), ItemSeparator);
                var result = Call(body["Method"], body, headers["Session"]);
                return string.Join(ItemSeparator, result.AllKeys.Select(key => key + "=" + result[key]));
            }
            catch (Exception e)
            {
                return string.Join(ItemSeparator, "$WSError=1", "Message=" + e.Message,
                    "Date=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "Version=" + Warehouse.Release,
                    "FaultCode=Server", "FaultString=" + e.Message);
            }
        }
        #endregion

        #region SOAP
        private async Task AcceptHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _http.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeHttp(context));
            }
        }

        private void ServeHttp(HttpListenerContext context)
        {
            XElement answer;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                var call = XDocument.Parse(text).Root.Element(SoapNs + "Body").Elements().First();
                var args = new NameValueCollection();
                foreach (var parameter in call.Elements())
                    args.Add(parameter.Name.LocalName, parameter.Value);
                var method = call.Name.LocalName;
                var result = Call(method, args, null);
                answer = new XElement(method + "Response", result.AllKeys.Select(key => new XElement(key, result[key])));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                answer = new XElement(SoapNs + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", e.Message),
                    new XElement("faultactor", "WMS server stand-in"));
            }
            var envelope = new XDocument(new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapNs),
                new XElement(SoapNs + "Body", answer)));
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        #endregion
    }
}
