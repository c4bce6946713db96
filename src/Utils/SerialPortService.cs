/*
 * Keeps a snapshot of the serial port device IDs found through WMI and raises PortsChanged with
 * the IDs that appeared or disappeared. The static constructor takes the first snapshot and starts
 * a watcher. Each device-change event re-queries the ports under a lock, compares them with the
 * snapshot, replaces it and raises the event. CleanUp stops the watcher.
 */
using System;
using System.Linq;
using System.Management;

namespace RensaTo.Utils
{
    public static class SerialPortService
    {
        /// <summary>
        /// The lock object and first snapshot are set before the watcher starts, because an event
        /// can arrive as soon as Start returns and the handler locks on _sync and reads
        /// _serialPorts.Length.
        /// </summary>
        static SerialPortService()
        {
            _sync = new object();
            _serialPorts = GetAvailableSerialPorts();
            MonitorDeviceChanges();
        }

        public static event EventHandler<PortsChangedArgs> PortsChanged;

        private static string[] _serialPorts;
        private static readonly object _sync;

        private static ManagementEventWatcher _watcher;

        /// <summary>
        /// Calling it again does nothing further. Nothing in this class starts a new watcher
        /// afterwards, so port changes stop being reported.
        /// </summary>
        public static void CleanUp()
        {
            _watcher?.Stop();
            _watcher?.Dispose();
            _watcher = null;
        }

        private static void MonitorDeviceChanges()
        {
            try
            {
                _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3"));
                _watcher.EventArrived += RaisePortsChangedIfNecessary;
                _watcher.Start();
            }
            catch (ManagementException)
            {
                //Cannot monitor the device, but the rest of the program can function
            }

        }

        private static void RaisePortsChangedIfNecessary(object sender, EventArrivedEventArgs args)
        {
            // The lock keeps two overlapping device events from comparing against the same old
            // snapshot; listeners are also invoked while it is held.
            lock (_sync)
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, Description, DeviceID FROM Win32_SerialPort"))
                {
                    using var ports = searcher.Get();
                   
                    var portList = ports.Count == 0 ? new string[0] : new string[ports.Count];
                    int index = 0;

                    foreach (var obj in ports)
                    {
                        using (obj)
                            portList[index++] = obj["DeviceID"]?.ToString();
                    }

                    // Direction comes from the count. When the count is unchanged, the event is
                    // treated as a removal, and a same-count swap reports the ports that vanished,
                    // then the ports that appeared.
                    var eventType = ports.Count > _serialPorts.Length ? EventType.Insertion : EventType.Removal;

                    // Example: the old snapshot holds COM3 and the new one holds COM4. The counts
                    // are equal, so COM3 is reported as removed and then COM4 as inserted. Except
                    // also drops duplicate IDs.
                    var devices = eventType == EventType.Insertion ? portList.Except(_serialPorts) : _serialPorts.Except(portList);
                    var swappedIn = eventType == EventType.Removal ? portList.Except(_serialPorts).ToArray() : new string[0];
                    _serialPorts = portList;

                    var device = devices?.ToArray();
                    if (device != null && device.Length > 0)
                    {                        
                        PortsChanged.Raise(null, new PortsChangedArgs(eventType, device));

                    }
                    if (swappedIn.Length > 0)
                        PortsChanged.Raise(null, new PortsChangedArgs(EventType.Insertion, swappedIn));
                }
            }
        }

        /// <summary>
        /// Runs a fresh WMI query on each call and returns each port's DeviceID, or null for a port
        /// without one, and an empty array when there are no ports.
        /// </summary>
        public static string[] GetAvailableSerialPorts()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name, Description, DeviceID FROM Win32_SerialPort"))
            {
                using var ports = searcher.Get();
                if (ports.Count == 0) return new string[0];

                var portList = new string[ports.Count];
                int index = 0;

                foreach (var obj in ports)
                {
                    using (obj)
                        portList[index++] = obj["DeviceID"]?.ToString();
                }

                return portList;
            }
        }

        /// <summary>
        /// Invokes the handler only when it has subscribers.
        /// </summary>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            handler?.Invoke(sender, args);
        }
    }
}
