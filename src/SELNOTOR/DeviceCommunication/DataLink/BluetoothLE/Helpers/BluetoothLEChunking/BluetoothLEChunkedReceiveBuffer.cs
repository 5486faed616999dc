using System;
using System.Collections.Generic;
using System.Linq;

namespace SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking
{
    /// <summary>
    /// Reassembles incoming frames. In each frame, byte 0 is read as the frame index, byte 1 as the
    /// total, and the rest is payload.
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
            currentFrame = data[0];
            totalFrames = data[1];

            byte[] payload = new byte[data.Length - 2];
            Array.Copy(data, 2, payload, 0, data.Length - 2);

            // Frame 0 starts a new message, discarding earlier bytes. It also marks the buffer
            // complete at once, so a single-frame message is ready immediately.
            if (currentFrame == 0)
            {
                _bt_receiveDataBuffer = new List<byte>();
                foreach (var @byte in payload)
                    _bt_receiveDataBuffer.Add(@byte);
                Complete = true;
            }
            else
            {
                if (_bt_receiveDataBuffer != null)
                {
                    foreach (var @byte in payload)
                        _bt_receiveDataBuffer.Add(@byte);
                }
            }

            // Apart from frame 0, completion happens only when the index equals the total plus
            // one.
            if (currentFrame == totalFrames + 1)
                Complete = true;
        }
    }
}
