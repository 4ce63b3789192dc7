using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FENDANIA.Client.Core;
using FENDANIA.Connect;
using FENDANIA.Stubs.WmsServer;
using Xunit;

namespace FENDANIA.Tests
{
    public class ServerTests : IDisposable
    {
        private readonly WmsServer server = new WmsServer();

        public void Dispose() => server.Dispose();

        private ConnectorBase Connector(string kind) =>
            Licensed.Allow(kind == "iccm" ? new ICCMConnector { UseEncryption = false } : (ConnectorBase)new WSConnector());

        private string Address(string kind) => kind == "iccm" ? server.IccmAddress : server.HttpAddress;

        private static NameValueCollection ConnectionInit() => new NameValueCollection
        {
            { "ExtAppID", "" },
            { "xmlInput", "<FENDANIA.Communication>\n  <Object Name=\"Request\">\n    <Item Key=\"Command\">ConnectionInit</Item>\n  </Object>\n</FENDANIA.Communication>" }
        };

        private ClientCore ConnectedCore(string application, string release = "2.0.5")
        {
            var core = new ClientCore(application, release);
            core.Config.SetParam("UseEncryption", "false");
            Licensed.Connect(core, server.IccmAddress, "skladnik", "sklad123");
            return core;
        }

        [Theory]
        [InlineData("iccm")]
        [InlineData("soap")]
        public void ConnectorLogsInCallsAndLogsOut(string kind)
        {
            using (var connector = Connector(kind))
            {
                var ticket = connector.Login(Address(kind), "skladnik", "sklad123");
                Assert.True(server.HasSession(ticket));
                Assert.Contains("WMS-STANDIN-01", connector.CallWS("WMSCallSystem", ConnectionInit())["WMSCallSystemResult"]);
                Assert.Contains("skladnik", connector.CallWSEx("WMSCallSystem", "skladnik", "sklad123", ConnectionInit())["WMSCallSystemResult"]);
                connector.Logout();
                Assert.False(server.HasSession(ticket));
            }
        }

        [Theory]
        [InlineData("iccm")]
        [InlineData("soap")]
        public void WrongPasswordFails(string kind)
        {
            using (var connector = Connector(kind))
                Assert.Contains("password", Assert.Throws<WSException>(() => connector.Login(Address(kind), "skladnik", "wrong")).Message);
        }

        [Theory]
        [InlineData("iccm")]
        [InlineData("soap")]
        public void EndedSessionIsLoggedInAgainAndTheCallRepeated(string kind)
        {
            using (var connector = Connector(kind))
            {
                var ticket = connector.Login(Address(kind), "skladnik", "sklad123");
                server.EndSessions();
                Assert.Contains("WMS-STANDIN-01", connector.CallWS("WMSCallSystem", ConnectionInit())["WMSCallSystemResult"]);
                Assert.NotEqual(ticket, connector.Ticket);
                Assert.True(server.HasSession(connector.Ticket));
            }
        }

        [Theory]
        [InlineData("iccm")]
        [InlineData("soap")]
        public void CallFailsWhenTheServerIsGone(string kind)
        {
            using (var connector = Connector(kind))
            {
                connector.Login(Address(kind), "skladnik", "sklad123");
                server.Dispose();
                Assert.Throws<WSException>(() => connector.CallWS("WMSCallSystem", ConnectionInit()));
            }
        }

        [Fact]
        public async Task AsyncConnectorLogsInCallsAndLogsOut()
        {
            var connector = new ICCMConnectorAsync("127.0.0.1", server.IccmPort) { UseEncryption = false };
            var ticket = await connector.LoginAsync("skladnik", "sklad123");
            Assert.True(server.HasSession(ticket));
            Assert.Contains("WMS-STANDIN-01", (await connector.CallWSAsync("WMSCallSystem", ticket, ConnectionInit()))["WMSCallSystemResult"]);
            await connector.LogoutAsync(ticket);
            Assert.False(server.HasSession(ticket));
        }

        [Fact]
        public void ConnectedCoreKnowsTheServerAndItsTexts()
        {
            var core = ConnectedCore("ServerCoreTest");
            Assert.False(string.IsNullOrEmpty(core.ClientID));
            Assert.Equal("WMS-STANDIN-01", core.ServerID);
            Assert.Equal("skladnik", core.UserName);
            Assert.Equal("Dokončit dávku?", core.UITexts["FinishBatchDialog"]);
            Assert.False(core.UpdateAvailable);
            Assert.True(ConnectedCore("ServerCoreTest", "1.9.3").UpdateAvailable);
        }

        [Fact]
        public void ErrorAnswerThrowsCommandException()
        {
            var core = ConnectedCore("ServerErrorTest");
            Assert.Contains("Unknown", Assert.Throws<CommandException>(() => core.GetCallServer("Unknown", true).CallServer()).Message);
        }

        [Fact]
        public void DownloadReleaseSavesTheFilesAndRunsTheScript()
        {
            var core = ConnectedCore("ServerReleaseTest");
            Assert.True(core.DownloadRelease());
            var folder = Path.Combine(TestData.Folder, "Reinstall");
            Assert.True(File.Exists(Path.Combine(folder, "release.txt")));
            var trace = Path.Combine(folder, "installed.txt");
            for (int i = 0; i < 50 && !File.Exists(trace); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(trace));
        }

        [Fact]
        public void SavedStateIsTriedOnceOnTheNextStart()
        {
            var core = ConnectedCore("ServerStateTest");
            core.SaveState();
            var stateFile = Path.Combine(TestData.Folder, "ServerStateTest.state");
            Assert.Contains(core.SessionID, File.ReadAllText(stateFile));

            var next = new ClientCore("ServerStateTest", "2.0.5");
            next.LoadAppState();
            Assert.False(next.IsConnected);
            Assert.False(File.Exists(stateFile));
            Assert.Contains("FormatException", next.GetAppLog());
        }

        [Fact]
        public void DisconnectEndsTheSession()
        {
            var core = ConnectedCore("ServerDisconnectTest");
            var ticket = core.SessionID;
            core.Disconnect();
            Assert.False(core.IsConnected);
            Assert.False(server.HasSession(ticket));
        }
    }
}
