// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StandIn
{
    /// <summary>
    /// A simulated dive computer. InRange and SignalStrength are the starting values; later changes
    /// go through SimulatedBluetooth so that running watchers see them.
    /// </summary>
    public class SimulatedDevice
    {
        internal static readonly Guid ClassicProtocolId = Guid.Parse("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
        internal static readonly Guid LowEnergyProtocolId = Guid.Parse("bb7bb05e-5972-42b5-94fc-76eaa7084d49");

        internal bool inRange = true;
        internal int? signalStrength = -60;

        public ulong BluetoothAddress { get; set; }
        public string Name { get; set; }
        public bool IsLowEnergy { get; set; }
        public uint ClassOfDevice { get; set; }
        public bool IsPaired { get; set; }
        /// <summary>
        /// The PIN the device asks for; null makes it ask for a confirmed PIN match instead.
        /// </summary>
        public string Pin { get; set; }
        public bool InRange { get => inRange; init => inRange = value; }
        /// <summary>
        /// Null when the device reports none.
        /// </summary>
        public int? SignalStrength { get => signalStrength; init => signalStrength = value; }
        /// <summary>
        /// Low energy: the GATT services offered, each a service uuid with its one characteristic uuid.
        /// </summary>
        public List<(Guid Service, Guid Characteristic)> GattServices { get; } = new List<(Guid, Guid)>();
        public ushort MaxPduSize { get; set; } = 23;
        /// <summary>
        /// Classic: refuse every socket connection.
        /// </summary>
        public bool RefusesSockets { get; set; }
        /// <summary>
        /// What the library wrote to the device: each GATT chunk, or each stored run of socket bytes.
        /// </summary>
        public List<byte[]> Received { get; } = new List<byte[]>();

        internal bool IsConnected { get; private set; }
        internal event Action ConnectionChanged;

        internal Guid ProtocolId => IsLowEnergy ? LowEnergyProtocolId : ClassicProtocolId;
        internal string AddressText => string.Join(":", BitConverter.GetBytes(BluetoothAddress).Take(6).Reverse().Select(b => b.ToString("x2")));
        /// <summary>
        /// The system id that DeviceInformation.Id carries.
        /// </summary>
        public string Id => (IsLowEnergy ? "BluetoothLE#BluetoothLE" : "Bluetooth#Bluetooth") + "00:1a:7d:da:71:00-" + AddressText;

        internal void SetConnected(bool connected)
        {
            if (IsConnected == connected)
                return;
            IsConnected = connected;
            ConnectionChanged?.Invoke();
        }
    }

    internal enum DeviceChange
    {
        CameInRange,
        SignalChanged,
        WentOutOfRange
    }

    /// <summary>
    /// The simulated surroundings: the adapter and the known devices.
    /// </summary>
    public static class SimulatedBluetooth
    {
        private static readonly object Gate = new object();
        private static readonly List<SimulatedDevice> Known = new List<SimulatedDevice>();

        public static bool AdapterPresent { get; private set; } = true;
        public static bool ClassicSupported { get; private set; } = true;
        public static bool CentralRoleSupported { get; private set; } = true;

        internal static event Action<SimulatedDevice, DeviceChange> Changed;

        internal static List<SimulatedDevice> Devices
        {
            get { lock (Gate) return Known.ToList(); }
        }

        public static void SetAdapter(bool present, bool classicSupported = true, bool centralRoleSupported = true)
        {
            AdapterPresent = present;
            ClassicSupported = classicSupported;
            CentralRoleSupported = centralRoleSupported;
        }

        public static SimulatedDevice AddDevice(SimulatedDevice device)
        {
            lock (Gate) Known.Add(device);
            if (device.InRange)
                Changed?.Invoke(device, DeviceChange.CameInRange);
            return device;
        }

        public static void SetInRange(ulong address, bool inRange)
        {
            var device = Find(address);
            if (device.inRange == inRange)
                return;
            device.inRange = inRange;
            if (!inRange)
                device.SetConnected(false);
            Changed?.Invoke(device, inRange ? DeviceChange.CameInRange : DeviceChange.WentOutOfRange);
        }

        public static void SetSignalStrength(ulong address, int? signalStrength)
        {
            var device = Find(address);
            device.signalStrength = signalStrength;
            Changed?.Invoke(device, DeviceChange.SignalChanged);
        }

        /// <summary>
        /// Forgets every device and watcher and restores the default adapter.
        /// </summary>
        public static void Reset()
        {
            lock (Gate) Known.Clear();
            Changed = null;
            SetAdapter(true);
        }

        internal static SimulatedDevice Find(ulong address, bool? lowEnergy = null)
        {
            return Devices.FirstOrDefault(d => d.BluetoothAddress == address && (lowEnergy == null || d.IsLowEnergy == lowEnergy));
        }

        internal static string AqsBoolean(bool value) => "System.StructuredQueryType.Boolean#" + (value ? "True" : "False");

        internal static string Selector(bool lowEnergy, string key, string value)
        {
            var protocolId = lowEnergy ? SimulatedDevice.LowEnergyProtocolId : SimulatedDevice.ClassicProtocolId;
            return "System.Devices.Aep.ProtocolId:=\"{" + protocolId + "}\" AND " + key + ":=" + value;
        }

        private static string Value(SimulatedDevice device, string key)
        {
            switch (key)
            {
                case "System.Devices.Aep.ProtocolId": return "\"{" + device.ProtocolId + "}\"";
                case "System.Devices.Aep.IsConnected": return AqsBoolean(device.IsConnected);
                case "System.Devices.Aep.IsPaired": return AqsBoolean(device.IsPaired);
                case "System.ItemNameDisplay": return "\"" + device.Name + "\"";
                default: return null;
            }
        }

        /// <summary>
        /// Evaluates a filter of key:=value clauses joined by AND, or several such filters in
        /// parentheses joined by OR.
        /// </summary>
        internal static bool Matches(SimulatedDevice device, string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            return filter.Split(" OR ").Any(alternative =>
                alternative.Trim().TrimStart('(').TrimEnd(')').Split(" AND ").All(clause =>
                {
                    var parts = clause.Split(":=", 2);
                    return parts.Length == 2 && string.Equals(Value(device, parts[0].Trim()), parts[1].Trim(), StringComparison.OrdinalIgnoreCase);
                }));
        }

        internal static ulong ParseAddress(string text)
        {
            return ulong.Parse(text.Trim('(', ')').Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}
