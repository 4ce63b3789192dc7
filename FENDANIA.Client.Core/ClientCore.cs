/*
 * Connects a client to a FENDANIA server and exchanges XML commands with it over one of two
 * connectors, picked by whether the address starts with "http". Connect logs in or reconnects with
 * a ticket, then runs connection setup and loads UI texts. ExecuteCommand wraps each request's
 * data in a FENDANIA.Communication element with a header, sends it through the connector and
 * parses the reply into the same CommandRequest. It also keeps running timing averages that
 * PingToServer reports back. SaveState and LoadAppState write and read a small XML file with the
 * server address, login and session ticket, so a later start can reconnect to the same session.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using FENDANIA.Connect;

namespace FENDANIA.Client.Core
{
  public class ClientCore : ClientCoreBase
  {
    /// <summary>
    /// Counter for the RequestID header value; ExecuteCommand increments it before each request and
    /// Connect resets it to 0.
    /// </summary>
    private uint FRequestID;
    /// <summary>
    /// Running average of the CallDuration part of each response; it is smoothed by halving in
    /// ExecuteCommand and sent by PingToServer.
    /// </summary>
    private int FCallDurationAvg;
    private int FPrepareDurationAvg;
    /// <summary>
    /// Active connector; it is set by Connect, and Disconnect disposes it and sets it to null.
    /// </summary>
    private ConnectorBase wsQI;
    protected string _serverAddress;
    protected string _login;
    protected string _password;

    /// <summary>
    /// One shared instance is reused for every ChangeCommunicate event, so handlers that keep it
    /// will see its type and data overwritten by the next send, receive or error.
    /// </summary>
    public CommEventArgs commArgs = new CommEventArgs(CommType.ctSend, "");

    /// <summary>
    /// Sent as the Protocol header and checked when an Error element is parsed; with the value 3,
    /// the protocol 2+ branch there is taken.
    /// </summary>
    public byte ProtocolVersion { get; } = 3;

    public string SessionID => wsQI?.Ticket;

    public event ChangeCommunicationHandler ChangeCommunicate;

    /// <summary>
    /// Skutecny stav serverove Release verze aplikace v porovnani s lokalni verzi klienta
    /// </summary>
    /// <value>
    /// True pokud je ServerRelease zname, ClientRelease zname a tyto verze si odlisne
    /// </value>
    public bool UpdateAvailable
    {
      get
      {
        // The release strings are compared only when connected and both are known. Otherwise the
        // property is false.
        bool result = IsConnected && !string.IsNullOrEmpty(ServerRelease) && !string.IsNullOrEmpty(ClientRelease);
        if (result)
          result = ServerRelease != ClientRelease.Substring(0, ClientRelease.LastIndexOf("."));
        return result;
      }
    }

    public ClientCore(string application, string clientRelease)
      : base(application, clientRelease)
    {
    }

    /// <summary>
    /// A non-empty ticket makes the connector resume an existing session instead of logging in
    /// again. LoadAppState uses this to restore a saved session.
    /// </summary>
    public override void Connect(string serverAddress, string login, string password, string ticket = null)
    {
      if (IsConnected)
        Disconnect();

      _serverAddress = serverAddress;
      _login = login;
      _password = password;

      // A null address does not match here and so gets the non-HTTP connector.
      if (serverAddress?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true)
      {
        wsQI = new WSConnector();

        // Each connector setting is applied only when the config entry is non-empty, and
        // StringToBoolean throws on any value other than true, false, 1 or 0.
        if (!string.IsNullOrEmpty((string)Config["AcceptAllHttpsCertificates"]))
          wsQI.AcceptAllHttpsCertificates = Extensions.StringToBoolean((string)Config["AcceptAllHttpsCertificates"]);
      }
      else
      {
        wsQI = new ICCMConnector();

        if (!string.IsNullOrEmpty((string)Config["UseEncryption"]))
          wsQI.UseEncryption = Extensions.StringToBoolean((string)Config["UseEncryption"]);
      }

      try
      {
        wsQI.SetLicense("<license-key>");

        if (string.IsNullOrEmpty(ticket))
          wsQI.Login(serverAddress, login, password);
        else
          wsQI.Reconnect(ticket, serverAddress, login, password);

        // Connected status depends only on whether the connector produced a ticket; a login that
        // returns none leaves IsConnected false without throwing.
        IsConnected = !string.IsNullOrEmpty(SessionID);
      }
      catch (Exception e)
      {
        WriteToLog(e.ToString());
        throw e;
      }

      // Request numbering and timing averages restart for every new connection.
      FRequestID = 0;
      FPrepareDurationAvg = 0;
      FCallDurationAvg = 0;

      // If setup or text loading fails, the new session is closed again, so the caller never sees
      // a half-initialised connected client.
      try
      {
        ConnectionInit();
        LoadUITexts();
      }
      catch (Exception e)
      {
        Disconnect();
        throw e;
      }

      base.Connect(serverAddress, login, password, ticket);
    }

    public Task ConnectAsync(string serverAddress, string login, string password)
    {
      return Task.Run(() => Connect(serverAddress, login, password));
    }

    public override void Disconnect()
    {
      // Pinging is stopped before teardown, even when the client is not connected.
      pingTimer.Enable = false;

      if (IsConnected)
      {
        try
        {
          // The server is told to release the connection first. Any error from that call is
          // ignored, so logout and disposal in finally still run.
          GetCallServer("ConnectionDispose", true).CallServer();
        }
        catch { }
        finally
        {
          wsQI.Logout();
          wsQI.Dispose();
          wsQI = null;
          IsConnected = false;
        }

        base.Disconnect();
      }
    }

    public Task DisconnectAsync()
    {
      return Task.Run(() => Disconnect());
    }

    private string GetRequestXML(CommandRequest cmd)
    {
      StringWriter stringWriter = new StringWriter();

      // The request data is written inside a single FENDANIA.Communication root element;
      // ExecuteCommand expects the reply to use the same root.
      XmlTextWriter writer = new XmlTextWriter(stringWriter) { Formatting = Formatting.Indented };

      writer.WriteStartElement("FENDANIA.Communication");
      cmd.Data.ToXml(writer, xmlObjectPart);
      writer.WriteEndElement();

      return stringWriter.ToString();
    }

    /// <summary>
    ///  Zavolani akce na serveru
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns>
    /// Odpoved serveru
    /// </returns>
    public override CommandResponse ExecuteCommand(CommandRequest cmd)
    {
      string requestXML = "";
      string responseXML = "";
      try
      {
        // The ping timer stays off while a command is in flight. It is turned back on only in the
        // finally around the network call, so the not-connected throw below leaves it disabled.
        pingTimer.Enable = false;

        if (!IsConnected)
          throw new ConnectServerException("Client is not connected to server.");

        FRequestID++;
        uint lPID = FRequestID;

        // The header replaces any existing Header entry in cmd.Data, so a request reused for a
        // second call gets a fresh RequestID and the current ticket.
        cmd.Data["Header"] = new ParamList
        {
          ["ServerID"] = ServerID,
          ["Protocol"] = ProtocolVersion.ToString(),
          ["ClientID"] = ClientID,
          ["Application"] = Application,
          ["Release"] = ClientRelease,
          ["SessionID"] = wsQI.Ticket,
          ["RequestID"] = lPID.ToString()
        };

        requestXML = GetRequestXML(cmd);

        commArgs.commType = CommType.ctSend;
        commArgs.data = requestXML;
        OnChangeCommunication(this, commArgs);

        try
        {
          DateTime lStartTime = DateTime.Now;
          // SystemCall requests go to a different server method, and the reply is read from the
          // value named method plus "Result".
          string lMethodName = cmd.SystemCall ? "WMSCallSystem" : "WMSCall";
          responseXML = wsQI.CallWS(lMethodName, new NameValueCollection { { "ExtAppID", ClientID }, { "xmlInput", requestXML } }, cmd.SendTimeout, cmd.ReceiveTimeout)[lMethodName + "Result"];
          cmd.Response.TotalDuration = (int)(DateTime.Now - lStartTime).TotalMilliseconds;
        }
        catch (Exception e)
        {
          // The wrapped error carries ClientID, SessionID and RequestID, so the failing call can
          // be matched to server-side records.
          StringBuilder lErrorBuilder = new StringBuilder()
            .AppendLine("There was an error communicating with the server:")
            .AppendLine("");
          if (ClientID != null)
            lErrorBuilder.AppendLine("ClientID: " + ClientID);
          if (wsQI.Ticket != null)
            lErrorBuilder.AppendLine("SessionID: " + wsQI.Ticket);
          lErrorBuilder
            .AppendLine("RequestID: " + lPID.ToString())
            .AppendLine("")
            .AppendLine(e.Message)
            .AppendLine(e.StackTrace);
          string lErrorMessage = lErrorBuilder.ToString();

          CallServerException lException = new CallServerException(lErrorMessage, e);

          commArgs.commType = CommType.ctError;
          commArgs.data = lException.Message;
          OnChangeCommunication(this, commArgs);

          throw lException;
        }
        finally
        {
          pingTimer.Enable = true;
        }

        commArgs.commType = CommType.ctReceive;
        commArgs.data = responseXML;
        OnChangeCommunication(this, commArgs);

        XmlTextReader lReader = new XmlTextReader(new StringReader(responseXML));

        try
        {
          if (!lReader.IsStartElement("FENDANIA.Communication"))
            throw new CommandException("Incorrect server response");

          // The response's own parameter list is placed into cmd.Data under Response before the
          // reply is read into cmd.Data.
          cmd.Data["Response"] = cmd.Response.FParams;

          while (lReader.Read())
          {
            // Only object parts directly under the root, at depth 1, are merged into cmd.Data;
            // deeper ones are read as part of their parent.
            if (lReader.NodeType == XmlNodeType.Element && lReader.Name == xmlObjectPart.Element && lReader.Depth == 1)
              cmd.Data.ReadFromXml(lReader, xmlObjectPart);

            // When the caller named a response element, only that element's outer XML is kept as
            // the raw response. Otherwise the whole reply is kept (see below).
            if (lReader.NodeType == XmlNodeType.Element && !string.IsNullOrEmpty(cmd.ResponseElementName) && lReader.Name == cmd.ResponseElementName)
              cmd.Response.RAWXmlString = lReader.ReadOuterXml();

            if (lReader.NodeType == XmlNodeType.Element && lReader.Name == "Error")
            {
              // For protocol 2 and later, the error text sits in a Message child, so the reader
              // moves there before reading the element's text.
              if (ProtocolVersion >= 2)
                lReader.ReadToFollowing("Message");

              throw new CommandException(lReader.ReadElementString());
            }

            if (lReader.NodeType == XmlNodeType.Element && lReader.Name == "Response" && lReader.Depth == 1)
              cmd.Response.Command = lReader.GetAttribute("Command");
          }

          // A server error can also arrive as a parsed Error parameter list rather than a raw
          // Error element; both paths raise CommandException.
          ParamList lExceptionParams = cmd.Data.ParamListByName("Error", false);
          if (lExceptionParams != null)
            throw new CommandException(lExceptionParams.GetParam("Message"));

          ParamList lDI = cmd.Data.ParamListByName("DebugInfo", false);
          if (lDI != null)
          {
            // Int32.Parse throws on a non-numeric value; that exception is not a CommandException,
            // so the outer catch logs the full request and response XML.
            cmd.Response.PrepareDuration = Int32.Parse(lDI.GetParam("PrepareTime"));
            cmd.Response.ProcessDuration = Int32.Parse(lDI.GetParam("ProcessTime"));
          }

          if (string.IsNullOrEmpty(cmd.ResponseElementName))
            cmd.Response.RAWXmlString = responseXML;

          // The network part is what is left after server time. For example, a total of 250 ms
          // with 40 ms prepare and 150 ms process gives 60 ms.
          cmd.Response.CallDuration = cmd.Response.TotalDuration - cmd.Response.PrepareDuration - cmd.Response.ProcessDuration;

          FCallDurationAvg += cmd.Response.CallDuration;
          FPrepareDurationAvg += cmd.Response.PrepareDuration;

          // This is a halving average, not a true mean. For call times of 40, 60 and 20, the
          // values go 40, then (40+60)/2=50, then (50+20)/2=35. The first request skips halving
          // because FRequestID is then 1.
          if (FRequestID > 1)
          {
            FCallDurationAvg = FCallDurationAvg / 2;
            FPrepareDurationAvg = FPrepareDurationAvg / 2;
          }
        }
        finally
        {
          lReader.Close();
        }

        return cmd.Response;
      }
      catch (CommandException e)
      {
        throw e;
      }
      catch (Exception e)
      {
        WriteToLog("XMLRequest:\n" + requestXML + "\n\nXMLResponse:\n" + responseXML + "\n\nException:\n" + e.ToString());
        throw;
      }
    }

    protected virtual void OnChangeCommunication(object sender, CommEventArgs e)
    {
      ChangeCommunicate?.Invoke(sender, e);
    }

    public override void PingToServer(object sender)
    {
      try
      {
        CommandRequest cmd = GetCallServer("Ping", true);
        // The ping reports this client's smoothed timings to the server and waits at most 10
        // seconds. Any failure is swallowed, so the caller never sees a failed ping.
        cmd.Data["DebugInfo"] = new ParamList { { "PrepareTimeAvg", FPrepareDurationAvg.ToString() }, { "CallTimeAvg", FCallDurationAvg.ToString() } };
        cmd.ReceiveTimeout = 10000;
        cmd.CallServer();
      }
      catch { }
    }


    public bool DownloadRelease()
    {
      CommandRequest cmd = GetCallServer("GetReinstall", true);

      // Ziskani scriptu pro instalaci noveho release
      cmd.SetParam("OS", SystemInfo.OSType);
      cmd.SetParam("OSRelease", SystemInfo.OSRelease);
      cmd.SetParam("Device", SystemInfo.DeviceType);
      cmd.SetParam("DeviceRelease", SystemInfo.DeviceRelease);
      cmd.SetParam("Application", Application);
      cmd.SetParam("Release", ServerRelease);

      // The reinstall call is allowed up to 120 seconds because the reply carries the install
      // files.
      cmd.ReceiveTimeout = 120000;
      cmd.CallServer();

      string lScriptFile = cmd.Response.GetParam("ScriptFile");
      // The Content parameter gives the name of the cmd.Data entry that holds the files; the cast
      // throws if that entry is not a ParamList.
      ParamList lScriptContent = (ParamList)cmd.Data[cmd.Response.GetParam("Content")];

      // Returns false when the reply lacks a script name or content, or when saving the files
      // fails. Otherwise it returns the result of running the prepare script.
      if (!string.IsNullOrEmpty(lScriptFile) && lScriptContent != null)
        // Ulozeni instalacnich skriptu
        if (Reinstall.SaveInstallFiles(lScriptContent))
          // Prikaz pro spusteni install scriptu
          return Reinstall.RunPrepareScript(lScriptFile);

      return false;
    }

    public Task<bool> DownloadReleaseAsync()
    {
      return Task.Run(() => DownloadRelease());
    }


    public void LoadAppState()
    {
      string lAppStateFile = GetAppStateFile();

      if (File.Exists(lAppStateFile))
      {
        try
        {
          // A saved session is restored only when not already connected and a SessionID was
          // stored, by calling Connect with that ticket.
          if (!IsConnected)
          {
            using (XmlTextReader lReader = new XmlTextReader(lAppStateFile))
            {
              ParamList lParams = new ParamList();
              while (lReader.Read())
              {
                if (lReader.NodeType == XmlNodeType.Element && lReader.Name == xmlObjectPart.Element && lReader.Depth == 1)
                  lParams.ReadFromXml(lReader, xmlObjectPart);
              }

              ParamList lConn = lParams.ParamListByName("ConnectionState", true);
              if (!string.IsNullOrEmpty(lConn.GetParam("SessionID")))
                Connect(lConn.GetParam("ServerAddress"), lConn.GetParam("LoginName"), lConn.GetParam("Password"), lConn.GetParam("SessionID"));
            }
          }
        }
        catch { /* Pokud se nepodari nacist predchozi stav, neovlivni to cinnost klienta */ }
        finally
        {
          // The state file is deleted after any load attempt, successful or not, so a stored
          // session is used at most once.
          try
          {
            File.Delete(lAppStateFile);
          }
          catch { /* Pokud se nepodari soubor smazat, neovlivni to cinnost klienta */ }
        }
      }
    }

    public void SaveState()
    {
      string lAppStateFile = GetAppStateFile();
      // The file is written only while connected; a disconnected save removes any old file
      // instead.
      if (IsConnected)
      {
        using (XmlTextWriter lWriter = new XmlTextWriter(lAppStateFile, Encoding.UTF8) { Formatting = Formatting.Indented })
        {
          ParamList lParams = new ParamList();
          ParamList lConn = lParams.ParamListByName("ConnectionState", true);

          lConn.SetParam("ServerAddress", _serverAddress);
          lConn.SetParam("LoginName", _login);
          lConn.SetParam("SessionID", SessionID);

          // The root element is named after the Application value, and the connection values sit
          // in a ConnectionState list under it, which LoadAppState reads back.
          lWriter.WriteStartElement(Application);
          lParams.ToXml(lWriter, xmlObjectPart);
          lWriter.WriteEndElement();
        }
      }
      else
      {
        if (File.Exists(lAppStateFile))
        {
          try
          {
            File.Delete(lAppStateFile);
          }
          catch { /* Pokud se nepodari soubor smazat, neovlivni to cinnost klienta */ }
        }
      }
    }

  }

  /// <summary>
  /// Raised for server-reported errors and malformed replies; ExecuteCommand rethrows it without
  /// logging.
  /// </summary>
  public class CommandException : Exception
  {
    public CommandException() : base() { }
    public CommandException(string message) : base(message) { }
  }
}
