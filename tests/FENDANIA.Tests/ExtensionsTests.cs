using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FENDANIA.Client.Core;
using Xunit;
using ConnectExtensions = FENDANIA.Connect.Extensions;

namespace FENDANIA.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void StringToBooleanKnowsFourWordsAndRefusesOthers()
        {
            Assert.True("1".StringToBoolean());
            Assert.True("True".StringToBoolean());
            Assert.False("0".StringToBoolean());
            Assert.False(((string)null).StringToBoolean());
            Assert.Throws<InvalidCastException>(() => "yes".StringToBoolean());
        }

        [Fact]
        public void DecimalsUseThePointWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("cs-CZ");
            try
            {
                Assert.Equal(1.5m, "1.5".StringToDecimal());
                Assert.Equal("1.5", 1.5m.DecimalToString());
                Assert.True(Extensions.StringToDecimal("2.", out var number));
                Assert.Equal(2m, number);
                Assert.False(Extensions.StringToDecimal("1.2.3", out _));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HexAndByteStrings()
        {
            var bytes = Encoding.UTF8.GetBytes("B-1");
            Assert.Equal("0x422D31", Extensions.ByteArrayToHexString(bytes));
            Assert.Equal(bytes, Extensions.HexStringToByteArray("422D31"));
            Assert.Equal(bytes, Extensions.StringToByteArray("0x422D31"));
            Assert.Equal(bytes, Extensions.StringToByteArray("B-1"));
            Assert.Equal("B-1", Extensions.ByteArrayToString(Encoding.UTF8.GetBytes("B-1\r\n"), true));
        }

        [Fact]
        public void Iso7816PaddingFillsTheBlockAndIsRemovedAgain()
        {
            var padded = ConnectExtensions.AddISO7816d4Padding(new byte[] { 1, 2, 3 });
            Assert.Equal(16, padded.Length);
            Assert.Equal(0x80, padded[3]);
            Assert.Equal(new byte[] { 1, 2, 3 }, ConnectExtensions.RemoveISO7816d4Padding(padded));
            Assert.Equal(32, ConnectExtensions.AddISO7816d4Padding(new byte[16]).Length);
            Assert.Throws<Exception>(() => ConnectExtensions.RemoveISO7816d4Padding(new byte[] { 1, 2, 0 }));
        }

        [Fact]
        public async Task DelphiStreamIsReadBackAsWritten()
        {
            var stream = new MemoryStream();
            ConnectExtensions.WriteAsDelphiStream(stream, Encoding.UTF8.GetBytes("XEXE "), null, Encoding.UTF8.GetBytes("action=ping"));
            Assert.Equal(4 + 16, stream.Length);
            stream.Position = 0;
            Assert.Equal("XEXE action=ping", ConnectExtensions.ReadDelphiStreamAsString(stream));

            var answer = new string('x', 10000);
            stream = new MemoryStream();
            ConnectExtensions.WriteAsDelphiStream(stream, Encoding.UTF8.GetBytes(answer));
            stream.Position = 0;
            Assert.Equal(answer, await ConnectExtensions.ReadDelphiStreamAsStringAsync(stream));
        }

        [Fact]
        public async Task SocketReadsEndWhileThePeerStaysAndFailWhenItResets()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (var peer = listener.AcceptTcpClient())
                {
                    peer.GetStream().Write(Encoding.UTF8.GetBytes("QI__"), 0, 4);
                    var read = Task.Run(() => ConnectExtensions.ReadAllBytes(client.GetStream()));
                    Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                    Assert.Equal("QI__", Encoding.UTF8.GetString(await read));
                }

                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (var peer = listener.AcceptTcpClient())
                {
                    var read = Task.Run(() => ConnectExtensions.Read(client.GetStream(), new byte[4], 0, 4, 5000));
                    await Task.Delay(200);
                    peer.Client.LingerState = new LingerOption(true, 0);
                    peer.Client.Close();
                    await Assert.ThrowsAnyAsync<IOException>(() => read);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
