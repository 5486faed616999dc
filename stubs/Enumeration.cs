// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public enum DeviceWatcherStatus
    {
        Created = 0,
        Started = 1,
        EnumerationCompleted = 2,
        Stopping = 3,
        Stopped = 4
    }

    [Flags]
    public enum DevicePairingKinds
    {
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    public enum DevicePairingProtectionLevel
    {
        EncryptionAndAuthentication = 3
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        AlreadyPaired,
        AuthenticationFailure,
        NoSupportedPairingKind,
        RejectedByHandler
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired
    }

    /// <summary>
    /// A record of a known device; Properties holds each requested key, null where the device
    /// reports no value.
    /// </summary>
    public class DeviceInformation
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformation(SimulatedDevice device, IEnumerable<string> requestedProperties)
        {
            _device = device;
            Pairing = new DeviceInformationPairing(device);
            var known = new Dictionary<string, object>
            {
                ["System.Devices.AepService.ProtocolId"] = device.ProtocolId,
                ["System.Devices.Aep.SignalStrength"] = device.SignalStrength,
                ["System.Devices.Aep.IsConnected"] = device.IsConnected,
                ["System.Devices.Aep.Bluetooth.Le.IsConnectable"] = device.IsLowEnergy ? device.InRange : null,
            };
            Properties = requestedProperties.Distinct().ToDictionary(key => key, key => known.GetValueOrDefault(key));
        }

        public string Id => _device.Id;
        public string Name => _device.Name;
        public DeviceInformationKind Kind => DeviceInformationKind.AssociationEndpoint;
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            return CreateFromIdAsync(deviceId, new string[0], DeviceInformationKind.AssociationEndpoint);
        }

        /// <summary>
        /// Finds a known device by its id; a selector, an unknown id or the id of an unpaired device
        /// out of range is not found.
        /// </summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            var device = SimulatedBluetooth.Devices.FirstOrDefault(d => d.Id == deviceId && (d.InRange || d.IsPaired));
            if (device == null)
                throw new ArgumentException("Element not found: " + deviceId);
            return Task.FromResult(new DeviceInformation(device, additionalProperties));
        }

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            IReadOnlyList<DeviceInformation> found = SimulatedBluetooth.Devices
                .Where(d => SimulatedBluetooth.Matches(d, aqsFilter))
                .Select(d => new DeviceInformation(d, additionalProperties)).ToList();
            return Task.FromResult(found);
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            return new DeviceWatcher(aqsFilter, additionalProperties);
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public DeviceInformationKind Kind => DeviceInformationKind.AssociationEndpoint;
    }

    public class DeviceInformationPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationPairing(SimulatedDevice device)
        {
            _device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool IsPaired => _device.IsPaired;
        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync()
        {
            var status = _device.IsPaired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
            _device.IsPaired = false;
            return Task.FromResult(new DeviceUnpairingResult(status));
        }
    }

    public class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status)
        {
            Status = status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind, string pin)
        {
            PairingKind = pairingKind;
            Pin = pin;
        }

        public DevicePairingKinds PairingKind { get; }
        public string Pin { get; }
        internal bool Accepted { get; private set; }
        internal string AcceptedPin { get; private set; }

        public void Accept()
        {
            Accepted = true;
        }

        public void Accept(string pin)
        {
            Accepted = true;
            AcceptedPin = pin;
        }
    }

    /// <summary>
    /// Pairing asks for the kind the device wants: ProvidePin when it has a PIN, else
    /// ConfirmPinMatch showing a PIN derived from its address.
    /// </summary>
    public class DeviceInformationCustomPairing
    {
        private readonly SimulatedDevice _device;

        internal DeviceInformationCustomPairing(SimulatedDevice device)
        {
            _device = device;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            // minProtectionLevel is ignored in this stub, whereas Windows fails a pairing that
            // cannot reach the requested protection level.
            if (_device.IsPaired)
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired));

            var kind = _device.Pin != null ? DevicePairingKinds.ProvidePin : DevicePairingKinds.ConfirmPinMatch;
            if ((pairingKindsSupported & kind) == 0)
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.NoSupportedPairingKind));

            var request = new DevicePairingRequestedEventArgs(kind, _device.Pin != null ? "" : (_device.BluetoothAddress % 1000000).ToString("D6"));
            PairingRequested?.Invoke(this, request);

            if (!request.Accepted)
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.RejectedByHandler));
            if (kind == DevicePairingKinds.ProvidePin && request.AcceptedPin != _device.Pin)
                return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.AuthenticationFailure));
            _device.IsPaired = true;
            return Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.Paired));
        }
    }

    /// <summary>
    /// Start raises Added for each matching device in range, then EnumerationCompleted; while it
    /// runs, range and signal changes of those devices raise Added, Updated and Removed.
    /// </summary>
    public class DeviceWatcher
    {
        private readonly object _gate = new object();
        private readonly string _filter;
        private readonly List<string> _properties;
        private readonly HashSet<string> _reported = new HashSet<string>();

        internal DeviceWatcher(string filter, IEnumerable<string> properties)
        {
            _filter = filter;
            _properties = properties.ToList();
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        public void Start()
        {
            // Added events and EnumerationCompleted are all raised inside Start, on the caller's
            // thread, before it returns. Windows raises them on other threads after Start has
            // returned.
            Status = DeviceWatcherStatus.Started;
            SimulatedBluetooth.Changed += OnChanged;
            foreach (var device in SimulatedBluetooth.Devices.Where(d => d.InRange))
                OnChanged(device, DeviceChange.CameInRange);
            Status = DeviceWatcherStatus.EnumerationCompleted;
            EnumerationCompleted?.Invoke(this, null);
        }

        public void Stop()
        {
            // The status goes straight to Stopped and Stopped is raised inside this call. Windows
            // first moves to Stopping and raises Stopped later.
            SimulatedBluetooth.Changed -= OnChanged;
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }

        private void OnChanged(SimulatedDevice device, DeviceChange change)
        {
            lock (_gate)
            {
                if (change == DeviceChange.CameInRange && SimulatedBluetooth.Matches(device, _filter) && _reported.Add(device.Id))
                    Added?.Invoke(this, new DeviceInformation(device, _properties));
                else if (change == DeviceChange.SignalChanged && _reported.Contains(device.Id))
                    Updated?.Invoke(this, new DeviceInformationUpdate(device.Id));
                else if (change == DeviceChange.WentOutOfRange && _reported.Remove(device.Id))
                    Removed?.Invoke(this, new DeviceInformationUpdate(device.Id));
            }
        }
    }
}
