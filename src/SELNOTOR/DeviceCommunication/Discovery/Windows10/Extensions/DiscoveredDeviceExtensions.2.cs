using System.Diagnostics;
using System.Threading.Tasks;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace SELNOTOR.DeviceCommunication.Discovery.Windows10.Extensions
{
    /// <summary>
    /// Turns a WinRT device listing into a DiscoveredDevice record. Every path returns a record and
    /// never returns null.
    /// </summary>
    public static class DiscoveredDeviceExtensions
    {
        /// <summary>
        /// These protocol ids are compared with the System.Devices.AepService.ProtocolId property
        /// to decide whether the link is Classic or LE.
        /// </summary>
        private const string BT_CLASSIC_PROTOCOL_ID = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
        private const string BT_LE_PROTOCOL_ID = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";

        // Build a device info from a WinRT DeviceInformation instance.
        public static async Task<DiscoveredDevice> FromDeviceInformation(this DiscoveredDevice discoveredDevice, DeviceInformation deviceInformation)
        {
            if (!deviceInformation.Properties.ContainsKey("System.Devices.AepService.ProtocolId"))
            {
                Debug.WriteLine("No protocol found??!?");
            }

            // When there is no protocol id, the device falls through to the Unknown record at the
            // end.
            if (deviceInformation.Properties.ContainsKey("System.Devices.AepService.ProtocolId"))
            {
                var protocolId = deviceInformation.Properties["System.Devices.AepService.ProtocolId"];
                // Signal strength stays 0 when the property is absent or null.
                int rssi = 0;
                if (deviceInformation.Properties.ContainsKey("System.Devices.Aep.SignalStrength"))
                    if (deviceInformation.Properties["System.Devices.Aep.SignalStrength"] != null)
                        rssi = (int)deviceInformation.Properties["System.Devices.Aep.SignalStrength"];
                // BLUETOOTH CLASSIC DEVICES
                if ((System.Guid)protocolId == System.Guid.Parse(BT_CLASSIC_PROTOCOL_ID))
                {
                    try
                    {
                        // Opening the device supplies the numeric Bluetooth address used as Id. A
                        // null result is raised as an exception so that the catch below handles
                        // it.
                        var btDevice = await BluetoothDevice.FromIdAsync(deviceInformation.Id);
                        if (btDevice == null)
                        {
                            throw new System.Exception("Unable to get bluetooth device with Id " + deviceInformation?.Id);
                        }

                        // Id is the address in upper-case hex with no leading zeros. For example,
                        // 0x001A7DDA7113 becomes "1A7DDA7113".
                        var device = new DiscoveredDevice
                        {
                            Id = btDevice.BluetoothAddress.ToString("X"),
                            Name = deviceInformation.Name,
                            Bonded = deviceInformation.Pairing.IsPaired,
                            Connected = false,
                            ConnectionType = ConnectionType.BTClassic, // BT Classic
                            SignalStrength = rssi
                        };
                        // Report .Net not to wait for the finalizer to be called on 
                        // object disposal. 
                        btDevice.Dispose();
                        return device;
                    }
                    catch (System.Exception exc)
                    {
                        // On any failure the record keeps the system id string and is marked
                        // Unknown, so Id is not always a hex address. SignalStrength is left at
                        // its default.
                        return new DiscoveredDevice
                        {
                            Id = deviceInformation.Id,
                            Name = deviceInformation.Name,
                            Bonded = deviceInformation.Pairing.IsPaired,
                            ConnectionType = ConnectionType.Unknown, // NOT BT Classic
                        };
                    }
                }
                // BLUETOOTH LE DEVICES
                else if ((System.Guid)protocolId == System.Guid.Parse(BT_LE_PROTOCOL_ID))
                {
                    try
                    {
                        // This is the same lookup as the Classic branch, but it opens the device
                        // as Low Energy.
                        var btDevice = await BluetoothLEDevice.FromIdAsync(deviceInformation.Id);
                        if (btDevice == null)
                        {
                            throw new System.Exception("Unable to get bluetooth device with Id " + deviceInformation?.Id);
                        }

                        var device = new DiscoveredDevice
                        {
                            Id = btDevice.BluetoothAddress.ToString("X"),
                            Name = deviceInformation.Name,
                            Bonded = deviceInformation.Pairing.IsPaired,
                            Connected = false,
                            ConnectionType = ConnectionType.BTLE, // BTLE
                            SignalStrength = rssi
                        };

                        // Report .Net not to wait for the finalizer to be called on 
                        // object disposal. 
                        btDevice.Dispose();
                        return device;
                    }
                    catch (System.Exception exc)
                    {
                        // On failure the LE branch also falls back to the system id and Unknown.
                        return new DiscoveredDevice
                        {
                            Id = deviceInformation.Id,
                            Name = deviceInformation.Name,
                            Bonded = deviceInformation.Pairing.IsPaired,
                            ConnectionType = ConnectionType.Unknown, // NOT BT LE

                        };
                    }
                }

            }

            // This fallback covers a missing protocol id as well as ids that match neither
            // Bluetooth protocol.
            return new DiscoveredDevice
            {
                Id = deviceInformation.Id,
                Name = deviceInformation.Name,
                Bonded = deviceInformation.Pairing.IsPaired,
                ConnectionType = ConnectionType.Unknown, // NOT BT Classic
            };
        }
    }
}
