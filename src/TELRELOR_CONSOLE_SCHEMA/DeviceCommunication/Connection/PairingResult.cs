/*
 * Holds a pairing outcome as a success flag, error code and message.
 */
namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection
{
    public class PairingResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
