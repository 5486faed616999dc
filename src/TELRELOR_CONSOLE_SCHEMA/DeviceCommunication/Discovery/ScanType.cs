/*
 * Scan type codes; calls and results pass them as plain ints, cast to and from this enum.
 */
namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    public enum ScanType
    {
        Unknown = 0,
        BluetoothClassic = 1,
        BluetoothLE = 2,
        Dual = 3,
        Auto = 4,
        BluetoothLEAdvertisementBackgroundAcceptAllDevices = 5,
        BluetoothLEAdvertisementBackgroundFilterDevices = 6
    }
}
