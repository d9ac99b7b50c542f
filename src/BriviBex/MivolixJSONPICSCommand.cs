/*
 * Defines the command payload: one container whose eleven properties each hold an optional command
 * object, and the small classes for those commands, most carrying a few strings and some carrying
 * nothing. No behaviour lives here; values are stored exactly as given.
 */
namespace BriviBex
{
    /// <summary>
    /// Each property is null unless that command is supplied, and nothing here stops several from
    /// being set at once.
    /// </summary>
    public class MivolixJSONPICSCommand
    {
        public MivolixJSONTestPrint TestPrint { get; set; }
        public MivolixJSONChangePrinterPassword ChangePrinterPassword { get; set; }
        public MivolixJSONUploadData UploadData { get; set; }
        public MivolixJSONSoftReset SoftReset { get; set; }
        public MivolixJSONFactoryReset FactoryReset { get; set; }
        public MivolixJSONDeletePrinter DeletePrinter { get; set; }
        public MivolixJSONRetrieveLogFile RetrieveLogFile { get; set; }
        public MivolixJSONDiscoverPrinters DiscoverPrinters { get; set; }
        public MivolixJSONRegisterAllPrinters RegisterAllPrinters { get; set; }
        public MivolixJSONSubscribe Subscribe { get; set; }
        public MivolixJSONUnSubscribe UnSubscribe { get; set; }

    }

    public class MivolixJSONTestPrint
    {
        public string TestPrintType { get; set; }
    }

    public class MivolixJSONChangePrinterPassword
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    /// <summary>
    /// Can hold inline Base64 content and a download URL with credentials at the same time; the
    /// class does not require either one or check that only one is filled.
    /// </summary>
    public class MivolixJSONUploadData
    {
        public string DataType { get; set; }
        public string Info1 { get; set; }
        public string Info2 { get; set; }
        public string Info3 { get; set; }
        public string Base64Data { get; set; }
        public string DataDownloadUrl { get; set; }
        public string DownloadUserName { get; set; }
        public string DownloadPassword { get; set; }
    }

    /// <summary>
    /// Has no members, so only whether the parent property is null or set carries meaning; the same
    /// holds for the other empty command classes below.
    /// </summary>
    public class MivolixJSONSoftReset
    {
    }
    public class MivolixJSONFactoryReset
    {
    }
    public class MivolixJSONDeletePrinter
    {

    }
    public class MivolixJSONRetrieveLogFile
    {
        public string LogFileType { get; set; }
    }
    public class MivolixJSONDiscoverPrinters
    {
        public string Action { get; set; }
    }
    public class MivolixJSONRegisterAllPrinters
    {
    }
    public class MivolixJSONSubscribe
    {
        public string EventType { get; set; }
        public string CallbackURL { get; set; }
        public string AccessToken { get; set; }
    }
    public class MivolixJSONUnSubscribe
    {
        public string EventType { get; set; }
        public string SubscriberUUID { get; set; }
    }
}
