/*
 * Declares a device-discovery contract: callers query the available scan types, start a scan with
 * a preferred type given as an int, and stop it. Events report devices found, removed and updated,
 * and when a scan finishes.
 */
using System;
using System.Threading.Tasks;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;

namespace TELRELOR.DeviceCommunication.Discovery
{
    public interface IDeviceDiscoverer
    {
        /// <summary>
        /// Each device event carries the DiscoveredDevice itself as its argument, not a dedicated
        /// EventArgs type.
        /// </summary>
        event EventHandler<DiscoveredDevice> OnDeviceDiscovered;
        event EventHandler<DiscoveredDevice> OnDeviceRemoved;
        event EventHandler<DiscoveredDevice> OnDeviceUpdated;
        event EventHandler<ScanFinishedEventArgs> OnScanFinished;

        Task<RequestAvailableScanTypesResult> GetAvailableScanTypesAsync();
        Task<ScanForDevicesResult> ScanForDevicesAsync(int preferredScanType);
        Task<StopScanForDevicesResult> StopScanForDevicesAsync();
    }
}
