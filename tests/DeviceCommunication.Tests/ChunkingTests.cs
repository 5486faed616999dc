using System.Linq;
using SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking;
using Xunit;

namespace DeviceCommunication.Tests
{
    public class ChunkingTests
    {
        [Fact]
        public void ChunkDataSplitsPayloadBehindCountAndIndexHeader()
        {
            var data = Enumerable.Range(0, 45).Select(i => (byte)i).ToArray();

            var frames = BluetoothLeChunker.ChunkData(data);

            Assert.Equal(new[] { 20, 20, 11 }, frames.Select(f => f.Length));
            Assert.Equal(new[] { 0, 1, 2 }, frames.Select(f => (int)f[1]));
            Assert.All(frames, f => Assert.Equal(3, f[0]));
            Assert.Equal(data, frames.SelectMany(f => f.Skip(2)));
        }

        [Fact]
        public void ChunkDataKeepsShortDataInOneFrame()
        {
            var frames = BluetoothLeChunker.ChunkData(new byte[] { 7, 8 }, 23);

            Assert.Equal(new byte[] { 1, 0, 7, 8 }, Assert.Single(frames));
        }

        [Fact]
        public void IndexZeroStartsAMessageAndCompletesIt()
        {
            var buffer = new BluetoothLEChunkedReceiveBuffer();
            buffer.OnData(new byte[] { 3, 9, 1, 1 });

            buffer.OnData(new byte[] { 0, 1, 5, 6 });

            Assert.True(buffer.Complete);
            Assert.Equal(new byte[] { 5, 6 }, buffer.Data);
        }

        [Fact]
        public void ShortFramesAreIgnored()
        {
            var buffer = new BluetoothLEChunkedReceiveBuffer();

            buffer.OnData(new byte[] { 1 });
            buffer.OnData(null);

            Assert.False(buffer.Complete);
            Assert.Empty(buffer.Data);
        }

        [Fact]
        public void CompletesWhenIndexIsTotalPlusOne()
        {
            var buffer = new BluetoothLEChunkedReceiveBuffer();

            buffer.OnData(new byte[] { 1, 5, 10 });
            Assert.False(buffer.Complete);
            buffer.OnData(new byte[] { 6, 5, 11 });

            Assert.True(buffer.Complete);
            Assert.Equal(new byte[] { 10, 11 }, buffer.Data);
        }
    }
}
