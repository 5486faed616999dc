// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
