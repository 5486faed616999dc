/*
 * Drives the Windows 10 connector over classic Bluetooth against simulated devices whose socket
 * echoes every written byte back, so each send can be read back as frames ending at a 0xC0 byte.
 * The tests cover pairing by PIN, the protocol query before and after pairing, refused sockets,
 * the redirect of a low energy request to classic, frame splitting, and the error codes for bad
 * addresses and types.
 */
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class ClassicTests : Simulation
    {
        private readonly Windows10DeviceConnector _connector = new Windows10DeviceConnector(address => "123456");

        [Fact]
        public async Task ConnectPairsSendsReadsFrameAndDisconnects()
        {
            var device = Classic(0x1A7DDA7113, pin: "0000");

            var connect = await _connector.ConnectToDeviceAsync("1A7DDA7113", 1);
            var link = connect.DeviceConnection;
            var disconnected = new TaskCompletionSource<string>();
            link.OnDeviceDisconnected += (s, address) => disconnected.TrySetResult(address);
            var send = await link.SendAsync(new byte[] { 1, 2, 0xC0 });
            // The echo link sends the three bytes back, and the trailing 0xC0 ends them as one
            // frame, which leaves FramesReady at 0 once it is read.
            var read = await link.readFrameAsync(2000);
            var disconnect = await link.Disconnect();

            Assert.True(connect.Success);
            Assert.True(device.IsPaired);
            Assert.True(send.Success);
            Assert.Equal(new byte[] { 1, 2, 0xC0 }, read.Data);
            Assert.Equal(0, link.FramesReady);
            Assert.True(disconnect.Success);
            // Disconnect is reported through OnDeviceDisconnected with the address exactly as the
            // caller wrote it.
            Assert.Equal("1A7DDA7113", await Within(disconnected));
        }

        [Fact]
        public async Task QueryGivesZeroBeforePairingAndOneAfter()
        {
            Classic(0x1A7DDA7113);

            // An unpaired classic device offers protocol 0 only; after PairDeviceAsync, passed
            // null as its last argument, it offers protocol 1.
            var before = await _connector.GetAvailableConnectionProtocols("1A7DDA7113", 1);
            await SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10.Windows10DevicePairing.PairDeviceAsync("1A7DDA7113", 1, null);
            var after = await _connector.GetAvailableConnectionProtocols("1A7DDA7113", 1);

            Assert.Equal(new[] { 0 }, before.ConnectionProtocols);
            Assert.Equal(new[] { 1 }, after.ConnectionProtocols);
            // Code 3 comes for a hex address that no simulated device has, while a string that
            // does not parse as hex gives code 1.
            Assert.Equal(3, (await _connector.GetAvailableConnectionProtocols("ABCDEF", 1)).ErrorCode);
            Assert.Equal(3, (await _connector.ConnectToDeviceAsync("ABCDEF", 1)).ErrorCode);
            Assert.Equal(1, (await _connector.GetAvailableConnectionProtocols("not hex", 1)).ErrorCode);
        }

        [Fact]
        public async Task OtherPinGivesThePairingError()
        {
            Classic(0x1A7DDA7113, pin: "4321");

            // The device here asks for 4321 and pairing fails, giving code 1 with
            // AuthenticationFailure in the message.
            var connect = await _connector.ConnectToDeviceAsync("1A7DDA7113", 1);

            Assert.False(connect.Success);
            Assert.Equal(1, connect.ErrorCode);
            Assert.Contains("AuthenticationFailure", connect.ErrorMessage);
        }

        [Fact]
        public async Task RefusingDeviceGivesCodeOneAfterRetries()
        {
            // The device is already paired, so the failure comes from the socket, whose
            // ConnectAsync in the stub throws for a device that refuses sockets.
            Classic(0x1A7DDA7113, paired: true).RefusesSockets = true;

            var connect = await _connector.ConnectToDeviceAsync("1A7DDA7113", 1);

            Assert.False(connect.Success);
            Assert.Equal(1, connect.ErrorCode);
            Assert.StartsWith("Connect to socket failed", connect.ErrorMessage);
        }

        [Fact]
        public async Task ClassOfDeviceRedirectsLowEnergyTypeToClassic()
        {
            Classic(0x1A7DDA7113, paired: true);

            // Connection type 2 is asked for on a classic device, yet the link connects with
            // ConnectionType 1.
            var connect = await _connector.ConnectToDeviceAsync("1A7DDA7113", 2);

            Assert.True(connect.Success);
            Assert.Equal(1, connect.DeviceConnection.ConnectionType);
            await connect.DeviceConnection.Disconnect();
        }

        [Fact]
        public async Task BytesWithoutEndMakeNoFrameAndEachEndClosesOne()
        {
            Classic(0x1A7DDA7113, paired: true);
            var link = (await _connector.ConnectToDeviceAsync("1A7DDA7113", 1)).DeviceConnection;

            await link.SendAsync(new byte[] { 1, 2, 3 });
            // No 0xC0 arrives, so no frame completes and the 300 ms read ends with code 10; the
            // three bytes stay buffered and head the next frame.
            var read = await link.readFrameAsync(300);
            await link.SendAsync(new byte[] { 0xC0, 4, 0xC0 });
            var first = await link.readFrameAsync(2000);
            var second = await link.readFrameAsync(2000);
            await link.Disconnect();

            Assert.Equal(10, read.ErrorCode);
            Assert.Equal(new byte[] { 1, 2, 3, 0xC0 }, first.Data);
            Assert.Equal(new byte[] { 4, 0xC0 }, second.Data);
        }

        [Fact]
        public async Task UnknownConnectionTypeGivesCodeTwo()
        {
            // Type 3 is rejected with code 2 even though no device is added here.
            Assert.Equal(2, (await _connector.ConnectToDeviceAsync("1A7DDA7113", 3)).ErrorCode);
        }
    }
}
