/*
 * Carries the result of connecting to a dive computer: success flag, numeric error code and
 * message, and the opened data link.
 */
namespace TELRELOR.DeviceCommunication.Discovery
{
    public class ConnectToDiveComputerResult
    {
        public const int COULD_NOT_PARSE_ADDRESS = 1;
        public const int UNKNOWN_CONNECTION_TYPE = 2;
        public const int COULD_NOT_CONNECT = 3;

        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public TELRELOR.DeviceCommunication.DataLink.IDiveComputerDataLink DeviceConnection { get; set; }

    }
}
