/*
 * Holds a server client's identity, local configuration, UI texts and barcode routing, and leaves
 * the UI, command and ping operations as virtual members that throw NotImplementedException unless
 * a derived class overrides them. The constructor fills default UI texts, creates a ping timer
 * bound to PingToServer and loads the configuration XML from the local application-data folder.
 * ConnectionInit fills the identity properties from a server reply, and SaveConfiguration writes
 * ClientID back to the file. InvokeStep reads invoke data to run a function or task, then applies
 * follow-up actions to the function that started it. Scans from the attached barcode reader go to
 * CurrentFunction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using FENDANIA.Connect;
using FENDANIA.Client.Core.BarCode;

namespace FENDANIA.Client.Core
{
    public class ClientCoreBase : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the constructor with PingToServer as its callback and set to null by Dispose.
        /// </summary>
        protected TimerHelper pingTimer;
        public string Application { get; }
        public string ClientRelease { get; }
        /// <summary>
        /// Has no storage of its own; it reads and writes the timer's Period directly.
        /// </summary>
        public int PingTimeout
        {
            get { return pingTimer.Period; }
            set { pingTimer.Period = value; }
        }
        public event ServerConnectionEventHandler Connected;
        public event ServerConnectionEventHandler Disconnected;
        private bool isConnected = false;

        public bool IsConnected
        {
            get => isConnected;
            // Going through SetPropertyValue means PropertyChanged fires only when the value
            // actually changes.
            protected set => SetPropertyValue(ref isConnected, value);
        }

        /// <summary>
        /// The same instance is passed to ReadFromXml and ToXml, so the object elements that
        /// LoadConfiguration reads match the ones SaveConfiguration writes.
        /// </summary>
        protected XmlObjectPart xmlObjectPart = new XmlObjectPart("Object", "Name", "Type", "Reset", "Item", "Key");
        /// <summary>
        /// Filled from Config by LoadConfiguration, replaced by the server value in ConnectionInit,
        /// and copied back into Config by SaveConfiguration.
        /// </summary>
        public string ClientID { get; private set; } = string.Empty;
        public string ServerID { get; private set; } = string.Empty;
        public string ServerRelease { get; private set; } = string.Empty;
        public string UserName { get; private set; } = string.Empty;
        public string CompanyName { get; private set; } = string.Empty;
        public string CompanyRegNo { get; private set; } = string.Empty;
        public ParamList Config { get; } = new ParamList();
        public ParamList GlobalVars { get; } = new ParamList();
        public ParamList UITexts { get; } = new ParamList();

        /// <summary>
        /// The order matters: the virtual SetDefaultUITexts runs before Application, ClientRelease
        /// and the timer are assigned. LoadConfiguration runs last because the configuration file
        /// name is built from Application.
        /// </summary>
        public ClientCoreBase(string application, string clientRelease)
        {
            SetDefaultUITexts();
            Application = application;
            ClientRelease = clientRelease;
            pingTimer = new TimerHelper(PingToServer);
            LoadConfiguration();
        }

        /// <summary>
        /// The base version ignores every argument and only raises Connected. It does not change
        /// IsConnected.
        /// </summary>
        public virtual void Connect(string serverAddress, string login, string password, string ticket = null)
        {
            Connected?.Invoke(this, new EventArgs());
        }

        public virtual void Disconnect()
        {
            Disconnected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Callback of pingTimer, so it runs on the timer's schedule once the timer is started.
        /// </summary>
        public virtual void PingToServer(object sender)
        {
            throw new NotImplementedException();
        }

        public virtual CommandResponse ExecuteCommand(CommandRequest cmd)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each overload wraps a CommandRequest constructor and passes this client as its owner.
        /// </summary>
        public CommandRequest GetCallServer(string command, bool systemCall)
        {
            return new CommandRequest(this, command, systemCall);
        }

        public CommandRequest GetCallServer(string command, TaskProcessing task, FunctionBase function)
        {
            return new CommandRequest(this, command, task, function);
        }

        public CommandRequest GetCallServer(string command, TaskProcessing task, FunctionBase function, DataRow mainDataRow)
        {
            return new CommandRequest(this, command, task, function, mainDataRow);
        }

        /// <summary>
        /// Sends a system command identifying the machine, then reads six values from the response.
        /// Any ClientID loaded from the configuration file is replaced by the server's value.
        /// </summary>
        protected void ConnectionInit()
        {
            CommandRequest cmd = GetCallServer("ConnectionInit", true);
            cmd.SetParam("UID", SystemInfo.MACAddress);
            cmd.SetParam("OS", SystemInfo.OSType);
            cmd.SetParam("OSRelease", SystemInfo.OSRelease);
            cmd.CallServer();
            ClientID = cmd.Response.GetParam("ClientID");
            ServerID = cmd.Response.GetParam("ServerID");
            ServerRelease = cmd.Response.GetParam("Release");
            UserName = cmd.Response.GetParam("UserName");
            CompanyName = cmd.Response.GetParam("CompanyName");
            CompanyRegNo = cmd.Response.GetParam("CompanyRegNo");
        }

        public void LoadUITexts()
        {
            // The server's parameter list is copied into the same UITexts list that
            // SetDefaultUITexts filled.
            GetCallServer("LoadUITexts", true).CallServer().FParams.CopyDataToParamList(UITexts);
        }

        /// <summary>
        /// The steps run in order: optional confirmation, the Invoke action, then follow-up actions
        /// on initFunction. The result starts as None. For example, with Confirmation="Delete?" and
        /// a non-null initFunction, a declined prompt returns Abort before anything is invoked.
        /// Without initFunction, the confirmation is skipped entirely.
        /// </summary>
        public async Task<FunctionResult> InvokeStep(ParamList invokeData, ParamList responseData, FunctionBase initFunction, TaskProcessing initTask)
        {
            FunctionResult functionResult = FunctionResult.None;

            if (!string.IsNullOrEmpty(invokeData.GetParam("Confirmation")) && initFunction != null)
            {
                if (!await ShowConfirmation(invokeData.GetParam("Confirmation")))
                {
                    return FunctionResult.Abort;
                }
                else
                {
                    // If the user confirms and Invoke is empty, the method returns Next rather
                    // than None.
                    functionResult = FunctionResult.Next;
                }
            }

            switch (invokeData.GetParam("Invoke"))
            {
                // An empty or missing Invoke means there is no action, but the follow-up actions
                // below still apply.
                case "":
                case null:
                    break;
                case "Function":
                    // Looks up the function by Name and gives it the response sub-list named by
                    // Data. The result of Execute becomes the return value.
                    functionResult = await FunctionBase.GetFunction(this, invokeData.GetParam("Name"), initFunction, responseData.ParamListByName(invokeData.GetParam("Data"), false), initTask).Execute();
                    break;
                case "NewTask":
                    // TaskData serves both as the name of the response sub-list holding the task's
                    // data and as the second constructor argument.
                    TaskProcessing nt = new TaskProcessing(this, responseData.ParamListByName(invokeData.GetParam("TaskData"), false), invokeData.GetParam("TaskData"), initFunction);
                    functionResult = await nt.Invoke(responseData, initFunction);
                    // Data is copied only after a NewTask that returned Next and declared a
                    // CopyData spec. The spec uses ";" separators and can refer to "InitFunction"
                    // and "Task". InitFunction data is null when there is no initFunction.
                    if (functionResult == FunctionResult.Next && !string.IsNullOrEmpty(nt.CopyData))
                    {
                        new ParamList()
                        {
                            { "InitFunction", initFunction?.Data},
                            { "Task", nt.Data}
                        }.CopyData(nt.CopyData, ";");
                    }
                    // Sets RefreshFunction on the caller's invokeData, so the block below reloads
                    // initFunction even if the server did not ask for it.
                    if (nt.RefreshInitFunction)
                    {
                        invokeData.SetParam("RefreshFunction", "1");
                    }

                    break;
                case "Task":
                    // Runs an existing task, found as the Owner of the named response sub-list. An
                    // owner that is not a TaskProcessing raises the exception below, naming the
                    // TaskData value.
                    if (responseData.ParamListByName(invokeData.GetParam("TaskData"), false).Owner is TaskProcessing tp)
                    {
                        functionResult = await tp.Invoke(responseData, initFunction);
                    }
                    else
                    {
                        throw new NullReferenceException("Task data {" + invokeData.GetParam("TaskData") + "} is not found");
                    }
                    break;
                default:
                    // Any Invoke value other than empty, Function, NewTask or Task throws.
                    throw new NotImplementedException("Invoke {" + invokeData.GetParam("Invoke") + "} is not implemented");
            }

            // Follow-up actions apply only when a function started the step. They run in order:
            // message, result, barcode reset, reload.
            if (initFunction != null)
            {
                if (!string.IsNullOrEmpty(invokeData.GetParam("ResultMessage")))
                {
                    await ShowMessage(invokeData.GetParam("ResultMessage"));
                }
                if (!string.IsNullOrEmpty(invokeData.GetParam("FunctionResult")))
                {
                    // The value is parsed as a byte and cast, so "2" becomes (FunctionResult)2.
                    // Non-numeric text or values above 255 make byte.Parse throw. This changes
                    // initFunction's result, not the value this method returns.
                    initFunction.FunctionResult = (FunctionResult)(byte.Parse(invokeData.GetParam("FunctionResult")));
                }
                if (invokeData.GetParam("ResetBarCode").StringToBoolean())
                {
                    initFunction.BarCodeDisplay = string.Empty;
                }
                if (invokeData.GetParam("RefreshFunction").StringToBoolean())
                {
                    // Reloading comes last, so it sees the result and barcode changes made above.
                    await initFunction.LoadFunctionData(LoadDataMode.Reload);
                }
            }

            return functionResult;
        }

        /// <summary>
        /// Scans are dropped when no CurrentFunction is set.
        /// </summary>
        public void OnReadBarCode(object sender, ReadBarCodeArgs barCodeData)
        {
            CurrentFunction?.ReadBarCode(barCodeData);
        }

        private IBarCodeReader barCodeReader;
        public IBarCodeReader BarCodeReader
        {
            get { return barCodeReader; }
            // A non-null reader gets OnReadBarCode attached, which routes scans to
            // CurrentFunction; the reader it replaces is detached.
            set
            {
                if (barCodeReader != null)
                {
                    barCodeReader.OnReadBarCode -= OnReadBarCode;
                }

                barCodeReader = value;

                if (barCodeReader != null)
                {
                    barCodeReader.OnReadBarCode += OnReadBarCode;
                }
            }
        }

        /// <summary>
        /// All three files live in the local application-data folder, named after Application. For
        /// example, Application "Wms" gives Wms.config, Wms.state and Wms.log.
        /// </summary>
        protected string GetApplicationDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        protected string GetConfigurationFile()
        {
            return Path.Combine(GetApplicationDataPath(), string.Format("{0}.config", Application));
        }

        protected string GetAppStateFile()
        {
            return Path.Combine(GetApplicationDataPath(), string.Format("{0}.state", Application));
        }

        protected string GetLogFile()
        {
            return Path.Combine(GetApplicationDataPath(), string.Format("{0}.log", Application));
        }

        /// <summary>
        /// Does nothing when the file is missing, so Config keeps whatever it already holds. Two
        /// depth-1 formats are read: object elements parsed through xmlObjectPart into the
        /// "AppSettings" list, which is Config itself, and an appSettings section of add elements
        /// with key and value attributes.
        /// </summary>
        public void LoadConfiguration()
        {
            string cfgFileName = GetConfigurationFile();

            if (File.Exists(cfgFileName))
            {
                // DTDs are ignored and no resolver is set, so no external entities or documents
                // are fetched while reading.
                using (XmlTextReader reader = new XmlTextReader(cfgFileName) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })
                {
                    ParamList p = new ParamList() { { "AppSettings", Config } };
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == xmlObjectPart.Element && reader.Depth == 1)
                        {
                            p.ReadFromXml(reader, xmlObjectPart);
                        }
                        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "appSettings" && reader.Depth == 1)
                        {
                            // Consumes the children at depth 2. The first node outside that depth,
                            // normally the closing appSettings tag, ends this loop, and the outer
                            // loop continues from there.
                            while (reader.Read() && reader.Depth == 2)
                            {
                                if (reader.NodeType == XmlNodeType.Element && reader.Name == "add" && reader.Depth == 2)
                                {
                                    Config.Add(reader.GetAttribute("key"), reader.GetAttribute("value"));
                                }
                            }
                        }
                    }

                    // Runs after the whole file is read, so ClientID comes from whichever format
                    // supplied it.
                    ClientID = Config.GetParam("ClientID");
                }
            }
        }

        /// <summary>
        /// Replaces the whole file. The root element is named after Application, and only the
        /// object-element format is written, so entries read from an appSettings section come back
        /// in that format.
        /// </summary>
        public void SaveConfiguration()
        {
            Config.SetParam("ClientID", ClientID);
            using (XmlTextWriter writer = new XmlTextWriter(GetConfigurationFile(), Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartElement(Application);
                new ParamList { { "AppSettings", Config } }.ToXml(writer, xmlObjectPart);
                writer.WriteEndElement();
            }
        }

        public string GetAppLog()
        {
            // Returns an empty string when no log file exists yet.
            string logText = string.Empty;
            string logFileName = GetLogFile();

            if (File.Exists(logFileName))
            {
                logText = File.ReadAllText(logFileName);
            }

            return logText;
        }

        /// <summary>
        /// Appends a block of a timestamp line, the text and a blank line. Any exception is
        /// discarded, so a failed write never reaches the caller.
        /// </summary>
        public void WriteToLog(string logText)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(GetLogFile(), true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " *****************");
                    sw.WriteLine(logText);
                    sw.WriteLine();
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual ICommandExt CreateICommand(Action execute, Func<bool> canExecute)
        {
            throw new NotImplementedException();
        }

        public virtual ICommandExt CreateICommand(Action<object> execute, Func<object, bool> canExecute)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A plain field with no PropertyChanged notification. It decides where barcode scans go.
        /// </summary>
        private FunctionBase currentFunction = null;
        public FunctionBase CurrentFunction
        {
            get { return currentFunction; }
            set { currentFunction = value; }
        }

        public virtual void ShowFunctionView(IFunctionView functionView)
        {
            throw new NotImplementedException();
        }

        public virtual void HideFunctionView(IFunctionView functionView)
        {
            throw new NotImplementedException();
        }

        public virtual Task ShowMessage(string message)
        {
            throw new NotImplementedException();
        }

        public virtual Task ShowErrorMessage(string message)
        {
            throw new NotImplementedException();
        }

        public virtual Task<bool> ShowConfirmation(string message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unwraps one level of TargetInvocationException so the message shown is the inner
        /// exception's. Showing it depends on an overridden ShowErrorMessage.
        /// </summary>
        public Task ShowExceptionMessage(Exception ex)
        {
            return ShowErrorMessage((ex is TargetInvocationException ? ex.InnerException : ex).Message);
        }

        public virtual IFunctionView GetFunctionView(FunctionBase function)
        {
            throw new NotImplementedException();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer. Returns false and raises nothing when the
        /// value is unchanged; otherwise it stores the value, raises PropertyChanged with the
        /// caller's name and returns true.
        /// </summary>
        protected bool SetPropertyValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private bool disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first. Disposing raises Disconnected through
            // Disconnect, detaches the barcode reader and releases the ping timer.
            if (!disposed)
            {
                if (disposing)
                {
                    Disconnect();
                    BarCodeReader = null;
                    pingTimer?.Dispose();
                    pingTimer = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            // Routes to the virtual Dispose(bool) so derived classes can add their own cleanup.
            Dispose(true);
        }

        /// <summary>
        /// Called from the constructor. It picks Czech texts when the current culture's two-letter
        /// language is "cs" and English for any other; AppCaption is the same in both.
        /// </summary>
        protected virtual void SetDefaultUITexts()
        {
            UITexts["AppCaption"] = "FENDANIA WMS";
            switch (CultureInfo.CurrentCulture.TwoLetterISOLanguageName)
            {
                case "cs":
                    UITexts["InformationDialogCaption"] = "Informace";
                    UITexts["ConfirmationDialogCaption"] = "Potvrzení";
                    UITexts["ErrorDialogCaption"] = "Chyba";
                    UITexts["Yes"] = "Ano";
                    UITexts["No"] = "Ne";
                    UITexts["OK"] = "OK";
                    UITexts["MainMenu"] = "Menu";
                    UITexts["AboutApp"] = "O aplikaci";
                    UITexts["ExitApp"] = "Ukončit";
                    UITexts["Login"] = "Přihlašovací jméno";
                    UITexts["Password"] = "Heslo";
                    UITexts["LoginButton"] = "Přihlásit";
                    UITexts["LoginProgressText"] = "Probíhá přihlášení";
                    UITexts["LogoutProgressText"] = "Probíhá odhlášení";
                    UITexts["ConfigParamNotFound"] = "V konfiguračním souboru není definován parametr \"{0}\"";
                    UITexts["LoginNotFound"] = "Nejdříve zadejte přihlašovací údaje";
                    UITexts["ExitDialog"] = "Opravdu chcete ukončit aplikaci?";
                    break;
                default:
                    UITexts["InformationDialogCaption"] = "Information";
                    UITexts["ConfirmationDialogCaption"] = "Confirmation";
                    UITexts["ErrorDialogCaption"] = "Error";
                    UITexts["Yes"] = "Yes";
                    UITexts["No"] = "No";
                    UITexts["OK"] = "OK";
                    UITexts["MainMenu"] = "Menu";
                    UITexts["AboutApp"] = "About application";
                    UITexts["ExitApp"] = "Exit";
                    UITexts["Login"] = "Login name";
                    UITexts["Password"] = "Password";
                    UITexts["LoginButton"] = "Login";
                    UITexts["LoginProgressText"] = "Login progress";
                    UITexts["LogoutProgressText"] = "Logout progress";
                    UITexts["ConfigParamNotFound"] = "No parameter in configuration file \"{0}\"";
                    UITexts["LoginNotFound"] = "Please input login parameters first";
                    UITexts["ExitDialog"] = "Really want to exit application?";
                    break;
            }
        }

    }
}
