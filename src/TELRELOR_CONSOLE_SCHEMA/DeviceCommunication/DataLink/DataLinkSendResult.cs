/*
 * Outcome of a data link send: success flag, error code, message.
 */
namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink
{
    public class DataLinkSendResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
