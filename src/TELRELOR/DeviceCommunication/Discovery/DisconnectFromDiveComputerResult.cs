/*
 * Carries a disconnect's outcome: success flag, error code and message.
 */
namespace TELRELOR.DeviceCommunication.Discovery
{
    public class DisconnectFromDiveComputerResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
