/*
 * Describes a client connection to a remote server: settings for host, port, connection reuse,
 * reconnection, encryption, certificate acceptance and send, receive and ping timeouts, then login
 * and logout, reconnection by ticket, and web-service calls that send and return name-value
 * collections. CallWS takes only a method name and parameters, while CallWSEx also takes a user
 * name and password with each call. Each has an overload that also takes send and receive timeouts
 * for that call.
 */
using System;
using System.Collections.Specialized;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using FENDANIA.Connect.Security;

namespace FENDANIA.Connect
{
    public interface IConnector
    {
        #region Properties
        String Hostname
        {
            get;
            set;
        }

        int Port
        {
            get;
            set;
        }

        bool KeepConnection
        {
            get;
            set;
        }

        bool AllowReconnect
        {
            get;
            set;
        }

        bool UseEncryption
        {
            get;
            set;
        }

        bool AcceptAllHttpsCertificates
        {
            get;
            set;
        }

        int SendTimeout
        {
            get;
            set;
        }

        int ReceiveTimeout
        {
            get;
            set;
        }

        int PingTimeout
        {
            get;
            set;
        }

        /// <summary>
        /// Ticket has only a getter, so callers cannot assign it through this interface; Reconnect
        /// instead receives a ticket as an explicit argument.
        /// </summary>
        string Ticket
        {
            get;
        }
        #endregion

        #region Methods
        /// <summary>
        /// This overload takes no server address, unlike the one below, which names the server
        /// explicitly.
        /// </summary>
        string Login(String userName, String password);
        string Login(String serverAddress, String userName, String password);

        /// <summary>
        /// Reconnects to remote server using specific ticket.
        /// </summary>
        /// <param name="serverAddress">Remote server address</param>
        /// <param name="userName">A user name of remote server to connect to.</param>
        /// <param name="password">A password associated with the username.</param>
        void Reconnect(string ticket, String serverAddress, String userName, String password);

        /// <summary>
        /// Logout takes no arguments and returns nothing, so it acts only on the login state held
        /// by the implementing connector.
        /// </summary>
        void Logout();

        /// <summary>
        /// Calls server web service method
        /// </summary>
        /// <returns>The result of the executing the web method.</returns>
        NameValueCollection CallWS(string methodName, NameValueCollection parameters);

        /// <summary>
        /// Calls server web service method
        /// </summary>
        /// <returns>The result of the executing the web method.</returns>
        NameValueCollection CallWS(string methodName, NameValueCollection parameters, int sendTimeout, int receiveTimeout);

        NameValueCollection CallWSEx(string methodName, string userName, string password, NameValueCollection parameters);
        NameValueCollection CallWSEx(string methodName, string userName, string password, NameValueCollection parameters, int sendTimeout, int receiveTimeout);
        #endregion
    }
}
