namespace FENDANIA.Connect.Security
{
    /// <summary>
    /// Names of the license fields that ConnectorBase.SetLicense reads.
    /// </summary>
    public class LicenseData
    {
        public string AllowWS { get; set; }
        public string ExpirationDate { get; set; }
        public string DataSig { get; set; }
    }
}
