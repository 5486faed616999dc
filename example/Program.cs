// Example caller: discovers, pairs, connects and exchanges a message with the stand-in's simulated dive computers.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Assets.Scripts.DeviceCommunication;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using SELNOTOR.DeviceCommunication.Discovery.Windows10;
using StandIn;
using TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;

// These hex strings match the BluetoothAddress values of the two simulated devices added below
// (0x1A7DDA7113 and 0xC0FFEE0042). LowEnergyPin equals the LE device's Pin, so pairing it with
// this PIN succeeds.
const string ClassicAddress = "1A7DDA7113", LowEnergyAddress = "C0FFEE0042", LowEnergyPin = "246810";
var timeout = TimeSpan.FromSeconds(5);
void Show(string step, bool success, int errorCode, string errorMessage, string data = "") =>
    Console.WriteLine($"{step}: Success={success} ErrorCode={errorCode} ErrorMessage={errorMessage} {data}");

// The Classic device gets the connector's Classic class-of-device value and a PIN of its own, but
// this program never pairs it.
SimulatedBluetooth.AddDevice(new SimulatedDevice { BluetoothAddress = 0x1A7DDA7113, Name = "Classic dive computer", ClassOfDevice = Windows10DeviceConnector.BT_CLASSIC_CLASS_OF_DEVICE, Pin = "0000" });
var lowEnergy = new SimulatedDevice { BluetoothAddress = 0xC0FFEE0042, Name = "LE dive computer", IsLowEnergy = true, Pin = LowEnergyPin };
// One GATT service/characteristic pair, built from the UUIDs in Constants.BtleUuids, is what the
// simulated LE device lists when its services are queried.
lowEnergy.GattServices.Add((Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP), Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_PCHMP_UP)));
SimulatedBluetooth.AddDevice(lowEnergy);

var discoverer = new Windows10DeviceDiscoverer();
var types = await discoverer.GetAvailableScanTypesAsync();
Show("Scan types", types.Success, types.ErrorCode, types.ErrorMessage, string.Join(", ", types.AvailableScanTypes.Select(t => (ScanType)t)));
var discovered = 0;
// The discovery handlers complete these sources so the program can await events. TrySetResult is
// used because a source may be completed more than once without throwing.
var bothDiscovered = new TaskCompletionSource<bool>();
var scanFinished = new TaskCompletionSource<bool>();
discoverer.OnDeviceDiscovered += (sender, device) =>
{
    Console.WriteLine($"Discovered: {device.Name} ConnectionType={device.ConnectionType} SignalStrength={device.SignalStrength} Id={device.Id}");
    // Interlocked.Increment returns the new count, so only the call that sees 2 completes the
    // source, even if handlers run on several threads.
    if (Interlocked.Increment(ref discovered) == 2) bothDiscovered.TrySetResult(true);
};
discoverer.OnScanFinished += (sender, args) => scanFinished.TrySetResult(true);
var scan = await discoverer.ScanForDevicesAsync((int)ScanType.Auto);
Show("Scan", scan.Success, scan.ErrorCode, scan.ErrorMessage, "InitiatedScanType=" + (ScanType)scan.InitiatedScanType);
// WaitAsync throws TimeoutException if both devices are not reported within the 5 second timeout,
// and the uncaught exception ends the program.
await bothDiscovered.Task.WaitAsync(timeout);
var stop = await discoverer.StopScanForDevicesAsync();
// The scan is stopped first, then the program waits for OnScanFinished before printing the stop
// result.
await scanFinished.Task.WaitAsync(timeout);
Show("Stop scan", stop.Success, stop.ErrorCode, stop.ErrorMessage);

// Connection type 2 is the BluetoothLE code. The PIN callback ignores the address it is given and
// always returns LowEnergyPin.
var pair = await Windows10DevicePairing.PairDeviceAsync(LowEnergyAddress, 2, address => LowEnergyPin);
Show("Pair " + LowEnergyAddress, pair.Success, pair.ErrorCode, pair.ErrorMessage);
foreach (var device in await discoverer.GetBondedDevicesAsync())
    Console.WriteLine($"Bonded: {device.Name} ConnectionType={device.ConnectionType}");

var connector = new Windows10DeviceConnector(address => LowEnergyPin);
// Command-line arguments are joined with spaces and UTF-8 encoded; without arguments the 20-byte
// default text is sent.
var text = Encoding.UTF8.GetBytes(args.Length > 0 ? string.Join(" ", args) : "Hello, dive computer");
// Each address is paired with its ConnectionType code: 1 is Classic and 2 is LE.
foreach (var (address, connectionType) in new[] { (ClassicAddress, 1), (LowEnergyAddress, 2) })
{
    var protocols = await connector.GetAvailableConnectionProtocols(address, connectionType);
    Show("Protocols " + address, protocols.Success, protocols.ErrorCode, protocols.ErrorMessage, string.Join(", ", protocols.ConnectionProtocols));
    var connect = await connector.ConnectToDeviceAsync(address, connectionType);
    Show("Connect " + address, connect.Success, connect.ErrorCode, connect.ErrorMessage);
    // A failed connect skips the send, read and disconnect for that device and moves to the next
    // one.
    if (!connect.Success)
        continue;
    var link = connect.DeviceConnection;
    link.OnDeviceDisconnected += (sender, disconnectedAddress) => Console.WriteLine("Disconnected: " + disconnectedAddress);
    // Classic messages get Win10BTClassicDatalink.SLIP_END appended, so the 20-byte default
    // becomes 21 bytes, while LE messages are sent unchanged. The hex printed below is of the
    // bytes actually sent.
    var message = connectionType == 1 ? text.Append(Win10BTClassicDatalink.SLIP_END).ToArray() : text;
    var send = await link.SendAsync(message);
    Show("Send", send.Success, send.ErrorCode, send.ErrorMessage, Convert.ToHexString(message));
    var read = await link.readFrameAsync(2000);
    // Read data is only turned into hex when the read succeeded.
    Show("Read frame", read.Success, read.ErrorCode, read.ErrorMessage, read.Success ? Convert.ToHexString(read.Data) : "");
    var disconnect = await link.Disconnect();
    Show("Disconnect", disconnect.Success, disconnect.ErrorCode, disconnect.ErrorMessage);
}

// Only the LE device was paired above, so only it is unpaired.
var unpair = await Windows10DevicePairing.UnpairAsync(LowEnergyAddress, 2);
Show("Unpair " + LowEnergyAddress, unpair.Success, unpair.ErrorCode, unpair.ErrorMessage);
