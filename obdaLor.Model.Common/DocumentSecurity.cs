namespace obdaLor.Model.Common
{
    /// <summary>
    /// The signature that protects the documents of a drive: the serial number of the drive set
    /// in DriveLetter, as DriveMetrics reads it.
    /// </summary>
    public static class DocumentSecurity
    {
        public static string DriveLetter { get; set; }

        public static string DocumentSignatureID
        {
            get { return DriveMetrics.DriveSerialNumber(DriveLetter); }
        }
    }
}
