/*
 * Arguments for the scan-finished event; they carry no data.
 */
using System;

namespace TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery
{
    public class ScanFinishedEventArgs : EventArgs
    {
    }
}
