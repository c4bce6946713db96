/*
 * Contract for a link to a device. Callers connect by port name and write raw bytes or text.
 * Incoming messages, log-dump progress, raw data and loss of the connection are reported through
 * events.
 */
using RensaTo.Interface.ATS;
using System;

namespace RensaTo.Interface
{
    /// <summary>
    /// Interface for defining a remote communication with a device.
    /// </summary>
    public interface ICommunication
    {
       
        int DeviceMaxReadSize { get; }

        string PortName { get; }
        bool Connect(string portName);
        void Disconnect();
        void Write(byte[] buffer, int offset, int count);
        void Write(string text);

        event EventHandler<SerialMessageEventArgs> MessageReceived;
        event EventHandler<LogProgressEventArgs> LogDumpProgress;
        event EventHandler<RawSerialDataEventArgs> RawDataReceived;

        event EventHandler ConnectionLost;
    }
}
