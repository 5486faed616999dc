// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Threading.Tasks;
using StandIn;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public class HostName
    {
        public HostName(string hostName)
        {
            RawName = hostName;
        }

        public string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket = 0
    }

    /// <summary>
    /// Connects to the classic dive computer at a host name "(aa:bb:cc:dd:ee:ff)" over an
    /// in-memory link that echoes every byte written to it; Dispose closes that link.
    /// </summary>
    public class StreamSocket : IDisposable
    {
        private EchoLink _link;
        private SimulatedDevice _device;

        public IInputStream InputStream => _link;
        public IOutputStream OutputStream => _link;

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            var device = SimulatedBluetooth.Find(SimulatedBluetooth.ParseAddress(remoteHostName.RawName), false);
            if (device == null || !device.InRange || device.RefusesSockets)
                throw new InvalidOperationException("The remote device did not accept the connection: " + remoteHostName.RawName);
            _link = new EchoLink(device);
            _device = device;
            device.SetConnected(true);
            return Task.CompletedTask;
        }

        public void Dispose() => _device?.SetConnected(false);
    }
}
