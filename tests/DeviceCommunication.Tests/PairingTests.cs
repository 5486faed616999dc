/*
 * Exercises pairing and unpairing through Windows10DevicePairing against simulated devices. Each
 * test registers devices through the Simulation base, then checks the returned result's Success
 * and ErrorCode together with the device's IsPaired flag. The tests pass type 1 for classic
 * devices and type 2 for low-energy ones, and they expect every failure to report error code 1.
 */
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class PairingTests : Simulation
    {
        [Fact]
        public async Task ClassicDevicePairsWithFixedPinAndUnpairs()
        {
            var device = Classic(0x1A7DDA7113, pin: "0000");

            // No PIN callback is passed here, yet pairing with the device whose PIN is "0000" is
            // still expected to succeed.
            var paired = await Windows10DevicePairing.PairDeviceAsync("1A7DDA7113", 1, null);
            // IsPaired is read between the two calls because the unpair that follows clears it.
            var pairedState = device.IsPaired;
            var unpaired = await Windows10DevicePairing.UnpairAsync("1A7DDA7113", 1);

            Assert.True(paired.Success);
            Assert.True(pairedState);
            Assert.True(unpaired.Success);
            Assert.False(device.IsPaired);
        }

        [Fact]
        public async Task LowEnergyPinComesFromCallbackGivenHexAddress()
        {
            var device = LowEnergy(0x00C0FFEE, pin: "123456");
            string askedFor = null;

            var result = await Windows10DevicePairing.PairDeviceAsync("00C0FFEE", 2, address => { askedFor = address; return "123456"; });

            Assert.True(result.Success);
            // The callback gets the address with its leading zeros dropped, so "00C0FFEE" arrives
            // as "C0FFEE".
            Assert.Equal("C0FFEE", askedFor);
            Assert.True(device.IsPaired);
        }

        [Fact]
        public async Task WrongPinFailsWithCodeOne()
        {
            var device = LowEnergy(0xC0FFEE, pin: "123456");

            // The callback answers "654321" while the device expects "123456", so pairing must
            // fail and leave the device unpaired.
            var result = await Windows10DevicePairing.PairDeviceAsync("C0FFEE", 2, address => "654321");

            Assert.False(result.Success);
            Assert.Equal(1, result.ErrorCode);
            Assert.False(device.IsPaired);
        }

        [Fact]
        public async Task AlreadyPairedAndNotPairedCountAsSuccess()
        {
            // Pairing a device that is already paired, and unpairing one that was never paired,
            // both count as success.
            Classic(0x1A7DDA7113, pin: "9999", paired: true);
            LowEnergy(0xC0FFEE);

            Assert.True((await Windows10DevicePairing.PairDeviceAsync("1A7DDA7113", 1, null)).Success);
            Assert.True((await Windows10DevicePairing.UnpairAsync("C0FFEE", 2)).Success);
        }

        [Fact]
        public async Task BadAddressUnknownDeviceOrUnknownTypeGivesCodeOne()
        {
            Classic(0x1A7DDA7113);

            // Covers a malformed address ("0x1A:7D", "zz"), type 3, and the unregistered address
            // "ABCDEF" for both types, and expects error code 1 in every case.
            Assert.Equal(1, (await Windows10DevicePairing.PairDeviceAsync("0x1A:7D", 1, null)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.PairDeviceAsync("1A7DDA7113", 3, null)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.UnpairAsync("zz", 1)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.UnpairAsync("1A7DDA7113", 3)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.PairDeviceAsync("ABCDEF", 1, null)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.PairDeviceAsync("ABCDEF", 2, address => "0000")).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.UnpairAsync("ABCDEF", 1)).ErrorCode);
            Assert.Equal(1, (await Windows10DevicePairing.UnpairAsync("ABCDEF", 2)).ErrorCode);
        }
    }
}
