using System;
using System.Globalization;
using System.IO;
using System.Text;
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
        public void DelphiStreamIsReadBackAsWritten()
        {
            var stream = new MemoryStream();
            ConnectExtensions.WriteAsDelphiStream(stream, Encoding.UTF8.GetBytes("XEXE "), null, Encoding.UTF8.GetBytes("action=ping"));
            Assert.Equal(4 + 16, stream.Length);
            stream.Position = 0;
            Assert.Equal("XEXE action=ping", ConnectExtensions.ReadDelphiStreamAsString(stream));
        }
    }
}
