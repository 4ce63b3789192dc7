/*
 * Event data for a bar code read, holding a type label and raw bytes. Both string constructors
 * convert their input and chain to the byte-array one, and HexString and DisplayString are
 * computed again from RawData on each access.
 */
namespace FENDANIA.Client.Core.BarCode
{
    using System;

    public class ReadBarCodeArgs : EventArgs
    {        
        public string Type { get; }

        public byte[] RawData { get; }

        public string HexString => Extensions.ByteArrayToHexString(RawData, "0x", "");

        public string DisplayString => Extensions.ByteArrayToString(RawData, true);

        public ReadBarCodeArgs(string barCode) : 
            this(string.Empty, Extensions.StringToByteArray(barCode))
        {
        }

        public ReadBarCodeArgs(string type, string hexString) : 
            this(type, Extensions.HexStringToByteArray(hexString))
        {
        }

        public ReadBarCodeArgs(string type, byte[] rawData)
        {
            Type = type;
            RawData = rawData;
        }
    }
}
