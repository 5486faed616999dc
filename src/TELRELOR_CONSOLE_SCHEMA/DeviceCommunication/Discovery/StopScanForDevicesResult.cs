/*
 * Outcome of stopping a device scan: success flag, error code and message.
 */
namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    public class StopScanForDevicesResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
