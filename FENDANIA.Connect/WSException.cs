/*
 * An exception for a web service error that keeps a timestamp and version. Only the longest
 * constructor also fills the fault fields, the message identifiers and the inherited Source
 * property, so after the other two constructors those properties stay null.
 */
using System;
using System.Globalization;

namespace FENDANIA.Connect
{
    public class WSException : System.Exception
    {
        public string FaultCode { get; }
        public string FaultActor { get; }
        public string FaultString { get; }
        public string ClassName { get; }
        public string MsgID { get; }
        public string MainMSG { get; }
        public string DetailMSG { get; }
        public DateTime Date { get; }
        public string Version { get; }
        public WSException(string message, string date, string version, Exception innerException = null) : base(message, innerException)
        {
            // An empty or unparsable date is not an error: Date keeps default(DateTime), which is
            // DateTime.MinValue. The exact pattern rejects a value with a 'T' separator or without
            // seconds, and the null provider applies the current culture.
            if(!string.IsNullOrEmpty(date))
            {
                if(DateTime.TryParseExact(date, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out DateTime rslt))
                    this.Date = rslt;
            }
            this.Version = version;
        }
        public WSException(string message, DateTime date, string version, Exception innerException = null) : base(message, innerException)
        {
            this.Date = date;
            this.Version = version;
        }
        public WSException(string message, DateTime date, string version, string faultCode, string faultActor, string faultString, string source, string className, string msgID, string mainMSG, string detailMSG, Exception innerException = null) : base(message, innerException)
        {
            Date = date;
            Version = version;
            FaultCode = faultCode;
            FaultActor = faultActor;
            FaultString = faultString;
            this.Source = source;
            ClassName = className;
            MsgID = msgID;
            MainMSG = mainMSG;
            DetailMSG = detailMSG; 
        }
    }
}
