namespace SELNOTOR.DeviceCommunication.Discovery.Windows10.Helpers
{
    /// <summary>
    /// Device property keys and Bluetooth protocol ids read by the device mapping.
    /// </summary>
    public static class Constants
    {
        public const string AepIsConnected = "System.Devices.Aep.IsConnected";
        public const string AepProtocolId = "System.Devices.AepService.ProtocolId";
        public const string SignalStrength = "System.Devices.Aep.SignalStrength";
        /// <summary>
        /// DEVPKEY_Bluetooth_ClassOfDevice.
        /// </summary>
        public const string BtdDeviceClass = "{2BD67D8B-8BEB-48D5-87E0-6CDA3428040A} 10";

        /// <summary>
        /// Compared with the AepProtocolId property to decide whether the link is Classic or LE.
        /// </summary>
        public const string BluetoothClassicProtocolGuid = "e0cbf06c-cd8b-4647-bb8a-263b43f0f974";
        public const string BleProtocolGuid = "bb7bb05e-5972-42b5-94fc-76eaa7084d49";
    }
}
