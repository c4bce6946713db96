/*
 * Contract for driving a device over an ICommunication link. A SerialCommand is sent with a query
 * flag and optional argument bytes, either without waiting or waiting for a reply that fills the
 * caller's buffer by reference. It also exposes connection state, the current orientation and
 * connect and disconnect events.
 */
using RensaTo.Interface.ATS;
using System;
using System.ComponentModel;

namespace RensaTo.Interface
{
    public interface IController
    {
        bool Connect(string portName);
        void Disconnect();
        void SendCommand(SerialCommand command, bool query, byte[] args = null);
        bool SendCommandAndWaitForResponse(Command command, ref byte[] responseBuffer);
        bool SendCommandAndWaitForResponse(SerialCommand command, bool query, ref byte[] responseBuffer, byte[] args = null);
        void Send(string arg);
        void SetLogFileName(string fileName);
        Quaternion Orientation { get; }

        bool Connected { get; }

        ICommunication Comm { get; }

        event EventHandler DeviceConnected;
        event EventHandler DeviceDisconnected;
        event PropertyChangedEventHandler PropertyChanged;
    }
}
