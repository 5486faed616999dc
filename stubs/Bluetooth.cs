// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    public enum BluetoothCacheMode
    {
        Uncached = 1
    }

    public enum BluetoothError
    {
        Success = 0
    }

    public class BluetoothAdapter
    {
        public bool IsClassicSupported { get; private set; }
        public bool IsCentralRoleSupported { get; private set; }

        public static Task<BluetoothAdapter> GetDefaultAsync()
        {
            if (!SimulatedBluetooth.AdapterPresent)
                return Task.FromResult<BluetoothAdapter>(null);
            return Task.FromResult(new BluetoothAdapter
            {
                IsClassicSupported = SimulatedBluetooth.ClassicSupported,
                IsCentralRoleSupported = SimulatedBluetooth.CentralRoleSupported
            });
        }
    }

    public class BluetoothClassOfDevice
    {
        internal BluetoothClassOfDevice(uint rawValue)
        {
            RawValue = rawValue;
        }

        public uint RawValue { get; }
    }

    public class BluetoothDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothDevice(SimulatedDevice device)
        {
            _device = device;
            DeviceInformation = new DeviceInformation(device, new string[0]);
            device.ConnectionChanged += () => ConnectionStatusChanged?.Invoke(this, null);
        }

        public event TypedEventHandler<BluetoothDevice, object> ConnectionStatusChanged;

        public ulong BluetoothAddress => _device.BluetoothAddress;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothClassOfDevice ClassOfDevice => new BluetoothClassOfDevice(_device.ClassOfDevice);
        public BluetoothConnectionStatus ConnectionStatus => _device.IsConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public static Task<BluetoothDevice> FromBluetoothAddressAsync(ulong address)
        {
            var device = SimulatedBluetooth.Find(address, false);
            return Task.FromResult(device == null ? null : new BluetoothDevice(device));
        }

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus status) =>
            SimulatedBluetooth.Selector(false, "System.Devices.Aep.IsConnected", SimulatedBluetooth.AqsBoolean(status == BluetoothConnectionStatus.Connected));

        public static string GetDeviceSelectorFromPairingState(bool paired) =>
            SimulatedBluetooth.Selector(false, "System.Devices.Aep.IsPaired", SimulatedBluetooth.AqsBoolean(paired));

        public static string GetDeviceSelectorFromDeviceName(string name) =>
            SimulatedBluetooth.Selector(false, "System.ItemNameDisplay", "\"" + name + "\"");

        /// <summary>
        /// The device offers the serial port service once it is paired.
        /// </summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId)
        {
            var services = new List<RfcommDeviceService>();
            if (_device.IsPaired && serviceId.Uuid == RfcommServiceId.SerialPort.Uuid)
                services.Add(new RfcommDeviceService(_device));
            return Task.FromResult(new RfcommDeviceServicesResult(BluetoothError.Success, services));
        }

        public void Dispose() => _device.SetConnected(false);
    }

    public class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedDevice _device;

        private BluetoothLEDevice(SimulatedDevice device)
        {
            _device = device;
            DeviceInformation = new DeviceInformation(device, new string[0]);
            device.ConnectionChanged += () => ConnectionStatusChanged?.Invoke(this, null);
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public ulong BluetoothAddress => _device.BluetoothAddress;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus => _device.IsConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address)
        {
            var device = SimulatedBluetooth.Find(address, true);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus status) =>
            SimulatedBluetooth.Selector(true, "System.Devices.Aep.IsConnected", SimulatedBluetooth.AqsBoolean(status == BluetoothConnectionStatus.Connected));

        public static string GetDeviceSelectorFromPairingState(bool paired) =>
            SimulatedBluetooth.Selector(true, "System.Devices.Aep.IsPaired", SimulatedBluetooth.AqsBoolean(paired));

        public static string GetDeviceSelectorFromDeviceName(string name) =>
            SimulatedBluetooth.Selector(true, "System.ItemNameDisplay", "\"" + name + "\"");

        /// <summary>
        /// Connects to the device and lists its services; Unreachable when it is out of range.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            // cacheMode is ignored here, and every call reads the simulated device live, whereas
            // Windows answers from its cache when Cached is passed.
            if (!_device.InRange)
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));
            _device.SetConnected(true);
            var services = _device.GattServices.Select(s => new GattDeviceService(_device, s.Service, s.Characteristic)).ToList();
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        public void Dispose() => _device.SetConnected(false);
    }
}
