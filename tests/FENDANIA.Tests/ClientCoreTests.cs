using System;
using System.Collections.Specialized;
using System.IO;
using System.Security;
using FENDANIA.Client.Core;
using FENDANIA.Connect;
using Xunit;

namespace FENDANIA.Tests
{
    public class ClientCoreTests
    {
        private static string AppFile(string application, string extension) => Path.Combine(TestData.Folder, application + extension);

        [Fact]
        public void SaveConfigurationIsLoadedByTheNextCore()
        {
            var core = new ClientCore("ConfigTest", "2.0.5");
            core.Config.SetParam("ServerAddress", "127.0.0.1:2000");
            core.SaveConfiguration();

            var next = new ClientCore("ConfigTest", "2.0.5");
            Assert.Equal("127.0.0.1:2000", next.Config.GetParam("ServerAddress"));
        }

        [Fact]
        public void LoadConfigurationReadsTheAppSettingsLayout()
        {
            File.WriteAllText(AppFile("AppSettingsTest", ".config"),
                "<configuration>\n  <appSettings>\n    <add key=\"UseEncryption\" value=\"false\" />\n    <add key=\"ClientID\" value=\"C-9\" />\n  </appSettings>\n</configuration>");
            var core = new ClientCore("AppSettingsTest", "2.0.5");
            Assert.Equal("false", core.Config.GetParam("UseEncryption"));
            Assert.Equal("C-9", core.ClientID);
        }

        [Fact]
        public void LogEntriesAreAppended()
        {
            var core = new ClientCore("LogTest", "2.0.5");
            Assert.Equal(string.Empty, core.GetAppLog());
            core.WriteToLog("first");
            core.WriteToLog("second");
            var log = core.GetAppLog();
            Assert.True(log.IndexOf("first") < log.IndexOf("second"));
        }

        [Theory]
        [InlineData("127.0.0.1:1")]
        [InlineData("http://127.0.0.1:1/ws")]
        public void ConnectIsRefusedByTheLicence(string address)
        {
            var core = new ClientCore("LicenceTest" + address.Length, "2.0.5");
            Assert.ThrowsAny<Exception>(() => core.Connect(address, "user", "pwd"));
            Assert.False(core.IsConnected);
            Assert.Contains("FormatException", core.GetAppLog());
        }

        [Fact]
        public void NoMethodIsAllowedWithoutLicence()
        {
            using (var connector = new ICCMConnector("127.0.0.1", 1))
            {
                Assert.Throws<SecurityException>(() => connector.CallWS("Login", new NameValueCollection()));
                Assert.Throws<SecurityException>(() => connector.CallWSEx("WMSCall", "user", "pwd", new NameValueCollection()));
            }
        }
    }
}
