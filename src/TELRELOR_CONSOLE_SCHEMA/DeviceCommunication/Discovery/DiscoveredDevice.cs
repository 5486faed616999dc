namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    /// <summary>
    /// A device reported by a discoverer; ConnectionType holds a ConnectionType code.
    /// </summary>
    public class DiscoveredDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Bonded { get; set; }
        public bool Connected { get; set; }
        public int ConnectionType { get; set; }
        public int SignalStrength { get; set; }
        public int DeviceClass { get; set; }
    }
}
