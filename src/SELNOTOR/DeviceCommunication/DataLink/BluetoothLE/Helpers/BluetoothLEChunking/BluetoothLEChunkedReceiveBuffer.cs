using System;
using System.Collections.Generic;
using System.Linq;

namespace SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking
{
    /// <summary>
    /// Reassembles incoming frames. In each frame, byte 0 is read as the total, byte 1 as the
    /// zero-based frame index, as BluetoothLeChunker writes them, and the rest is payload.
    /// </summary>
    public class BluetoothLEChunkedReceiveBuffer
    {
        public const int HEADER_FRAMES_LENGTH = 2;
        private List<byte> _bt_receiveDataBuffer = new List<byte>();
        public bool Complete { get; private set; } = false;
        /// <summary>
        /// Data is empty until Complete is set.
        /// </summary>
        public byte[] Data => Complete ? _bt_receiveDataBuffer.ToArray() : new byte[0];

        public void OnData(byte[] data)
        {
            // Null frames and frames shorter than the header are ignored.
            if (data == null || data.Length < HEADER_FRAMES_LENGTH)
                return;

            byte currentFrame, totalFrames;
            currentFrame = data[1];
            totalFrames = data[0];

            byte[] payload = new byte[data.Length - HEADER_FRAMES_LENGTH];
            Array.Copy(data, HEADER_FRAMES_LENGTH, payload, 0, data.Length - HEADER_FRAMES_LENGTH);

            // Frame 0 starts a new message, discarding earlier bytes and any earlier completion.
            if (currentFrame == 0)
            {
                _bt_receiveDataBuffer = new List<byte>();
                foreach (var @byte in payload)
                    _bt_receiveDataBuffer.Add(@byte);
                Complete = false;
            }
            else
            {
                if (_bt_receiveDataBuffer != null)
                {
                    foreach (var @byte in payload)
                        _bt_receiveDataBuffer.Add(@byte);
                }
            }

            // Completion happens when the last frame, index total minus one, arrives; a
            // single-frame message is ready at its frame 0.
            if (currentFrame == totalFrames - 1)
                Complete = true;
        }
    }
}
