/*
 * Drives the Windows 10 connector over Bluetooth LE against simulated GATT devices whose written
 * data comes back to be read. The tests cover the protocol query, the choice between the pchmp and
 * legacy services, chunk sizes, read timeouts, loss of the device, and repeated disconnects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.Connection.Windows10;
using StandIn;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class LowEnergyTests : Simulation
    {
        private readonly Windows10DeviceConnector _connector = new Windows10DeviceConnector(address => "123456");

        [Fact]
        public async Task QueryConnectSendReadAndDisconnect()
        {
            // With both services offered, the query lists protocol 2 before 1 and the connection
            // uses protocol 2.
            LowEnergy(0xC0FFEE, pchmp: true, legacy: true);
            var message = Enumerable.Range(1, 50).Select(i => (byte)i).ToArray();

            var query = await _connector.GetAvailableConnectionProtocols("C0FFEE", 2);
            var connect = await _connector.ConnectToDeviceAsync("C0FFEE", 2);
            var link = connect.DeviceConnection;
            var frameReady = new TaskCompletionSource<bool>();
            var disconnected = new TaskCompletionSource<string>();
            link.OnFrameReady += (s, e) => frameReady.TrySetResult(true);
            link.OnDeviceDisconnected += (s, address) => disconnected.TrySetResult(address);
            var send = await link.SendAsync(message);
            // Waits for OnFrameReady so that the read which follows finds the whole 50-byte
            // message assembled.
            await Within(frameReady);
            var read = await link.readFrameAsync(1000);
            var disconnect = await link.Disconnect();

            Assert.Equal(new[] { 2, 1 }, query.ConnectionProtocols);
            Assert.True(connect.Success);
            Assert.Equal(2, link.ConnectionType);
            Assert.Equal(2, link.ConnectionProtocol);
            Assert.True(send.Success);
            Assert.True(read.Success);
            Assert.Equal(message, read.Data);
            Assert.True(disconnect.Success);
            Assert.Equal("C0FFEE", await Within(disconnected));
        }

        [Fact]
        public async Task LegacyServiceGivesProtocolOneWithChunksCappedBelowSixtyOne()
        {
            var device = LowEnergy(0xC0FFEE, pchmp: false, legacy: true);
            // This device has a large PDU, yet under protocol 1 no written chunk exceeds 59 bytes,
            // and the 100 bytes still come back whole.
            device.MaxPduSize = 247;
            // This second device keeps the default MaxPduSize of 23, and sending 30 bytes to it
            // must still succeed.
            LowEnergy(0xBEEF, pchmp: false, legacy: true);

            var query = await _connector.GetAvailableConnectionProtocols("C0FFEE", 2);
            var link = (await _connector.ConnectToDeviceAsync("C0FFEE", 2)).DeviceConnection;
            await link.SendAsync(new byte[100]);
            var read = await link.readFrameAsync(1000);
            var smallPduLink = (await _connector.ConnectToDeviceAsync("BEEF", 2)).DeviceConnection;
            var smallPduSend = await smallPduLink.SendAsync(new byte[30]);

            Assert.Equal(new[] { 1 }, query.ConnectionProtocols);
            Assert.Equal(1, link.ConnectionProtocol);
            Assert.Equal(59, device.Received.Max(chunk => chunk.Length));
            Assert.Equal(100, read.Data.Length);
            Assert.True(smallPduSend.Success);
        }

        [Fact]
        public async Task NeitherServiceUnknownAddressAndOutOfRangeFail()
        {
            LowEnergy(0xC0FFEE, pchmp: false, legacy: false);
            LowEnergy(0xBEEF);
            // The device is out of range before any call, so both the query and the connect give
            // code 2 for this address.
            SimulatedBluetooth.SetInRange(0xBEEF, false);

            // Neither the pchmp nor the legacy service is offered, so connecting gives code 5; an
            // address that no device has gives code 3.
            Assert.Equal(5, (await _connector.ConnectToDeviceAsync("C0FFEE", 2)).ErrorCode);
            Assert.Equal(3, (await _connector.GetAvailableConnectionProtocols("ABCDEF", 2)).ErrorCode);
            Assert.Equal(3, (await _connector.ConnectToDeviceAsync("ABCDEF", 2)).ErrorCode);
            Assert.Equal(2, (await _connector.GetAvailableConnectionProtocols("BEEF", 2)).ErrorCode);
            Assert.Equal(2, (await _connector.ConnectToDeviceAsync("BEEF", 2)).ErrorCode);
        }

        [Fact]
        public async Task ReadTimesOutThenReportsLostDevice()
        {
            LowEnergy(0xC0FFEE);
            var link = (await _connector.ConnectToDeviceAsync("C0FFEE", 2)).DeviceConnection;

            // No data is written, so the 300 ms read ends with code 10.
            var timedOut = await link.readFrameAsync(300);
            // Leaving range also clears the device's connected state in the stub, and the next
            // read then fails with code 11.
            SimulatedBluetooth.SetInRange(0xC0FFEE, false);
            var lost = await link.readFrameAsync(1000);

            Assert.Equal(10, timedOut.ErrorCode);
            Assert.Equal(11, lost.ErrorCode);
        }

        [Fact]
        public async Task SecondDisconnectGivesCodeTwelve()
        {
            LowEnergy(0xC0FFEE);
            var link = (await _connector.ConnectToDeviceAsync("C0FFEE", 2)).DeviceConnection;

            Assert.True((await link.Disconnect()).Success);
            // The first Disconnect ends the link, and calling it again returns code 12.
            Assert.Equal(12, (await link.Disconnect()).ErrorCode);
        }
    }
}
