/*
 * Event data holding a byte array by reference, without copying, read-only after construction.
 */
using RensaTo.Interface.ATS;
using System;

namespace RensaTo.Interface
{
    public class RawSerialDataEventArgs : EventArgs
    {
        public byte[] Bytes { get; private set; }

        public RawSerialDataEventArgs(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}
