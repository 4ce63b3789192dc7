using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using FENDANIA.Connect.Security;

namespace FENDANIA.Connect
{
    /// <summary>
    /// Base class for all connectors
    /// </summary>
    public abstract class ConnectorBase : IConnector, IDisposable
    {
        #region Protected fields
        protected string _userName;
        protected string _password;
        protected bool _isPinging;
        #endregion
        #region Private fields

        private bool _pingStarted;
        private Timer _pingTimer;
        private bool _isReconnecting;
        private NameValueCollection _licItems;
        private string[] _allowedFunctions;
        private DateTime? _expirationDate;

        #endregion

        #region Abstract methods

        protected abstract void SetAddress(string serverAddress);
        protected abstract string LoginInternal(string serverAddress, string userName, string password);
        protected abstract void LogoutInternal();
        protected abstract NameValueCollection CallWSInternal(string methodName, NameValueCollection parameters,
            int sendTimeout, int receiveTimeout);

        protected abstract NameValueCollection CallWSExInternal(string methodName, string userName,
            string password, NameValueCollection parameters, int sendTimeout, int receiveTimeout);

        protected abstract void SendPingInternal();
        #endregion
        #region Public properties

        /// <summary>
        /// IC Server IP address or DNS Name
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// IC Server Port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Whether to use encryption (must be implemented by connector derived class)
        /// </summary>
        public virtual bool UseEncryption { get; set; }

        /// <summary>
        /// Whether to accept all HTTPS certificates (must be implemented by connector derived class)
        /// </summary>
        public virtual bool AcceptAllHttpsCertificates { get; set; }

        /// <summary>
        /// Timeout in milliseconds for sending request
        /// </summary>
        public int SendTimeout { get; set; } = 30000;

        /// <summary>
        /// Timeout in milliseconds for receiving response
        /// </summary>
        public int ReceiveTimeout { get; set; } = 30000;

        private int _pingTimeout = 60000;

        /// <summary>
        /// Server connection ticket
        /// </summary>
        public string Ticket { get; protected set; }
        #endregion

