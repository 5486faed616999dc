/*
 * Splits a byte array into frames of at most mtuBytes, each led by two header bytes, the total
 * frame count then the zero-based index, followed by up to mtuBytes minus two payload bytes.
 * Frames are returned in order, so BluetoothLEChunkedReceiveBuffer can append them and finish at
 * index count minus one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SELNOTOR.DeviceCommunication.DataLink.BluetoothLE.Helpers.BluetoothLEChunking
{
    public static class BluetoothLeChunker
    {
        /// <summary>
        /// Buffer header will be 2 bytes at the moment.
        /// </summary>
        public const int HEADER_FRAMES_LENGTH = 2;
        /// <summary>
        /// Used to divide large packets into frames below this size.
        /// Minumum of 3 bytes.
        /// </summary>
        public const int DEFAULT_MTU_BYTES = 20;

        public static List<byte[]> ChunkData(byte[] data, int mtuBytes = DEFAULT_MTU_BYTES)
        {
            // Data that fits in one payload, empty data included, yields a single frame.
            var frameCount = 1;
            var frameCounter = 0;
            List<byte[]> frames = new List<byte[]>();

            if(data.Length > mtuBytes - HEADER_FRAMES_LENGTH)
            { 
                // For example, 45 bytes at MTU 20 give 18-byte payloads and ceiling(45/18), three
                // frames.
                frameCount = (int)Math.Ceiling((decimal)data.Length/(mtuBytes - HEADER_FRAMES_LENGTH));
            }

            for (var i = 0; i < frameCount; i++)
            {
                var payloadMaxLength = mtuBytes - HEADER_FRAMES_LENGTH;
                var beginningIndex = i * payloadMaxLength; 
                // The last frame is shorter; in that example it carries 45 minus 36, nine payload
                // bytes, eleven bytes in all.
                var frameSize = Math.Min(payloadMaxLength, data.Length - beginningIndex) + HEADER_FRAMES_LENGTH;
                if(frameSize <= 0)
                {
                    Debug.WriteLine("this probaby wont work.");
                }
                var frame = new byte[frameSize];
                Array.Copy(data, beginningIndex, frame, HEADER_FRAMES_LENGTH, Math.Min(payloadMaxLength, data.Length - beginningIndex));

                frame[0] = (byte)frameCount;
                frame[1] = (byte)frameCounter;

                frameCounter++;
                frames.Add(frame);
            }

            return frames;
        }
    }
}
