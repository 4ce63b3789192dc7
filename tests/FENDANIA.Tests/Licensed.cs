using System.Reflection;
using FENDANIA.Client.Core;
using FENDANIA.Connect;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Tests begin behind the licence: this does what ClientCore.Connect does after its SetLicense
    /// line, through reflection.
    /// </summary>
    public static class Licensed
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        public static readonly string[] Methods = { "Login", "Logout", "Ping", "WMSCall", "WMSCallSystem", "WMSCall_ex", "WMSCallSystem_ex" };

        /// <summary>
        /// Gives the connector the method list that a valid licence would allow.
        /// </summary>
        public static T Allow<T>(T connector) where T : ConnectorBase
        {
            typeof(ConnectorBase).GetField("_allowedFunctions", Hidden).SetValue(connector, Methods);
            return connector;
        }

        public static void Connect(ClientCore core, string serverAddress, string login, string password)
        {
            ConnectorBase connector;
            if (serverAddress.StartsWith("http"))
                connector = new WSConnector();
            else
            {
                connector = new ICCMConnector();
                if (!string.IsNullOrEmpty(core.Config.GetParam("UseEncryption")))
                    connector.UseEncryption = core.Config.GetParam("UseEncryption").StringToBoolean();
            }
            Allow(connector).Login(serverAddress, login, password);
            typeof(ClientCore).GetField("wsQI", Hidden).SetValue(core, connector);
            typeof(ClientCore).GetField("_serverAddress", Hidden).SetValue(core, serverAddress);
            typeof(ClientCore).GetField("_login", Hidden).SetValue(core, login);
            typeof(ClientCore).GetField("_password", Hidden).SetValue(core, password);
            typeof(ClientCoreBase).GetProperty("IsConnected").SetValue(core, true);
            typeof(ClientCoreBase).GetMethod("ConnectionInit", Hidden).Invoke(core, null);
            core.LoadUITexts();
        }
    }
}
