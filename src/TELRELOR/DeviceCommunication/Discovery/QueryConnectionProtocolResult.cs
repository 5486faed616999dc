using System.Collections.Generic;

namespace TELRELOR.DeviceCommunication.Discovery
{
    /// <summary>
    /// ConnectionProtocols holds the values a data link exposes as ConnectionProtocol.
    /// </summary>
    public class QueryConnectionProtocolResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<int> ConnectionProtocols { get; set; }
    }
}
