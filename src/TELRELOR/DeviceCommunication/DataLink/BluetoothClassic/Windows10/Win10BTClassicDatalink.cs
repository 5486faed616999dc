using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using TELRELOR.DeviceCommunication.Discovery;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.DataLink;
using Windows.Devices.Bluetooth;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace TELRELOR.DeviceCommunication.DataLink.BluetoothClassic.Windows10
{
    /// <summary>
    /// Reads a stream socket in a background loop and cuts the pending bytes after each SLIP_END
    /// into one finished frame.
    /// </summary>
    public class Win10BTClassicDatalink : IDiveComputerDataLink
    {
        public const int TASK_DELAY_MS = 100;

        public event EventHandler<string> OnDeviceDisconnected;
        public event EventHandler OnFrameReady;

        public const byte SLIP_END = 0xC0; // end of packet indicator

        private StreamSocket _socket;
        private BluetoothDevice _btDevice;
        private DataReader _reader;
        private DataWriter _writer;
        
        private readonly object _btFrameBufferLock ;
        private List<byte[]> _btFrameBuffer ;
        private List<byte> _btFrameBufferChunk;


        public Win10BTClassicDatalink(BluetoothDevice btDevice,StreamSocket socket)
        {
            this._btFrameBufferLock = new object();
            this._btFrameBuffer = new List<byte[]>();

            this._btFrameBufferChunk = new List<byte>();
            _btDevice = btDevice;
            _socket = socket;
            _reader = new DataReader(_socket.InputStream);
            _writer = new DataWriter(_socket.OutputStream);

            // Partial lets LoadAsync finish with whatever bytes have arrived instead of waiting
            // for the full count.
            _reader.InputStreamOptions = Windows.Storage.Streams.InputStreamOptions.Partial;

            // The read loop starts before the disconnect handler is attached and runs until the
            // device is no longer connected.
            Task.Run(async () => { await readLoop(); });
            
            _btDevice.ConnectionStatusChanged += (sender, args) =>
            {
                Debug.WriteLine($"Connection Status changed! {_btDevice.ConnectionStatus} ");
                
                if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected){
                    OnDeviceDisconnected?.Invoke(this,_btDevice.BluetoothAddress.ToString("X"));
                }
            };

        }

        public async Task<DataLinkSendResult> SendAsync(byte[] bytes)
        {
            try
            {
                this._writer.WriteBytes(bytes);
                await this._writer.StoreAsync();
            }
            catch (Exception e)
            {
                return new DataLinkSendResult
                {
                    Success = false, ErrorMessage = $"Exception sending: {e}",
                    ErrorCode = Win10BTClassicDatalink.SLIP_ERROR
                };
            }

            
            return new DataLinkSendResult() {Success = true};
        }

        private const int SLIP_ERROR = 1;

        /// <summary>
        /// Read errors are swallowed, so a failed read adds nothing and the loop tries again after
        /// TASK_DELAY_MS while connected.
        /// </summary>
        public async Task readLoop()
        {
            while(_btDevice.ConnectionStatus == BluetoothConnectionStatus.Connected) {
                uint howMuchToRead = 256;  // we should really discover this from the DUT

                // note: reads up to "howMuchToRead" bytes, does not force to wait until you get all of them.

                var chunkBytes = new List<byte>();
                    
                    
                    try {
                        var bytesReadCount = await this._reader.LoadAsync(howMuchToRead);
                        // when you get here you likely have received some data, not the precise amount requested in LoadAsync
                        var data = this._reader.ReadBuffer(this._reader.UnconsumedBufferLength);
                        chunkBytes.AddRange(data.ToArray());
                    } catch(Exception) {
                        await Task.Delay(TASK_DELAY_MS);
                    }
             
                this._btFrameBufferChunk.AddRange(chunkBytes.ToArray());
                
                // A frame ends at each SLIP_END byte; bytes after the last END stay pending until a
                // later read brings their END.
                int endIndex;
                while ((endIndex = this._btFrameBufferChunk.IndexOf(Win10BTClassicDatalink.SLIP_END)) >= 0)
                {
                    // we have a complete message
                    lock (_btFrameBufferLock)
                    {
                        // A frame keeps its trailing SLIP_END byte.
                        this._btFrameBuffer.Add(this._btFrameBufferChunk.GetRange(0, endIndex + 1).ToArray());
                        this._btFrameBufferChunk.RemoveRange(0, endIndex + 1);
                    }

                    OnFrameReady?.Invoke(this, EventArgs.Empty);
                }
            }
            System.Diagnostics.Debug.WriteLine("Stopping read loop because we aren't connected anymore!");

            
        }
        
        
        
        /// <summary>
        /// A frame is removed once it is read, so FramesReady counts unread frames only.
        /// </summary>
        public async Task<DataLinkReadResult<byte[]>> readFrameAsync(int timeoutMs)
        {
            var start = DateTime.Now;
            
            while ((DateTime.Now - start) < TimeSpan.FromMilliseconds(timeoutMs))
            {
               
                lock (_btFrameBufferLock)
                {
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

                    if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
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
        /// Disposes the device and closes the socket; the status-change handler stays attached.
        /// </summary>
        public async Task<DisconnectFromDiveComputerResult> Disconnect()
        {
            if (_btDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected){ 
                return new DisconnectFromDiveComputerResult(){Success = false, ErrorMessage = "Computer Already Disconnected", ErrorCode = 12};
            }
            _btDevice.Dispose();
            _socket.Dispose();
            return new DisconnectFromDiveComputerResult(){Success = true};
        }

        public int ConnectionType => 1;
        public int ConnectionProtocol => 1;
        public int FramesReady => _btFrameBuffer.Count;
    }
}
