namespace SELNOTOR.DeviceCommunication.Discovery.Windows10.Extensions
{
    using System;
    using System.Threading.Tasks;
    using Windows.Devices.Bluetooth;
    using Windows.Devices.Enumeration;
    using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
    using SELNOTOR.DeviceCommunication.Discovery.Windows10.Helpers;

    /// <summary>
    /// Extension class for the <see cref="DiscoveredDevice"/> model.
    /// </summary>
    public static class DiscoveredDeviceExtensions
    {
        /// <summary>
        /// Maps the <see cref="DeviceInformation"/> to a <see cref="DiscoveredDevice"/> asynchronously.
        /// </summary>
        /// <param name="deviceInformation"></param>
        /// <returns></returns>
        public static async Task<DiscoveredDevice> FromDeviceInformation(this DiscoveredDevice discoveredDevice, DeviceInformation deviceInformation)
        {
            // Pairing state and connection flag are read from the incoming record before any
            // lookup. The cast to bool throws if the connected property is absent or null, so
            // callers must request it.
            var isBonded = deviceInformation.Pairing.IsPaired;
            var connected = (bool)deviceInformation.Properties[Constants.AepIsConnected];

            DeviceInformation deviceInfoDisp;
            string deviceId;

            // Classic Bluetooth
            if ((Guid)deviceInformation.Properties[Constants.AepProtocolId] == Guid.Parse(Constants.BluetoothClassicProtocolGuid))
            {
                // The classic branch stores the record id as the Id, so two classic devices sharing
                // a name keep their own Ids.
                deviceId = deviceInformation.Id;
                // The display name comes from a second lookup by that id, not from the incoming
                // record. This awaits a further device query for every device mapped.
                deviceInfoDisp = await DeviceInformation.CreateFromIdAsync(deviceId);

                discoveredDevice.Id = deviceId;
                discoveredDevice.Bonded = isBonded;
                discoveredDevice.Name = deviceInfoDisp.Name;
                discoveredDevice.Connected = connected;
                discoveredDevice.ConnectionType = (int)TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.ConnectionType.BluetoothClassic;
                // Device class and signal strength fall back to 0 when the property was not
                // requested or not reported. Bonded devices are queried without the device-class
                // property, so they always get 0 here.
                discoveredDevice.DeviceClass = GetPropertyValueOrDefault(deviceInformation, Constants.BtdDeviceClass, 0);
                discoveredDevice.SignalStrength = GetPropertyValueOrDefault(deviceInformation, Constants.SignalStrength, 0);

                return discoveredDevice;
            }

            // BLE
            deviceId = deviceInformation.Id;

            // BLE and any other protocol look up their own id too, and the stored Id stays the
            // original record id.
            deviceInfoDisp = await DeviceInformation.CreateFromIdAsync(deviceId);

            discoveredDevice.Id = deviceInformation.Id;
            discoveredDevice.Bonded = isBonded;
            discoveredDevice.Name = deviceInfoDisp.Name;
            discoveredDevice.Connected = connected;
            // Every record that is not classic is labelled BLE, including records whose protocol
            // matches neither GUID.
            discoveredDevice.ConnectionType = (int)TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.ConnectionType.BluetoothLE;
            discoveredDevice.DeviceClass = GetPropertyValueOrDefault(deviceInformation, Constants.BtdDeviceClass, 0);
            discoveredDevice.SignalStrength = GetPropertyValueOrDefault(deviceInformation, Constants.SignalStrength, 0);

            return discoveredDevice;
        }

        /// <summary>
        /// Returns the default when the key is missing or its value is null. A key present with a
        /// differently typed value still throws on the cast.
        /// </summary>
        private static T GetPropertyValueOrDefault<T>(DeviceInformation deviceInformation, String propertyName, T defaultValue)
        {
            if (!deviceInformation.Properties.ContainsKey(propertyName) || deviceInformation.Properties[propertyName] == null)
                return defaultValue;

            return (T)deviceInformation.Properties[propertyName];
        }
    }
}
