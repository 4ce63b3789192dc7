using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidStandIn;
using FENDANIA.Client.XamarinForms.Controls;
using FENDANIA.Client.XamarinForms.Controls.Droid;
using Device = FENDANIA.Stubs.Device.Device;
using FENDANIA.Stubs.WmsServer;
using FENDANIA.WMS.Client;
using Xamarin.Forms;
using Xunit;

namespace FENDANIA.Tests
{
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    /// <summary>
    /// A fresh data folder, the server stand-in and the device for each test.
    /// </summary>
    public abstract class DeviceTests : IDisposable
    {
        protected readonly WmsServer server = new WmsServer();
        protected readonly Device device = new Device();

        protected DeviceTests()
        {
            foreach (var file in Directory.GetFiles(TestData.Folder, "FENDANIA.Client.Stock.*"))
                File.Delete(file);
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Behind the licence: App.Core connected to the server stand-in, then Login tapped.
        /// </summary>
        protected string OpenBatchesList(string login = "skladnik", string password = "sklad123")
        {
            device.Start();
            App.Core.Config.SetParam("UseEncryption", "false");
            Licensed.Connect(App.Core, server.IccmAddress, login, password);
            return device.Execute("tap 5");
        }

        protected static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        protected static int Control(string screen, string label) =>
            int.Parse(screen.Split('\n').First(line => line.Contains("] " + label + ":")).TrimStart('[').Split(']')[0]);

        protected static string DataFile(string extension) => Path.Combine(TestData.Folder, "FENDANIA.Client.Stock." + extension);
    }

    [Collection("Device")]
    public class AndroidHeadTests : DeviceTests
    {
        [Fact]
        public void StartShowsMainPageAfterOnStart()
        {
            File.WriteAllText(DataFile("state"), "<FENDANIA.Client.Stock/>");
            var screen = device.Start();
            Assert.Equal("== FENDANIA WMS\n[1] Uživatel: \n[2] Heslo: \n[3] Adresa serveru: \n[4] Remote: off\n[5] (Login)\nmenu 1: Odeslat log\n", screen);
            Assert.False(File.Exists(DataFile("state")));
            Assert.Equal("FENDANIA WMS", device.DataWedge.ProfileName);
        }

        [Fact]
        public void LoginEndsInTheLicenceRefusal()
        {
            device.Start();
            var screen = device.Execute("tap 5");
            Assert.Contains("## Error: The input is not a valid Base-64 string", screen);
            Assert.Contains("System.FormatException", File.ReadAllText(DataFile("log")));
            device.Execute("ok");
            device.Execute("type 3 " + server.IccmAddress);
            device.Execute("type 1 skladnik");
            device.Execute("type 2 sklad123");
            Assert.Contains("## Error: The input is not a valid Base-64 string", device.Execute("tap 5"));
            screen = device.Execute("ok");
            Assert.Contains("[1] Uživatel: skladnik\n", screen);
            Assert.DoesNotContain("(disabled)", screen);
            Assert.False(App.Core.IsConnected);
        }

        [Fact]
        public void SendLogSharesTheLogOnlyWhenThereIsOne()
        {
            var output = Console.Out;
            var shared = new StringWriter();
            Console.SetOut(shared);
            try
            {
                device.Start();
                device.Execute("menu 1");
                Assert.DoesNotContain("Share:", shared.ToString());
                App.Core.WriteToLog("Scanner failed");
                device.Execute("menu 1");
                Assert.Contains("Share: Odeslat log aplikace\n", shared.ToString());
                Assert.Contains("Scanner failed", shared.ToString());
            }
            finally
            {
                Console.SetOut(output);
            }
        }

        [Fact]
        public void SettingsAreSavedOnSleepAndShownOnTheNextStart()
        {
            device.Start();
            device.Execute("type 3 " + server.HttpAddress);
            device.Execute("tap 4");
            device.Execute("sleep");
            var config = File.ReadAllText(DataFile("config"));
            Assert.Contains(server.HttpAddress, config);
            Assert.Contains("True", config);
            var screen = device.Start();
            Assert.Contains("[3] Adresa serveru: " + server.HttpAddress + "\n[4] Remote: on\n", screen);
        }

