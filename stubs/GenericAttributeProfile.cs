// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using StandIn;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse = 1
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public class GattSession
    {
        internal GattSession(ushort maxPduSize)
        {
            MaxPduSize = maxPduSize;
        }

        /// <summary>
        /// Setting MaintainConnection is only stored and has no effect here, whereas Windows keeps
        /// the link open while it is true.
        /// </summary>
        public bool MaintainConnection { get; set; }
        public ushort MaxPduSize { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly SimulatedDevice _device;
        private readonly GattCharacteristic _characteristic;

        internal GattDeviceService(SimulatedDevice device, Guid uuid, Guid characteristicUuid)
        {
            _device = device;
            Uuid = uuid;
            Session = new GattSession(device.MaxPduSize);
            _characteristic = new GattCharacteristic(device, this, characteristicUuid);
        }

        public Guid Uuid { get; }
        public GattSession Session { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            // cacheMode is ignored here too; the single characteristic is always read live.
            if (!_device.InRange)
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new List<GattCharacteristic>()));
            var found = new[] { _characteristic }.Where(c => c.Uuid == characteristicUuid).ToList();
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        /// <summary>
        /// The simulated service holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>
    /// The dive computer's characteristic. It joins the chunks written to it (byte 0 frame count,
    /// byte 1 index, then payload) and, when notifications are on, echoes each whole message framed
    /// the same way, one notification a frame. A write or notification carries at most
    /// MaxPduSize - 3 bytes.
    /// </summary>
    public class GattCharacteristic
    {
        private readonly SimulatedDevice _device;
        private readonly List<byte> _message = new List<byte>();
        private bool _notify;

        internal GattCharacteristic(SimulatedDevice device, GattDeviceService service, Guid uuid)
        {
            _device = device;
            Service = service;
            Uuid = uuid;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Guid Uuid { get; }
        public GattDeviceService Service { get; }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (!_device.InRange)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            _notify = value == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public async Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            return new GattWriteResult(await WriteClientCharacteristicConfigurationDescriptorAsync(value));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            // writeOption is ignored, so a write with or without response behaves the same in this
            // stub.
            if (!_device.IsConnected)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            var chunk = value.ToArray();
            var maxLength = _device.MaxPduSize - 3;
            if (chunk.Length < 2 || chunk.Length > maxLength)
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            _device.Received.Add(chunk);

            if (chunk[1] == 0)
                _message.Clear();
            _message.AddRange(chunk.Skip(2));
            if (chunk[1] + 1 < chunk[0])
                return Task.FromResult(GattCommunicationStatus.Success);

            var message = _message.ToArray();
            _message.Clear();
            var payloadLength = maxLength - 2;
            var frameCount = Math.Max(1, (message.Length + payloadLength - 1) / payloadLength);
            // Notifications are raised inside WriteValueAsync, on the writer's thread, before its
            // task is returned. Windows delivers them separately from the write.
            for (var index = 0; _notify && index < frameCount; index++)
            {
                var frame = new byte[] { (byte)frameCount, (byte)index }.Concat(message.Skip(index * payloadLength).Take(payloadLength));
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(frame.ToArray().AsBuffer()));
            }
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
