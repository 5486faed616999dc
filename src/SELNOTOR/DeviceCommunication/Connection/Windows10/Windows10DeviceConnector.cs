/*
 * Opens connections to dive computers over Windows Bluetooth, either as Bluetooth Classic RFCOMM
 * serial links or as Bluetooth LE GATT links, and reports which connection protocols a device
 * offers. ConnectToDeviceAsync picks the path from the connection type. The Classic path parses
 * the hex address, looks up the serial-port RFCOMM service, pairs with a fixed PIN if none is
 * found, and opens a stream socket with retries. The LE path first checks whether the address is
 * really a Classic device with a given class-of-device, then reads the GATT services and prefers
 * the PCHMP service over the legacy one. Each path returns a result object with a success flag, an
 * error code and a message, and on success a data link that takes over the open device handles,
 * while GetAvailableConnectionProtocols runs the same lookups without connecting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TELRELOR;
using TELRELOR.DeviceCommunication.Connection;
using TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10;
using TELRELOR.DeviceCommunication.DataLink.BluetoothLE.Windows10;
using TELRELOR.DeviceCommunication.Discovery;
using SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace SELNOTOR.DeviceCommunication.Connection.Windows10
{
    /// <summary>
    /// Keeps no connection state between calls; each connect or query call looks the device up
    /// again from its address string.
    /// </summary>
    public class Windows10DeviceConnector : IDeviceConnector
    {
        /// <summary>
        /// Raw class-of-device value that ConnectBTLEAsync compares against to send an address down
        /// the Classic RFCOMM path instead of the LE path, even though the caller asked for LE.
        /// </summary>
        public const int BT_CLASSIC_CLASS_OF_DEVICE = 526084;

        /// <summary>
        /// Supplied by the caller and passed by ConnectToDeviceAsync into the LE path, which hands
        /// it on to ConnectToPCHMPService; the Classic pairing step uses its own fixed-PIN lambda
        /// instead.
        /// </summary>
        private Func<string, string> _getBTLEPinFunc;

        public Windows10DeviceConnector(Func<String, string> getBTLEPinFunc)
        {
            _getBTLEPinFunc = getBTLEPinFunc;
        }

        /// <summary>
        /// Connection type 1 means Bluetooth Classic and 2 means Bluetooth LE; any other value,
        /// such as 0 or 3, returns a failed result with UNKNOWN_CONNECTION_TYPE and touches no
        /// hardware.
        /// </summary>
        public async Task<ConnectToDiveComputerResult> ConnectToDeviceAsync(string address, int connectionType)
        {
            switch (connectionType)
            {
                case 1:
                    return await ConnectBTClassicAsync(address);
                case 2:
                    return await ConnectBTLEAsync(address, _getBTLEPinFunc);
                default:
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorCode = ConnectToDiveComputerResult.UNKNOWN_CONNECTION_TYPE,
                        ErrorMessage =
                            string.Format("Cannot connect to dive computer: unknown connection type [{0}]",
                                connectionType)
                    };
            }
        }

        private async Task<ConnectToDiveComputerResult> ConnectBTClassicAsync(string address)
        {
            // Starts with 4 retries, so at most five socket connect attempts are made; see the
            // catch block below.
            return await ConnectBTClassicWithRetriesAsync(address, 4);
        }

        private async Task<ConnectToDiveComputerResult> ConnectBTClassicWithRetriesAsync(string addressString,
            int retries)
        {
            ulong address;

            // The address is a bare hexadecimal string: "001A7DDA7113" parses to 0x001A7DDA7113,
            // while a "0x" prefix or colon separators make TryParse fail, and that returns
            // COULD_NOT_PARSE_ADDRESS without any retry.
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address))
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Could not parse address [" + addressString + "]",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_PARSE_ADDRESS
                };
            }

            // A null device is returned at once as COULD_NOT_CONNECT; only an exception from the
            // socket connect below leads to a retry.
            var device = await BluetoothDevice.FromBluetoothAddressAsync(address);

            if (device == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to bluetooth device",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_CONNECT
                };
            }

            // Asks for the serial-port RFCOMM service; when the list comes back empty, the code
            // pairs the device and asks again.
            var result = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);

            var service = result.Services.FirstOrDefault();

            if (service == null)
            {
                // Pairs with connection type 1 and a PIN callback that returns "0000" whatever id
                // it is given; a failed pairing passes its own error code and message straight
                // through to the caller.
                var pairResult = await Windows10DevicePairing.PairDeviceAsync(addressString, 1, (string btId) => { return "0000"; });
                if (!pairResult.Success)
                {
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorCode = pairResult.ErrorCode,
                        ErrorMessage = pairResult.ErrorMessage
                    };
                }
                // The service list is queried a second time after pairing; if it is still empty,
                // the method gives up below with error code 1.
                result = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);

                service = result.Services.FirstOrDefault();
            }

            if (service == null)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Could not connect to RFcomm Service ",
                    ErrorCode = 1
                };
            }

            // On success the socket and device are handed to Win10BTClassicDatalink, which then
            // holds them; they are disposed here only when the connect throws.
            var socket = new StreamSocket();
            try
            {
                // PlainSocket requests no socket-level encryption on the RFCOMM stream.
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName,
                    SocketProtectionLevel.PlainSocket);

                return new ConnectToDiveComputerResult()
                {
                    Success = true,
                    DeviceConnection = new Win10BTClassicDatalink(device, socket)
                };
            }
            catch (Exception ex)
            {
                // Each failed socket connect waits 500 ms and recurses with one fewer retry, so a
                // call started with 4 makes at most 5 connect attempts, about 2 seconds of delay
                // in all. Every attempt releases its socket and device and looks them up again.
                socket.Dispose();
                device.Dispose();
                if (retries > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500));
                    // The retry restarts from the address string, so parsing, device lookup and,
                    // if the service is still missing, pairing all run again.
                    return await ConnectBTClassicWithRetriesAsync(addressString, retries - 1);
                }
                else
                {
                    // After the last attempt the exception is serialized to JSON into the message,
                    // with error code 1.
                    return new ConnectToDiveComputerResult
                    {
                        Success = false,
                        ErrorMessage = "Connect to socket failed: " + JsonConvert.SerializeObject(ex),
                        ErrorCode = 1
                    };
                }
            }
        }

        /// <summary>
        /// Unlike the connect path, a parse failure here uses error code 1, and any connection type
        /// other than 1 is queried as Bluetooth LE.
        /// </summary>
        public async Task<QueryConnectionProtocolResult> GetAvailableConnectionProtocols(string addressString,
            int connectionType)
        {
            ulong address;

            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address))
            {
                return new QueryConnectionProtocolResult()
                {
                    Success = false,
                    ErrorMessage = "Could not parse address [" + addressString + "]",
                    ErrorCode = 1
                };
            }

            return connectionType == 1
                ? await QueryBTClassicProtocol(address)
                : await QueryBTLEProtocol(address);
        }

        /// <summary>
        /// The device is disposed on every return through the using declaration; uncached mode asks
        /// Windows to read the services from the device rather than from its cache.
        /// </summary>
        private static async Task<QueryConnectionProtocolResult> QueryBTLEProtocol(ulong address)
        {
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device == null)
            {
                return new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to device",
                    ErrorCode = 3
                };
            }

            var serviceResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            // The error codes 2, 3, 4 and 8 used here match those that ConnectBTLEAsync returns
            // for the same statuses.
            switch (serviceResult.Status)
            {
                case GattCommunicationStatus.Unreachable:
                    return new QueryConnectionProtocolResult()
                    {
                        Success = false,
                        ErrorCode = 2,
                        ErrorMessage = "Device is Unreachable. Try turning bluetooth off and on on the DC."
                    };

                case GattCommunicationStatus.AccessDenied:
                    return new QueryConnectionProtocolResult()
                    {
                        Success = false,
                        ErrorCode = 3,
                        ErrorMessage = "Access to the bluetooth device is denied."
                    };

                case GattCommunicationStatus.ProtocolError:
                    return new QueryConnectionProtocolResult()
                    {
                        Success = false,
                        ErrorCode = 4,
                        ErrorMessage = "Protocol error getting services."
                    };

                case GattCommunicationStatus.Success:
                    // A successful result with an empty protocol list means neither known service
                    // UUID was found.
                    var result = new QueryConnectionProtocolResult() {Success = true, ConnectionProtocols = new List<int>()};

                    var services = serviceResult.Services;

                    // Protocol 2 is reported for the service that ConnectBTLEAsync sends to
                    // ConnectToPCHMPService, and protocol 1 for the one it sends to
                    // ConnectToLegacyService; a device offering both yields the list [2, 1].
                    if (services.Any(service => service.Uuid == Guid.Parse("9313B260-84D8-45D1-8CCB-BBB3B185AA28")))
                    {
                        result.ConnectionProtocols.Add(2);
                    }

                    if (services.Any(service => service.Uuid == Guid.Parse("fe25c237-0ece-443c-b0aa-e02033e7029d")))
                    {
                        result.ConnectionProtocols.Add(1);
                    }
                    // The services are only inspected here, so each one is disposed before the
                    // result is returned.
                    foreach (var gattService in services)
                        gattService.Dispose();
                    return result;
                default:
                    return new QueryConnectionProtocolResult()
                    {
                        Success = false,
                        ErrorMessage = string.Format("Unknown serviceResult.Status: {0}", serviceResult.Status),
                        ErrorCode = 8
                    };
            }
        }

        /// <summary>
        /// The Classic device is disposed on return through the using declaration; a failed service
        /// lookup is reported with error code 3, the same code as a missing device.
        /// </summary>
        private static async Task<QueryConnectionProtocolResult> QueryBTClassicProtocol(ulong address)
        {
            using var device = await BluetoothDevice.FromBluetoothAddressAsync(address);
            if (device == null)
            {
                return new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to device",
                    ErrorCode = 3
                };
            }

            var serviceResult = await device.GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort);
            if (serviceResult.Error != BluetoothError.Success)
            {
                return new QueryConnectionProtocolResult
                {
                    Success = false,
                    ErrorMessage = string.Format("Error Retrieving service: {0}", serviceResult.Error),
                    ErrorCode = 3
                };
            }
            
            var service = serviceResult.Services.FirstOrDefault();
            if (service == null)
            {
                // for now we just assume that a non paired device is an old device with no protocol support
                return new QueryConnectionProtocolResult()
                {
                    Success = true,
                    ConnectionProtocols = new List<int> {0}
                };
            }

            // A found service whose UUID matches this fixed value is reported as protocol 1; any
            // other UUID gives a successful result with an empty list, which callers have to tell
            // apart from the [0] returned when no service exists.
            if (service.ServiceId.Uuid == Guid.Parse("00001101-0000-1000-8000-00805f9b34fb"))
            {
                return new QueryConnectionProtocolResult()
                {
                    Success = true,
                    ConnectionProtocols = new List<int> {1}
                };
            }

            return new QueryConnectionProtocolResult
            {
                Success = true,
                ConnectionProtocols = new List<int>()
            };
        }

        /// <summary>
        /// A device whose class-of-device equals BT_CLASSIC_CLASS_OF_DEVICE is connected through
        /// ConnectBTClassicAsync with its retries, and that result, success or failure, is returned
        /// as it is.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectBTLEAsync(string addressString, Func<string, string> getPinFunc)
        {
            ulong address;

            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out address))
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Could not parse address [" + addressString + "]",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_PARSE_ADDRESS
                };
            }

            try
            {
                // Any exception in this block, including one thrown during the Classic connect
                // itself, is swallowed, and the code falls through to the LE lookup below.
                var bluetoothDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);
                if (bluetoothDevice != null && bluetoothDevice.ClassOfDevice.RawValue == BT_CLASSIC_CLASS_OF_DEVICE)
                {
                    return await ConnectBTClassicAsync(addressString);
                }
            }
            catch (Exception)
            {
                //ignore
            }
            // try as BTLE Device
            var bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

            // A null LE device yields COULD_NOT_CONNECT; nothing on this path is retried.
            if (bluetoothLeDevice == null)
            {
                return new ConnectToDiveComputerResult
                {
                    Success = false,
                    ErrorMessage = "Could not connect to bluetooth le device",
                    ErrorCode = ConnectToDiveComputerResult.COULD_NOT_CONNECT
                };
            }

            // Reads the GATT services uncached; on Success the device and this service list go to
            // one of the two service-specific connect methods.
            var serviceResult = await bluetoothLeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);

            var status = serviceResult.Status;
            // Only a successful lookup can hand the device on to a data link.
            if (status != GattCommunicationStatus.Success)
                bluetoothLeDevice.Dispose();

            // Non-success statuses map to the same codes 2, 3, 4 and 8 as in QueryBTLEProtocol.
            switch (status)
            {
                case GattCommunicationStatus.Unreachable:
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorCode = 2,
                        ErrorMessage = "Device is Unreachable. Try turning bluetooth off and on on the DC."
                    };

                case GattCommunicationStatus.AccessDenied:
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorCode = 3,
                        ErrorMessage = "Access to the bluetooth device is denied."
                    };

                case GattCommunicationStatus.ProtocolError:
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorCode = 4,
                        ErrorMessage = "Protocol error getting services."
                    };

                case GattCommunicationStatus.Success:
                    var services = serviceResult.Services;

                    // The PCHMP service is checked first, so a device offering both services gets
                    // data link mode 2 and never the legacy mode 1.
                    if (services.Any(service => service.Uuid == Guid.Parse("9313B260-84D8-45D1-8CCB-BBB3B185AA28")))
                    {
                        return await ConnectToPCHMPService(bluetoothLeDevice, services, getPinFunc);
                    }

                    if (services.Any(service => service.Uuid == Guid.Parse("fe25c237-0ece-443c-b0aa-e02033e7029d")))
                    {
                        return await ConnectToLegacyService(bluetoothLeDevice, services);
                    }

                    // Neither known service was found, so the services and the device are released
                    // here and error code 5 is returned.
                    foreach (var gattService in services)
                        gattService.Dispose();
                    bluetoothLeDevice.Dispose();
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                        ErrorCode = 5
                    };
                default:
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorMessage = string.Format("Unknown serviceResult.Status: {0}", serviceResult.Status),
                        ErrorCode = 8
                    };
            }
        }

        /// <summary>
        /// Receives the LE device from ConnectBTLEAsync and, on success, passes it with the
        /// notifying characteristic to Win10BTLEDatalink in mode 1.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectToLegacyService(BluetoothLEDevice bluetoothLeDevice, IReadOnlyList<GattDeviceService> services)
        {
            var service = services.FirstOrDefault(deviceService =>
                deviceService.Uuid == Guid.Parse("fe25c237-0ece-443c-b0aa-e02033e7029d"));

            if (service == null)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                    ErrorCode = 5
                };
            }

            GattCharacteristic characteristic;

            try
            {
                // Reads the characteristic by its fixed UUID, uncached; a failed status disposes
                // the service and puts the whole result, serialized to JSON, into the message.
                var characteristicsResult =
                    await service.GetCharacteristicsForUuidAsync(
                        Guid.Parse("27b7570b-359e-45a3-91bb-cf7e70049bd2"),
                        BluetoothCacheMode.Uncached);
                if (characteristicsResult.Status != GattCommunicationStatus.Success)
                {
                    service.Dispose();
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorMessage = "Could not get characteristic: " +
                                       JsonConvert.SerializeObject(characteristicsResult),
                        ErrorCode = 6
                    };
                }

                // The lookup already asked for this UUID, so the filter takes the first matching
                // entry; an empty list leaves characteristic null, which gives error code 6 below.
                characteristic = characteristicsResult.Characteristics.FirstOrDefault(gattCharacteristic =>
                    gattCharacteristic.Uuid ==
                    Guid.Parse("27b7570b-359e-45a3-91bb-cf7e70049bd2"));
            }
            catch (Exception ex)
            {
                service.Dispose();
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Exception getting characteristic: {0}\n {1}", ex,
                        bluetoothLeDevice.BluetoothAddress),
                    ErrorCode = 6
                };
            }

            if (characteristic == null)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Tordefen Characteristic not found. :(",
                    ErrorCode = 6
                };
            }

            GattCommunicationStatus statusNoti;

            try
            {
                // Notifications are enabled in two steps in this order: the plain descriptor write
                // must return Success, or the method stops with code 6 on an exception or code 7
                // on another status, and then the WithResult write must also return Success, or it
                // stops with code 14.
                statusNoti = await characteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch (Exception ex)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Exception writing notification: {0}", ex),
                    ErrorCode = 6
                };
            }

            if (statusNoti != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Notify Descriptor failed",
                    ErrorCode = 7
                };
            }

            var status = await characteristic
                .WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);

            if (status.Status != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Could not set notification: {0}", (status).Status),
                    ErrorCode = 14
                };
            }

            // Mode 1 matches protocol 1 that QueryBTLEProtocol reports for this service; the data
            // link now holds the device and the characteristic.
            var datalink = new Win10BTLEDatalink(bluetoothLeDevice, characteristic, 1);

            return new ConnectToDiveComputerResult()
            {
                Success = true,
                DeviceConnection = datalink
            };
        }

        /// <summary>
        /// Follows the same steps as ConnectToLegacyService, but for the PCHMP service and
        /// characteristic, sets MaintainConnection before any lookup, and builds the data link in
        /// mode 2.
        /// </summary>
        private async Task<ConnectToDiveComputerResult> ConnectToPCHMPService(BluetoothLEDevice bluetoothLeDevice, IReadOnlyList<GattDeviceService> services, Func<string, string> getPinFunc)
        {
            var service = services.FirstOrDefault(deviceService =>
                deviceService.Uuid == Guid.Parse("9313B260-84D8-45D1-8CCB-BBB3B185AA28"));

            if (service == null)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Tordefen Service not found. Is this device really a tordefen?",
                    ErrorCode = 5
                };
            }

            // Asks Windows to keep the GATT session connected while the characteristic lookup, the
            // notification writes and the later data link use it.
            service.Session.MaintainConnection = true;

            GattCharacteristic characteristic;

            try
            {
                // Reads the characteristic by its fixed UUID, uncached; a non-success status gives
                // code 6 with the result serialized to JSON.
                var characteristicsResult =
                    await service.GetCharacteristicsForUuidAsync(
                        Guid.Parse("9313B261-84D8-45D1-8CCB-BBB3B185AA28"),
                        BluetoothCacheMode.Uncached);
                if (characteristicsResult.Status != GattCommunicationStatus.Success)
                {
                    return new ConnectToDiveComputerResult()
                    {
                        Success = false,
                        ErrorMessage = "Could not get characteristic: " +
                                       JsonConvert.SerializeObject(characteristicsResult),
                        ErrorCode = 6
                    };
                }

                characteristic = characteristicsResult.Characteristics.FirstOrDefault(gattCharacteristic =>
                    gattCharacteristic.Uuid ==
                    Guid.Parse("9313B261-84D8-45D1-8CCB-BBB3B185AA28"));
            }
            catch (Exception ex)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Exception getting characteristic: {0}\n {1}", ex,
                        bluetoothLeDevice.BluetoothAddress),
                    ErrorCode = 6
                };
            }

            if (characteristic == null)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "PCHMP UP Characteristic not found. :(",
                    ErrorCode = 6
                };
            }

            GattCommunicationStatus statusNoti;

            try
            {
                // Same two-step notify setup as the legacy path: codes 6 and 7 for this first
                // write, and 14 for the WithResult write that follows.
                statusNoti = await characteristic
                    .WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify);
            }
            catch (Exception ex)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Exception writing notification: {0}", ex),
                    ErrorCode = 6
                };
            }

            if (statusNoti != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = "Notify Descriptor failed",
                    ErrorCode = 7
                };
            }

            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);

            if (status.Status != GattCommunicationStatus.Success)
            {
                return new ConnectToDiveComputerResult()
                {
                    Success = false,
                    ErrorMessage = string.Format("Could not set notification: {0}", status.Status),
                    ErrorCode = 14
                };
            }

            // Mode 2 matches protocol 2 from QueryBTLEProtocol; the data link now holds the device
            // and the characteristic.
            var datalink = new Win10BTLEDatalink(bluetoothLeDevice, characteristic, 2);

            return new ConnectToDiveComputerResult()
            {
                Success = true,
                DeviceConnection = datalink
            };
        }
    }
}