        [Fact]
        public void SessionSavedOnSleepIsRefusedSilentlyByTheLicenceOnTheNextStart()
        {
            device.Start();
            App.Core.Config.SetParam("UseEncryption", "false");
            Licensed.Connect(App.Core, server.IccmAddress, "skladnik", "sklad123");
            var ticket = App.Core.SessionID;
            device.Execute("sleep");
            Assert.Contains(ticket, File.ReadAllText(DataFile("state")));
            Assert.DoesNotContain("sklad123", File.ReadAllText(DataFile("state")));
            var screen = device.Start();
            Assert.DoesNotContain("##", screen);
            Assert.False(App.Core.IsConnected);
            Assert.False(File.Exists(DataFile("state")));
            Assert.Contains("System.FormatException", File.ReadAllText(DataFile("log")));
        }

        [Fact]
        public void BackOnTheBatchesListDisconnects()
        {
            Assert.Contains("== Dávky", OpenBatchesList());
            var ticket = App.Core.SessionID;
            Assert.True(server.HasSession(ticket));
            var screen = device.Execute("back");
            Assert.Contains("== FENDANIA WMS", screen);
            Assert.DoesNotContain("(disabled)", screen);
            Assert.False(App.Core.IsConnected);
            Assert.False(server.HasSession(ticket));
        }

        [Fact]
        public void TheCoreGetsAReaderOnlyWithDataWedge()
        {
            device.Start(dataWedge: false);
            Assert.Null(App.Core.BarCodeReader);
            device.Start();
            Assert.NotNull(App.Core.BarCodeReader);
            Assert.Equal("FENDANIA WMS", device.DataWedge.ProfileName);
            Assert.Equal("true", device.DataWedge.Plugins["BDF"].GetString("bdf_send_hex"));
        }

        [Fact]
        public void NavigationButtonGoesBackOnlyWhenPagesAreStacked()
        {
            OpenBatchesList();
            var screen = device.Execute("up");
            Assert.Contains("(Login)", screen);
            Assert.False(App.Core.IsConnected);
            Assert.Contains("(Login)", device.Execute("up"));
        }

        [Fact]
        public void EntryRendererSelectsAllOnFocusAndLetsOnlyDigitsIntoNumbers()
        {
            device.Start();
            Host.Run(() =>
            {
                var login = Descendants(device.TopPage).OfType<Entry>().First();
                login.Focus();
                Assert.True(((CustomEntryRenderer)device.Activity.GetRenderer(login)).Control.AllSelected);

                CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
                var renderer = new CustomEntryRenderer(device.Activity);
                var number = new NumberEntry();
                renderer.SetElement(number);
                renderer.Control.Type("1a2,5.x");
                Assert.Equal("12,5", renderer.Control.Text);
                Assert.Equal(Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal, renderer.Control.InputType);
                Assert.Equal(12.5m, number.Quantity);
            });
        }

        [Fact]
        public void NumberEntryTakesOnlyQuantitiesWithinItsLimits()
        {
            device.Start();
            Host.Run(() =>
            {
                var entry = new NumberEntry { InputQuantity = 5, MaximumQuantity = 10 };
                entry.Text = "4";
                Assert.Equal(4m, entry.Quantity);
                entry.Text = "7";
                Assert.Equal(4m, entry.Quantity);
                Assert.Equal("4", entry.Text);
                entry.AllowedBiggerQuantity = true;
                entry.Text = "7";
                Assert.Equal(7m, entry.Quantity);
                entry.Text = "11";
                Assert.Equal(7m, entry.Quantity);
                entry.Text = "";
                Assert.Equal(0m, entry.Quantity);
            });
        }

        [Fact]
        public void StateToColorConverterColoursTheExpiry()
        {
            var converter = new StateToColorConverter();
            Assert.Equal(Color.Red, converter.Convert("2", typeof(Color), null, CultureInfo.InvariantCulture));
            Assert.Equal(Color.Orange, converter.Convert("1", typeof(Color), null, CultureInfo.InvariantCulture));
            Assert.Equal(Color.Default, converter.Convert("0", typeof(Color), null, CultureInfo.InvariantCulture));
        }
    }
}
