// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// IBuffer has no members here, unlike the Windows interface, which exposes Capacity and
    /// Length.
    /// </summary>
    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    public enum InputStreamOptions
    {
        Partial = 1
    }

    internal class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }
    }

    /// <summary>
    /// LoadAsync waits until at least one byte has come (Partial, the option the library sets) and
    /// returns 0 once the device has disconnected with nothing left to read.
    /// </summary>
    public class DataReader
    {
        private readonly EchoLink _link;
        private readonly List<byte> _loaded = new List<byte>();

        public DataReader(IInputStream inputStream)
        {
            // Any stream other than the stub link fails this cast, whereas the Windows DataReader
            // accepts any IInputStream.
            _link = (EchoLink)inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }
        public uint UnconsumedBufferLength => (uint)_loaded.Count;

        /// <summary>
        /// InputStreamOptions is ignored here: loading returns as soon as some bytes arrive,
        /// whereas Windows with None waits for the full count.
        /// </summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var bytes = await _link.ReadAsync((int)count);
            _loaded.AddRange(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer ReadBuffer(uint length)
        {
            var bytes = _loaded.Take((int)length).ToArray();
            _loaded.RemoveRange(0, bytes.Length);
            return new ByteBuffer(bytes);
        }
    }

    public class DataWriter
    {
        private readonly EchoLink _link;
        private readonly List<byte> _unstored = new List<byte>();

        public DataWriter(IOutputStream outputStream)
        {
            _link = (EchoLink)outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            _unstored.AddRange(value);
        }

        public Task<uint> StoreAsync()
        {
            var bytes = _unstored.ToArray();
            _unstored.Clear();
            _link.Write(bytes);
            return Task.FromResult((uint)bytes.Length);
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// The socket link to a classic dive computer, which sends back every byte written to it.
    /// </summary>
    internal class EchoLink : IInputStream, IOutputStream
    {
        private readonly SimulatedDevice _device;
        private readonly Queue<byte> _pending = new Queue<byte>();
        private readonly SemaphoreSlim _changed = new SemaphoreSlim(0);

        internal EchoLink(SimulatedDevice device)
        {
            _device = device;
            device.ConnectionChanged += () => _changed.Release();
        }

        internal void Write(byte[] bytes)
        {
            if (!_device.IsConnected)
                throw new InvalidOperationException("The connection is closed.");
            _device.Received.Add(bytes);
            lock (_pending)
                foreach (var b in bytes)
                    _pending.Enqueue(b);
            _changed.Release();
        }

        internal async Task<byte[]> ReadAsync(int count)
        {
            while (true)
            {
                lock (_pending)
                    if (_pending.Count > 0)
                        return Enumerable.Range(0, Math.Min(count, _pending.Count)).Select(_ => _pending.Dequeue()).ToArray();
                if (!_device.IsConnected)
                    return new byte[0];
                await _changed.WaitAsync();
            }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static byte[] ToArray(this IBuffer source) => (byte[])((ByteBuffer)source).Bytes.Clone();
    }
}
