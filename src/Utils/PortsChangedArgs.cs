/*
 * Carries one port-change notice: whether ports were inserted or removed, and their device IDs.
 * Both fields are read-only, but the array is returned as passed in, not copied.
 */
using System;

namespace RensaTo.Utils
{
    public class PortsChangedArgs : EventArgs
    {
        private readonly EventType _eventType;
        private readonly string[] _serialPorts;

        public PortsChangedArgs(EventType eventType, string[] serialPorts)
        {
            _eventType = eventType;
            _serialPorts = serialPorts;
        }

        public string[] SerialPorts
        {
            get
            {
                return _serialPorts;
            }
        }

        public EventType EventType
        {
            get
            {
                return _eventType;
            }
        }
    }
}
