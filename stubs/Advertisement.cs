// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using StandIn;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 3
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
    }

    /// <summary>
    /// Receives an advertisement from each low energy device in range when started, and again on
    /// each later arrival or signal change.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            SimulatedBluetooth.Changed += OnChanged;
            foreach (var device in SimulatedBluetooth.Devices)
                OnChanged(device, DeviceChange.CameInRange);
        }

        public void Stop()
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
                return;
            SimulatedBluetooth.Changed -= OnChanged;
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
        }

        private void OnChanged(SimulatedDevice device, DeviceChange change)
        {
            if (!device.IsLowEnergy || !device.InRange)
                return;
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = device.BluetoothAddress,
                Advertisement = new BluetoothLEAdvertisement { LocalName = device.Name },
                RawSignalStrengthInDBm = (short)(device.SignalStrength ?? 0)
            });
        }
    }
}
