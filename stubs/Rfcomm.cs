// Stand-in for the Windows Bluetooth stack and the dive computers around it (see README): not Windows
// code, it answers the library from the simulated devices in SimulatedBluetooth.
using System;
using System.Collections.Generic;
using StandIn;
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid)
        {
            Uuid = uuid;
        }

        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId(Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"));

        public Guid Uuid { get; }
    }

    public class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(BluetoothError error, IReadOnlyList<RfcommDeviceService> services)
        {
            Error = error;
            Services = services;
        }

        public BluetoothError Error { get; }
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    /// <summary>
    /// The serial port service of a classic device, reached by a StreamSocket at its host name.
    /// </summary>
    public class RfcommDeviceService
    {
        internal RfcommDeviceService(SimulatedDevice device)
        {
            ConnectionHostName = new HostName("(" + device.AddressText + ")");
        }

        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName => "{" + ServiceId.Uuid + "}";
        public RfcommServiceId ServiceId => RfcommServiceId.SerialPort;
    }
}