        protected ConnectorBase(string license, string hostname, int port)
        {
            // An invalid license throws here, before any timer is created.
            SetLicense(license);
            Hostname = hostname;
            Port = port;
            // The timer is created disarmed and is armed by StartPing after a login. Its callback
            // runs on a thread-pool thread.
            _pingTimer = new Timer(SendPing, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region Public methods

        /// <summary>
        /// Login to IC.
        /// If Server connection exists, logout Server and login with new credentials.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <returns>Server ticket</returns>
        public string Login(string userName, string password)
        {
            return Login(null, userName, password);
        }

        /// <summary>
        /// Login to IC.
        /// If Server connection exists, logout Server and login with new credentials.
        /// </summary>
        /// <param name="serverAddress">Server IP address or DNS Name</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <returns>Server ticket</returns>
        public string Login(string serverAddress, string userName, string password)
        {
            // Logout also clears the stored credentials, so only the arguments of this call are
            // used from here on.
            if (IsConnected)
                Logout();

            // An empty address counts as none, so the check below falls back to Hostname. The
            // password may be empty.
            if (string.Empty.Equals(serverAddress))
                serverAddress = null;

            if (string.IsNullOrEmpty(serverAddress ?? Hostname) || string.IsNullOrEmpty(userName))
                throw new Exception("Cannot login - invalid Server, UserName");

            string ticket = LoginInternal(serverAddress, userName, password);
            StartPing();
            return ticket;
        }

        /// <summary>
        /// Reconnect to IC.
        /// Reuse ticket for already existing connection.
        /// </summary>
        /// <param name="ticket">Server ticket</param>
        /// <param name="serverAddress">Server IP address or DNS Name</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        public void Reconnect(string ticket, string serverAddress, string userName, string password)
        {
            // The given ticket is adopted and checked by one immediate ping. If the server reports
            // the session ended, that ping logs in with these credentials. Ping errors are
            // swallowed, so Reconnect reports no failure.
            SetAddress(serverAddress);
            Ticket = ticket;
            _userName = userName;
            _password = password;
            SendPing(null);
        }

        /// <summary>
        /// Logout from IC
        /// </summary>
        public void Logout()
        {
            // Pinging stops first, and the lock waits for a running ping, so the timer cannot use
            // the ticket while it is being cleared. Credentials are cleared even when
            // LogoutInternal throws.
            lock (_syncLock)
            {
                StopPing();
                try
                {
                    if (IsConnected)
                        LogoutInternal();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Ticket = null;
                    _userName = null;
                    _password = null;
                }
            }
        }

        /// <summary>
        /// Consume IC Web service
        /// </summary>
        /// <param name="methodName">Web service name</param>
        /// <param name="parameters">Method parameters</param>
        /// <returns></returns>
        /// <exception cref="WSException">Web service error</exception>
        /// <exception cref="Exception">Client error</exception>
        public NameValueCollection CallWS(string methodName, NameValueCollection parameters)
        {
            return CallWS(methodName, parameters, SendTimeout, ReceiveTimeout);
        }

        /// <summary>
        /// Consume IC Web service
        /// </summary>
        /// <param name="methodName">Web service name</param>
        /// <param name="parameters">Method parameters</param>
        /// <param name="sendTimeout">Milliseconds to wait for sending message.</param>
        /// <param name="receiveTimeout">Milliseconds to wait for receiving response.</param>
        /// <returns></returns>
        /// <exception cref="WSException">Web service error</exception>
        /// <exception cref="Exception">Client error</exception>
        public NameValueCollection CallWS(string methodName, NameValueCollection parameters, int sendTimeout,
            int receiveTimeout)
        {
            CheckIsDisposed();

            // The license is checked before any login, so a disallowed method never opens a
            // session.
            if (!CheckLicense(methodName))
                throw new SecurityException($"Method {methodName} not allowed.");

            // The lock keeps a timer ping, and its re-login, out of this call.
            lock (_syncLock)
            {
                // This uses the stored credentials. After Logout they are null, and Login throws.
                if (!IsConnected)
                    Login(_userName, _password);

                NameValueCollection returnValue = null;
                CallWithReconnect(methodName,
                    () => { returnValue = CallWSInternal(methodName, parameters, sendTimeout, receiveTimeout); });
                return returnValue;
            }
        }

        /// <summary>
        /// Consume IC Web service
        /// </summary>
        /// <param name="methodName">Web service name</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="parameters">Method parameters</param>
        /// <returns></returns>
        /// <exception cref="WSException">Web service error</exception>
        /// <exception cref="Exception">Client error</exception>
        public NameValueCollection CallWSEx(string methodName, string userName, string password,
            NameValueCollection parameters)
        {
            return CallWSEx(methodName, userName, password, parameters, SendTimeout, ReceiveTimeout);
        }

        /// <summary>
        /// Consume IC Web service
        /// </summary>
        /// <param name="methodName">Web service name</param>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <param name="parameters">Method parameters</param>
        /// <param name="sendTimeout">Milliseconds to wait for sending message.</param>
        /// <param name="receiveTimeout">Milliseconds to wait for receiving response.</param>
        /// <returns></returns>
        /// <exception cref="WSException">Web service error</exception>
        /// <exception cref="Exception">Client error</exception>
        public NameValueCollection CallWSEx(string methodName, string userName, string password,
            NameValueCollection parameters, int sendTimeout, int receiveTimeout)
        {
            CheckIsDisposed();

            if (!CheckLicense(methodName))
                throw new SecurityException($"Method {methodName} not allowed.");

            // The credentials are passed with each call; this path uses no ticket, no pinging and
            // no reconnect.
            return CallWSExInternal(methodName, userName, password, parameters, sendTimeout, receiveTimeout);
        }

        /// <summary>
        /// Call IC and reconnect if needed
        /// </summary>
        /// <param name="methodName">Method Name</param>
        /// <param name="call">Callback</param>
        protected void CallWithReconnect(string methodName, ReconnectedCallDelegate call)
        {
            CheckIsDisposed();

            // Pinging is paused for the whole call so the timer cannot send a ping, or start its
            // own re-login, alongside it. The finally below re-arms the timer, which puts the next
            // ping a full PingTimeout after the call ends.
            StopPing();
            try
            {
                var retryCount = 0;
                while (true)
                    try
                    {
                        call();
                        break;
                    }
                    catch (WSException wsException)
                    {
                        // This marker in the message is taken as an ended session: the ticket is
                        // dropped, and any WSException without it is rethrown unchanged.
                        if (wsException.Message.IndexOf("#ICCM_T_EXPR#", StringComparison.InvariantCulture) >= 0)
                        {
                            Ticket = null;
                            // Login and Logout are never retried, so a failing re-login cannot
                            // loop back into itself. Retries also need a stored user name and stop
                            // after ReconnectRetryCount re-logins. With the default of 2, the call
                            // runs at most three times.
                            if (AllowReconnect && !methodName.Equals("Login") &&
                                !methodName.Equals("Logout") && retryCount < ReconnectRetryCount &&
                                !string.IsNullOrEmpty(_userName))
                            {
                                try
                                {
                                    // While this flag is set, the StartPing inside Login does
                                    // nothing, so the timer stays stopped until the outer finally
                                    // restarts it once.
                                    _isReconnecting = true;
                                    Login(_userName, _password);
                                }
                                finally
                                {
                                    _isReconnecting = false;
                                }

                                retryCount++;
                                continue;
                            }
                        }

                        throw;
                    }
            }
            finally
            {
                StartPing();
            }
        }

        /// <summary>
        /// Keep connection to IC when not used.
        /// Pings every PingTimeout miliseconds.
        /// Login automatically when needed.
        /// </summary>
        public bool KeepConnection { get; set; } = true;

        /// <summary>
        /// Allow reconnection when session had ended.
        /// True for server application,
        /// False for component
        /// </summary>
        public bool AllowReconnect { get; set; } = true;

        /// <summary>
        /// Number of unsuccessful retries to reconnect to IC 
        /// </summary>
        public int ReconnectRetryCount { get; set; } = 2;

        /// <summary>
        /// Connection status: true - has ticket, false - no ticket
        /// </summary>
        public virtual bool IsConnected => !string.IsNullOrEmpty(Ticket);

        /// <summary>
        /// Get and set connection ping timeout
        /// </summary>
        public int PingTimeout
        {
            get => _pingTimeout;
            set
            {
                _pingTimeout = value;
                // Only a running timer is rescheduled; a stopped one picks up the new value on the
                // next StartPing.
                if (_pingStarted)
                    _pingTimer?.Change(value, value);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Start server ping
        /// </summary>
        protected void StartPing()
        {
            // An already running timer is left alone, so calling this again does not push its
            // schedule back. Without KeepConnection there is no pinging.
            if (_pingStarted || _isReconnecting || !KeepConnection)
                return;
            _pingTimer?.Change(PingTimeout, PingTimeout);
            _pingStarted = true;
        }

        /// <summary>
        /// Stop server ping
        /// </summary>
        protected void StopPing()
        {
            if (!_pingStarted)
                return;
            _pingStarted = false;
            _pingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Reset server ping (set next check on specified time)
        /// </summary>
        protected void ResetPing()
        {
            StartPing();
        }

        /// <summary>
        /// Callback to server ping
        /// </summary>
        /// <param name="state"></param>
        private void SendPing(object state)
        {
            // Timer ticks can overlap when a ping takes longer than PingTimeout; a tick that
            // arrives while a ping or a call is still running is skipped.
            if (_isPinging || !Monitor.TryEnter(_syncLock))
                return;
            try
            {
                // A tick left over from before Logout finds neither a session nor a user, and
                // neither pings nor arms the timer again.
                if (!IsConnected && string.IsNullOrEmpty(_userName))
                    return;
                _isPinging = true;
                // A ping that finds the session ended logs in again with the stored credentials.
                // All errors are swallowed so nothing escapes onto the timer thread.
                CallWithReconnect("Ping", SendPingInternal);
            }
            catch (Exception)
            {
            }
            finally
            {
                _isPinging = false;
                Monitor.Exit(_syncLock);
            }
        }
        #endregion

        #region License

        /// <summary>
        /// Set license string
        /// </summary>
        /// <param name="value">Base64 encoded license string</param>
        public void SetLicense(string value)
        {
            // An empty string clears the license. A string that is not valid Base64 throws
            // FormatException.
            SetLicense(string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value));
        }

        /// <summary>
        /// Set license byte array
        /// </summary>
        /// <param name="value">License string</param>
        public void SetLicense(byte[] value)
        {
            // With no license, CheckLicense denies every method.
            if (value == null || value.Length == 0)
            {
                _licItems = null;
                _allowedFunctions = null;
                _expirationDate = null;
                return;
            }
            _licItems = new NameValueCollection();

            string data;
            using (var rjn = new RijndaelManaged())
            {
                rjn.IV = Convert.FromBase64String(SecTools.RijndaelIv);
                rjn.Key = Convert.FromBase64String(SecTools._rRijnKey);
                // Decrypted with the fixed key and IV held in SecTools.
                data = Encoding.UTF8.GetString(rjn.DecryptData(value));
            }
            // Fields are separated by "|$|".
            _licItems.FromString(data, "|$|");
            // Entries are separated by ';'. Contains compares ordinally, so names must match
            // method names exactly, case included.
            _allowedFunctions = _licItems[nameof(LicenseData.AllowWS)].Split(';');
            var expDate = _licItems[nameof(LicenseData.ExpirationDate)];
            // Parsed with the current culture. When the expiry is missing, the license has no time
            // limit.
            if (!string.IsNullOrEmpty(expDate))
                _expirationDate = DateTime.Parse(expDate);

            //check signature
            var r = new RSACryptoServiceProvider();
            var rKeyInfo = new RSAParameters { Modulus = SecTools._mod, Exponent = SecTools._exp };
            r.ImportParameters(rKeyInfo);
            // The signature field is removed before the rest is written back out. The signature
            // covers all other fields joined with "|$|" in their stored order.
            var signature = Convert.FromBase64String(_licItems[nameof(LicenseData.DataSig)]);
            _licItems.Remove(nameof(LicenseData.DataSig));
            var fields = _licItems.ToString("|$|");
            // On failure all license state is cleared, so every later call is denied, before the
            // exception is thrown.
            if (!r.VerifyData(Encoding.UTF8.GetBytes(fields), new SHA1CryptoServiceProvider(), signature)) {
                _licItems = null;
                _allowedFunctions = null;
                _expirationDate = null;
                throw new Exception("Invalid license key.");
            }
        }

        /// <summary>
        /// Get license item value
        /// </summary>
        /// <param name="itemName">Name of the license item</param>
        /// <returns></returns>
        public string GetLicenseItem(string itemName)
        {
            return _licItems?[itemName];
        }

        /// <summary>
        /// Check whether Web service is allowed by license
        /// </summary>
        /// <param name="wsName"></param>
        /// <returns></returns>
        private bool CheckLicense(string wsName)
        {
            if (_allowedFunctions == null)
                return false;
            // Compared against local time. An expiry equal to the current moment already counts as
            // expired.
            return (!_expirationDate.HasValue || _expirationDate.Value > DateTime.Now) &&
                   _allowedFunctions.Contains(wsName);
        }
        #endregion

        /// <summary>
        /// Check whether instance is disposed
        /// </summary>
        protected void CheckIsDisposed()
        {
            if (IsDisposed)
                throw new Exception("Connection is disposed.");
        }

        protected bool IsDisposed;
        protected virtual void Dispose(bool disposing)
        {
            // Timer errors are ignored, and IsDisposed is set even when Logout throws, so later
            // calls always fail in CheckIsDisposed.
            try
            {
                try
                {
                    StopPing();
                    _pingTimer?.Dispose();
                }
                catch (Exception)
                {
                }
                _pingTimer = null;
                if (IsConnected)
                    Logout();
            }
            finally
            {
                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~ConnectorBase()
        {
            Dispose(false);
        }

        protected delegate void ReconnectedCallDelegate();
        protected object _syncLock = new object();
    }
}
