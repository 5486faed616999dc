/*
 * Gives tests a base that clears the shared simulated Bluetooth state before each test and can
 * register classic or low-energy devices in it. That state is static, so the assembly attribute
 * turns off parallel test runs to keep tests from seeing each other's devices.
 */
using System;
using System.Threading.Tasks;
using Assets.Scripts.DeviceCommunication;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceCommunication.Tests
{
    /// <summary>
    /// Builds the simulated dive computers the tests talk to.
    /// </summary>
    public abstract class Simulation
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from an empty
        /// simulation.
        /// </summary>
        protected Simulation()
        {
            SimulatedBluetooth.Reset();
        }

        protected static SimulatedDevice Classic(ulong address, string pin = "0000", bool paired = false, string name = "Classic DC")
        {
            // The device is marked as classic only through ClassOfDevice, which is set to the
            // connector's classic constant.
            return SimulatedBluetooth.AddDevice(new SimulatedDevice
            {
                BluetoothAddress = address, Name = name, Pin = pin, IsPaired = paired, ClassOfDevice = Windows10DeviceConnector.BT_CLASSIC_CLASS_OF_DEVICE
            });
        }

        protected static SimulatedDevice LowEnergy(ulong address, bool pchmp = true, bool legacy = false, string pin = null, bool paired = false, string name = "LE DC")
        {
            var device = new SimulatedDevice { BluetoothAddress = address, Name = name, IsLowEnergy = true, Pin = pin, IsPaired = paired };
            // Each flag adds one service and characteristic pair, so a device can expose both
            // pairs, either one, or neither.
            if (pchmp)
                device.GattServices.Add((Guid.Parse(Constants.BtleUuids.SERVICE_PCHMP_UP), Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_PCHMP_UP)));
            if (legacy)
                device.GattServices.Add((Guid.Parse(Constants.BtleUuids.SERVICE_LEGACY), Guid.Parse(Constants.BtleUuids.CHARACTERISTIC_LEGACY)));
            return SimulatedBluetooth.AddDevice(device);
        }

        /// <summary>
        /// Awaits a callback-driven result and throws TimeoutException after five seconds, so a
        /// missing callback cannot hang the test.
        /// </summary>
        protected static Task<T> Within<T>(TaskCompletionSource<T> source) => source.Task.WaitAsync(Timeout);
    }
}
