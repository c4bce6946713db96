using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RensaTo.HwCtrl;
using RensaTo.Stubs;

namespace RensaTo.Tests
{
    /// <summary>
    /// A pseudo-terminal pair from socat with the device stand-in on one end and a
    /// SerialController, connected as the program connects it, on the other.
    /// </summary>
    public sealed class DeviceLink : IDisposable
    {
        private readonly Process _socat;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ats-" + Guid.NewGuid().ToString("N"));

        public AtsDevice Device { get; }
        public SerialController Controller { get; } = new SerialController();
        public string AppPort { get; }

        public DeviceLink()
        {
            Directory.CreateDirectory(_folder);
            AppPort = Path.Combine(_folder, "app");
            string devicePort = Path.Combine(_folder, "device");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={AppPort} pty,raw,echo=0,link={devicePort}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(AppPort) && File.Exists(devicePort)); i++)
                Thread.Sleep(50);
            Device = new AtsDevice(devicePort);
        }

        public bool Connect() => Controller.Connect(AppPort);

        /// <summary>
        /// Drops the link, as unplugging the device does.
        /// </summary>
        public void Unplug()
        {
            if (!_socat.HasExited)
                _socat.Kill();
            _socat.WaitForExit();
        }

        public void Dispose()
        {
            // Unplugged first, so both ends' read threads end on the hang-up while their ports
            // are still open.
            Unplug();
            try { Controller.Disconnect(); } catch { }
            Device.Dispose();
            try { Directory.Delete(_folder, true); } catch { }
        }
    }
}
