/*
 * Event data holding its own copy of the first length bytes, so later reuse of the source buffer
 * leaves it unchanged.
 */
using RensaTo.Interface.ATS;
using System;

namespace RensaTo.Interface
{
    public class SerialMessageEventArgs : EventArgs
    {
        public byte[] Buffer { get; private set; }

        public SerialMessageEventArgs(byte[] buffer, int length)
        {
            Buffer = new byte[length];
            // A length larger than buffer makes Array.Copy throw, and the constructor fails.
            Array.Copy(buffer, Buffer, length);
        }
    }
}
