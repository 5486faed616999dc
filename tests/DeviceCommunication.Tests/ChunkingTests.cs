/*
 * Checks the BLE chunker and the receive buffer against each other. Each frame carries the frame
 * count in byte 0 and its zero-based index in byte 1, followed by payload. The buffer rebuilds the
 * payload from such frames, restarts on an index-0 frame and ignores frames shorter than the
 * two-byte header.
 */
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
            // With no size given, 45 bytes come out as frames of 20, 20 and 11 bytes, which is 18
            // + 18 + 9 payload bytes behind the two header bytes of each.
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
            // Two bytes fit in one 23-byte frame, so the result is the header 1, 0 and then the
            // data.
            var frames = BluetoothLeChunker.ChunkData(new byte[] { 7, 8 }, 23);

            Assert.Equal(new byte[] { 1, 0, 7, 8 }, Assert.Single(frames));
        }

        [Fact]
        public void ReceiveBufferJoinsChunkerFramesAndCompletesOnTheLast()
        {
            var data = Enumerable.Range(0, 45).Select(i => (byte)i).ToArray();
            var frames = BluetoothLeChunker.ChunkData(data);
            var buffer = new BluetoothLEChunkedReceiveBuffer();

            buffer.OnData(frames[0]);
            // This is read after frame 0 of 3, so it must still be false.
            var completeAfterFirst = buffer.Complete;
            buffer.OnData(frames[1]);
            buffer.OnData(frames[2]);

            Assert.False(completeAfterFirst);
            Assert.True(buffer.Complete);
            Assert.Equal(data, buffer.Data);
        }

        [Fact]
        public void FirstFrameOfANextMessageDropsTheLastOne()
        {
            var buffer = new BluetoothLEChunkedReceiveBuffer();
            buffer.OnData(new byte[] { 1, 0, 1, 2 });
            var first = buffer.Data;

            // Index 0 opens a new two-frame message, so the finished one-frame message is dropped
            // rather than joined to it.
            buffer.OnData(new byte[] { 2, 0, 5, 6 });
            var completeAfterStart = buffer.Complete;
            buffer.OnData(new byte[] { 2, 1, 7 });

            Assert.Equal(new byte[] { 1, 2 }, first);
            Assert.False(completeAfterStart);
            Assert.Equal(new byte[] { 5, 6, 7 }, buffer.Data);
        }

        [Fact]
        public void ShortFramesAreIgnored()
        {
            var buffer = new BluetoothLEChunkedReceiveBuffer();

            // A one-byte frame and null both fall short of the two-byte header.
            buffer.OnData(new byte[] { 1 });
            buffer.OnData(null);

            Assert.False(buffer.Complete);
            Assert.Empty(buffer.Data);
        }
    }
}
