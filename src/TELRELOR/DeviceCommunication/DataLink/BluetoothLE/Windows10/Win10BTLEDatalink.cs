/*
 * Carries frames to and from a Bluetooth LE device over one GATT characteristic. Sending splits
 * the bytes into chunks sized from the session's MaxPduSize and writes them one by one, stopping
 * at the first failed write. Incoming notifications feed a chunked receive buffer. Once that
 * buffer reports Complete, its data becomes one frame in a locked list and OnFrameReady fires.
 * readFrameAsync polls that list every TASK_DELAY_MS until it finds a frame, sees a disconnect or
 * reaches the timeout. Disconnect unhooks the notification handler and disposes the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking;
using TELRELOR.DeviceCommunication.Discovery;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using GattCommunicationStatus = Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus;

namespace TELRELOR.DeviceCommunication.DataLink.BluetoothLE.Windows10
{
    public class Win10BTLEDatalink : IDiveComputerDataLink
    {
        // constants
        public const int CHUNK_FAIL = 13;
        /// <summary>
        /// Pause between polls of the frame list in readFrameAsync; the delay runs outside the
        /// lock.
        /// </summary>
        public const int TASK_DELAY_MS = 100;
        /// <summary>
        /// Taken off each chunk's size only when ConnectionProtocol is 1.
        /// </summary>
        public const int HEADER_BYTES = 2;
        /// <summary>
        /// Attribute protocol overhead of a write: one write carries at most MaxPduSize minus this.
        /// </summary>
        public const int ATT_HEADER_BYTES = 3;
        /// <summary>
        /// Caps protocol-1 writes at 61 bytes before HEADER_BYTES is subtracted, whatever PDU size
        /// was negotiated.
        /// </summary>
        public const int MAX_MTU_HEADER_SIZE = 61; 

        // datalink fields
        private BluetoothLEDevice _bluetoothLEDevice;
        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnFrameReady;
        private GattCharacteristic _tordefenCharacteristic;
        /// <summary>
        /// Guards _btFrameBuffer between the notification handler, which appends, and
        /// readFrameAsync, which removes.
        /// </summary>
        private readonly object _btFrameBufferLock ;
        private List<byte[]> _btFrameBuffer ;
        /// <summary>
        /// Collects notification payloads until it reports Complete, then is replaced so the next
        /// frame starts empty.
        /// </summary>
        private BluetoothLEChunkedReceiveBuffer _bluetoothLeChunkedReceiveBuffer;

        /// <summary>
        /// Both handlers are hooked here, so frames and disconnects are reported from construction
        /// on; connectionProtocol only chooses the chunk sizing in SendAsync.
        /// </summary>
        public Win10BTLEDatalink(BluetoothLEDevice bluetoothLEDevice, GattCharacteristic gattCharacteristic, int connectionProtocol) {
            _btFrameBufferLock= new object() ;
            _btFrameBuffer= new List<byte[]>();
            _bluetoothLeChunkedReceiveBuffer = new BluetoothLEChunkedReceiveBuffer();
            _bluetoothLEDevice = bluetoothLEDevice;
            _tordefenCharacteristic = gattCharacteristic;
            ConnectionProtocol = connectionProtocol;
            _tordefenCharacteristic.ValueChanged += OnBtleValueChanged;
            _bluetoothLEDevice.ConnectionStatusChanged += DisconnectCallback;

        }



        /// <summary>
        /// Status changes other than Disconnected are ignored. The address is sent as uppercase
        /// hex, e.g. 0x1A2B3C4D5E6F becomes "1A2B3C4D5E6F". Unsubscribing afterwards means the
        /// event is raised at most once per instance.
        /// </summary>
        public void DisconnectCallback(BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected){
                OnDeviceDisconnected?.Invoke(this, sender.BluetoothAddress.ToString("X"));
                sender.ConnectionStatusChanged -= DisconnectCallback;
            }
        }


        public int ConnectionType => 2;

        /// <summary>
        /// Set only in the constructor: 1 picks the v1 sizing in SendAsync, and any other value the
        /// v2 sizing.
        /// </summary>
        public int ConnectionProtocol { get; }

        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            
            // Disconnect nulls the characteristic, so any send after Disconnect returns error 9
            // here without writing.
            if (_bluetoothLEDevice == null || _tordefenCharacteristic == null){
                return new DataLinkSendResult(){Success = false, ErrorCode = 9, ErrorMessage = "Device is disconnected. Cannot send data"};
            }



            var dataChunks = new List<byte[]>();
            // Protocol 1 caps and reserves header bytes, while other values use MaxPduSize - 3
            // whole, e.g. 244 bytes for a PDU of 247.
            if (ConnectionProtocol == 1) // if using v1 protocol 
            {
                
                // With a MaxPduSize of 247 a chunk is at most min(61, 247 - 3) - 2 = 59 bytes;
                // with a PDU of 23 it is 18.
                var usableDataSize = Math.Min(MAX_MTU_HEADER_SIZE,_tordefenCharacteristic.Service.Session.MaxPduSize - ATT_HEADER_BYTES) - HEADER_BYTES;
                dataChunks = BluetoothLeChunker.ChunkData(bytes, usableDataSize) ;
            }
             else
            {
                // using v2 protocol 
                dataChunks = BluetoothLeChunker.ChunkData(bytes, _tordefenCharacteristic.Service.Session.MaxPduSize - ATT_HEADER_BYTES);
            }


            // If the chunker yields no chunks, nothing is written and CHUNK_FAIL is returned.
            if (dataChunks.Count <= 0)
            {
                return new DataLinkSendResult()
                {
                    Success = false, ErrorMessage = "[DataLink] Data Not Chunked",
                    ErrorCode = Win10BTLEDatalink.CHUNK_FAIL
                };
            }

            // map into buffer obj
            var chunkedByteBuffer = dataChunks.Select(x => x.AsBuffer()).ToList();

            // Chunks go out in order, each write awaited before the next. The first non-success
            // status returns at once, so earlier chunks stay sent and later ones are never
            // written.
            foreach (var chunkedPart in chunkedByteBuffer)
            {
                // With WriteWithoutResponse no acknowledgement from the device is awaited, so
                // Success covers the local write only.
                var sendData = await _tordefenCharacteristic.WriteValueAsync(chunkedPart, GattWriteOption.WriteWithoutResponse);
                
                switch (sendData)
                {
                    case GattCommunicationStatus.Success:
                        break;
                    case GattCommunicationStatus.Unreachable:
                        return new DataLinkSendResult()
                        {
                            Success = false, ErrorMessage = "[DataLink] Device is unreachable", ErrorCode = 2
                        };
                    case GattCommunicationStatus.ProtocolError:
                        return new DataLinkSendResult()
                        {
                            Success = false, ErrorMessage = "[DataLink] Protocol Error", ErrorCode = 4
                        };
                    case GattCommunicationStatus.AccessDenied:
                        return new DataLinkSendResult()
                        {
                            Success = false, ErrorMessage = "[DataLink] Access Denied", ErrorCode = 3
                        };
                    default:
                        // Any other status throws instead of returning a result.
                        throw new ArgumentOutOfRangeException();
                }
            }

           
            return new DataLinkSendResult(){Success = true};

        }

        public async Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs)
        {
            // The deadline is fixed once. With timeoutMs of zero or less the loop never runs and
            // the timeout result comes back at once.
            var endTime = DateTime.Now.AddMilliseconds(timeoutMs);
            
            
            while (DateTime.Now < endTime)
            {
               
                lock (_btFrameBufferLock)
                {
                    // Frames come out oldest first and are removed when read, so each frame is
                    // returned to one caller only.
                    if (_btFrameBuffer.Count > 0)
                    {
                        var packet = _btFrameBuffer[0];
                        _btFrameBuffer.RemoveAt(0);
                        return new DataLinkReadResult<byte[]>()
                        {
                            Success = true,
                            Data = packet
                        };
                    }
                   
                    // Checked only when the list is empty, so frames already buffered are still
                    // handed out after a disconnect before error 11 is returned.
                    if (_bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                    {
                        return new DataLinkReadResult<byte[]>()
                        {
                            ErrorMessage = "Dive Computer Disconnected",
                            Success = false,
                            ErrorCode = 11
                        };
                    }
                }
                await Task.Delay(TASK_DELAY_MS);
            }
            return new DataLinkReadResult<byte[]>()
            {
                ErrorMessage = "Timeout exceeded",
                Success = false,
                ErrorCode = 10
            };

        }

        /// <summary>
        /// Every notification goes into the receive buffer, but a frame is queued only once the
        /// buffer reports Complete; partial data waits for later notifications.
        /// </summary>
        private async void OnBtleValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // you get here is when there is data waiting
            _bluetoothLeChunkedReceiveBuffer.OnData(args.CharacteristicValue.ToArray()); // the callback when new bluetooth data is received

            if (!_bluetoothLeChunkedReceiveBuffer.Complete) return;
            lock (_btFrameBufferLock)
            {
                // Added under the lock because readFrameAsync may be taking frames from the list
                // at the same moment.
                _btFrameBuffer.Add(_bluetoothLeChunkedReceiveBuffer.Data);
            }
            // A new buffer is created after each finished frame so its bytes are not mixed into
            // the next frame.
            _bluetoothLeChunkedReceiveBuffer = new BluetoothLEChunkedReceiveBuffer();
            // Raised after the frame is in the list, so a handler that calls readFrameAsync finds
            // it there.
            OnFrameReady?.Invoke(this, EventArgs.Empty); // notify others that data is ready 
        }

        public async Task<DisconnectFromDiveComputerResult> Disconnect()
        {
            // The characteristic is released, and cleared even when the device turns out to be
            // already disconnected.
            if (_tordefenCharacteristic != null)
                _tordefenCharacteristic.ValueChanged -= OnBtleValueChanged;
            _tordefenCharacteristic = null;
            // When the device is already disconnected, error 12 is returned and the device is not
            // disposed.
            if (_bluetoothLEDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected){ 
                return new DisconnectFromDiveComputerResult(){Success = false, ErrorMessage = "Computer Already Disconnected", ErrorCode = 12};
            }
            _bluetoothLEDevice.Dispose();
            return new DisconnectFromDiveComputerResult(){Success = true};
        }

        public int FramesReady => _btFrameBuffer.Count;
    }
}
