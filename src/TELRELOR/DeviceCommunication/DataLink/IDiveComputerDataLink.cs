/*
 * Common contract for a dive-computer transport: send raw bytes, read whole frames one at a time
 * within a timeout, and disconnect. Its events report a finished frame or a lost connection, the
 * latter with a device address string.
 */
using System;
using System.Threading.Tasks;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using TELRELOR.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.DataLink
{
    public interface IDiveComputerDataLink
    {
       
        event EventHandler<String> OnDeviceDisconnected;
        event EventHandler OnFrameReady;
        
        Task<DataLinkSendResult> SendAsync(byte[] bytes);
        Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs);
        
        Task<DisconnectFromDiveComputerResult> Disconnect();

        int ConnectionType { get; }
        int ConnectionProtocol { get; }
        
        /// <summary>
        /// Counts frames buffered by the link and not yet read.
        /// </summary>
        int FramesReady { get; }
    }
}
