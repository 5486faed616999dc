/*
 * Runs the Windows 10 discoverer against the simulated adapter and devices, collecting its events
 * through TaskCompletionSources that each test awaits before asserting. The tests cover the scan
 * type that Auto resolves to, and the Discovered, Updated and Removed events as devices arrive,
 * change signal and leave range. They also cover a new scan ending the previous one, the
 * bonded-device list, and the error codes for a missing adapter, unsupported or unknown types, and
 * stopping with no scan running.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Discovery.Windows10;
using StandIn;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class DiscoveryTests : Simulation
    {
        private readonly Windows10DeviceDiscoverer _discoverer = new Windows10DeviceDiscoverer();

        [Fact]
        public async Task ScanFindsBothKindsThenStopsAndListsBondedDevices()
        {
            var classic = Classic(0x1A7DDA7113, name: "Classic DC");
            // The device is paired but has no signal value; the discoverer reports it as 0, and
            // only this device appears among the bonded devices.
            LowEnergy(0xC0FFEE, paired: true, name: "LE DC");
            SimulatedBluetooth.SetSignalStrength(0xC0FFEE, null);
            var found = new ConcurrentDictionary<string, DiscoveredDevice>();
            var bothFound = new TaskCompletionSource<bool>();
            _discoverer.OnDeviceDiscovered += (s, d) =>
            {
                found[d.Name] = d;
                // Results are keyed by name, so the wait ends once both distinct names have
                // arrived, however often each one was reported.
                if (found.Count == 2) bothFound.TrySetResult(true);
            };
            var finished = new TaskCompletionSource<bool>();
            _discoverer.OnScanFinished += (s, e) => finished.TrySetResult(true);

            // With the default adapter, which supports classic, Auto starts a Dual scan.
            var scan = await _discoverer.ScanForDevicesAsync((int)ScanType.Auto);
            await Within(bothFound);
            var stop = await _discoverer.StopScanForDevicesAsync();
            await Within(finished);
            var bonded = await _discoverer.GetBondedDevicesAsync();

            Assert.True(scan.Success);
            Assert.Equal((int)ScanType.Dual, scan.InitiatedScanType);
            Assert.Equal((int)ConnectionType.BluetoothClassic, found["Classic DC"].ConnectionType);
            // The classic device's Id is the system id from SimulatedDevice.Id, not a bare
            // address.
            Assert.Equal(classic.Id, found["Classic DC"].Id);
            Assert.Equal((int)ConnectionType.BluetoothLE, found["LE DC"].ConnectionType);
            Assert.Equal(0, found["LE DC"].SignalStrength);
            Assert.True(stop.Success);
            var paired = Assert.Single(bonded);
            Assert.Equal("LE DC", paired.Name);
            Assert.True(paired.Bonded);
        }

        [Fact]
        public async Task BondedClassicDevicesOfOneNameKeepTheirOwnIds()
        {
            // Neither device is given a name, and the bonded list must hold both ids in the order
            // the devices were added.
            var first = Classic(0x1A7DDA7113, paired: true);
            var second = Classic(0x1A7DDA7114, paired: true);

            var bonded = await _discoverer.GetBondedDevicesAsync();

            Assert.Equal(new[] { first.Id, second.Id }, bonded.Select(d => d.Id));
        }

        [Fact]
        public async Task NewScanStopsTheLastAndOutlivesADeviceThatCameAndWent()
        {
            LowEnergy(0xC0FFEE);
            var finished = new TaskCompletionSource<bool>();
            var laterFound = new TaskCompletionSource<bool>();
            _discoverer.OnScanFinished += (s, e) => finished.TrySetResult(true);
            _discoverer.OnDeviceDiscovered += (s, d) =>
            {
                if (d.Name == "Later DC") laterFound.TrySetResult(true);
            };

            await _discoverer.ScanForDevicesAsync((int)ScanType.Dual);
            // Starting the LE scan ends the Dual one, which raises OnScanFinished.
            await _discoverer.ScanForDevicesAsync((int)ScanType.BluetoothLE);
            await Within(finished);
            LowEnergy(0xBEEF, name: "Passing DC");
            // This device comes in range and leaves again while the scan runs; a later arrival
            // must still be reported, so the scan has not stopped because of it.
            SimulatedBluetooth.SetInRange(0xBEEF, false);
            LowEnergy(0xF00D, name: "Later DC");
            await Within(laterFound);
            await _discoverer.StopScanForDevicesAsync();
        }

        [Fact]
        public async Task NoAdapterGivesCodeTwo()
        {
            // With no adapter, both the type query and a scan return code 2.
            SimulatedBluetooth.SetAdapter(false);

            var types = await _discoverer.GetAvailableScanTypesAsync();
            var scan = await _discoverer.ScanForDevicesAsync((int)ScanType.Auto);

            Assert.Equal(2, types.ErrorCode);
            Assert.Equal(2, scan.ErrorCode);
        }

        [Fact]
        public async Task AdapterWithoutClassicOffersAndAutoChoosesLowEnergyOnly()
        {
            SimulatedBluetooth.SetAdapter(true, classicSupported: false);

            var types = await _discoverer.GetAvailableScanTypesAsync();
            var classic = await _discoverer.ScanForDevicesAsync((int)ScanType.BluetoothClassic);
            var auto = await _discoverer.ScanForDevicesAsync((int)ScanType.Auto);
            await _discoverer.StopScanForDevicesAsync();

            // Classic is dropped from the available types, an explicit classic scan returns code
            // 1, and Auto falls back to BluetoothLE.
            Assert.Equal(new[] { 2, 5, 6 }, types.AvailableScanTypes);
            Assert.Equal(1, classic.ErrorCode);
            Assert.Equal((int)ScanType.BluetoothLE, auto.InitiatedScanType);
        }

        [Fact]
        public async Task UnknownAndUnsupportedScanTypesFail()
        {
            Assert.Equal(3, (await _discoverer.ScanForDevicesAsync((int)ScanType.Unknown)).ErrorCode);
            // ScanType.Unknown gives code 3, while the raw value 42 gives code 1.
            Assert.Equal(1, (await _discoverer.ScanForDevicesAsync(42)).ErrorCode);
        }

        [Fact]
        public async Task SignalChangeAndLeavingRangeReachUpdatedAndRemoved()
        {
            LowEnergy(0xC0FFEE);
            var discovered = new TaskCompletionSource<bool>();
            var updated = new TaskCompletionSource<int>();
            var noSignalUpdated = new TaskCompletionSource<int>();
            var removed = new TaskCompletionSource<string>();
            _discoverer.OnDeviceDiscovered += (s, d) => discovered.TrySetResult(true);
            _discoverer.OnDeviceUpdated += (s, d) =>
            {
                // The first update fills updated; once that is set, TrySetResult returns false and
                // the next update goes to noSignalUpdated.
                if (!updated.TrySetResult(d.SignalStrength)) noSignalUpdated.TrySetResult(d.SignalStrength);
            };
            _discoverer.OnDeviceRemoved += (s, d) => removed.TrySetResult(d.Name);

            await _discoverer.ScanForDevicesAsync((int)ScanType.BluetoothLE);
            await Within(discovered);
            SimulatedBluetooth.SetSignalStrength(0xC0FFEE, -42);
            var signal = await Within(updated);
            SimulatedBluetooth.SetSignalStrength(0xC0FFEE, null);
            // A null signal strength arrives in the update as 0.
            var noSignal = await Within(noSignalUpdated);
            // SetInRange false raises WentOutOfRange, which the discoverer reports through
            // OnDeviceRemoved with the device's name.
            SimulatedBluetooth.SetInRange(0xC0FFEE, false);
            var name = await Within(removed);
            await _discoverer.StopScanForDevicesAsync();

            Assert.Equal(-42, signal);
            Assert.Equal(0, noSignal);
            Assert.Equal("LE DC", name);
        }

        [Fact]
        public async Task AdvertisementsComeAsUpdatesWithHexAddress()
        {
            LowEnergy(0xC0FFEE);
            var updated = new TaskCompletionSource<DiscoveredDevice>();
            _discoverer.OnDeviceUpdated += (s, d) => updated.TrySetResult(d);

            // This scan type reports devices it sees through OnDeviceUpdated, and their Id is the
            // address in hex with no separators.
            var scan = await _discoverer.ScanForDevicesAsync((int)ScanType.BluetoothLEAdvertisementBackgroundAcceptAllDevices);
            var device = await Within(updated);
            await _discoverer.StopScanForDevicesAsync();

            Assert.True(scan.Success);
            Assert.Equal("C0FFEE", device.Id);
            Assert.Equal((int)ConnectionType.BluetoothLE, device.ConnectionType);
        }

        [Fact]
        public async Task StopWithoutScanGivesCodeOne()
        {
            // Stopping when no scan is running fails with code 1.
            var stop = await _discoverer.StopScanForDevicesAsync();

            Assert.False(stop.Success);
            Assert.Equal(1, stop.ErrorCode);
        }
    }
}
