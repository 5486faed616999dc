namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication
{
    /// <summary>
    /// Connection type codes shared by IDeviceConnector and the data links.
    /// </summary>
    public enum ConnectionType
    {
        BluetoothClassic = 1,
        BluetoothLE = 2
    }
}
