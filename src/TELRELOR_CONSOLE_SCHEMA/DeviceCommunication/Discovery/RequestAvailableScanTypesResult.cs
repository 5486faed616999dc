/*
 * Answer to a request for scan types: a success flag, an error code and message, and the list of
 * types that can be used.
 */
using System.Collections.Generic;

namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// AvailableScanTypes holds ScanType codes.
    /// </summary>
    public class RequestAvailableScanTypesResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public List<int> AvailableScanTypes { get; set; }
    }
}
