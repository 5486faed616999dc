namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// InitiatedScanType is the ScanType code of the scan that was started.
    /// </summary>
    public class ScanForDevicesResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int InitiatedScanType { get; set; }
    }
}
