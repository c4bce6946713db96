// Stand-in for the ATS device, for tests: no hardware is attached to these machines. It opens the
// device end of a serial link (a pseudo-terminal pair from socat) and speaks the device's protocol,
// answering every frame from device state it keeps, as the firmware does. Written from the
// application's callers (BaseController, SerialController, SerialCommunication and the main
// window's readers), not from the firmware.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using RensaTo.Interface.ATS;

namespace RensaTo.Stubs
{
    /// <summary>
    /// The device end of the link. Frames from the application: '&lt;', command, arguments (a
    /// CRC32 first for a Config or VitalConfig write), '?' for a query, then "&gt;&gt;". Replies:
    /// '&gt;', command, payload, "ENDL"; an error is '&gt;' 'E' command code "ENDL". Text sent
    /// outside frames is answered with a text line.
    /// </summary>
    public sealed class AtsDevice : IDisposable
    {
        private static readonly int SystemConfigSize = Marshal.SizeOf(typeof(SystemConfiguration));
        private static readonly int VitalConfigSize = Marshal.SizeOf(typeof(VitalConfiguration));

        private readonly SerialPort _port;
        private readonly Thread _reader;
        private readonly object _writeLock = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<byte, uint> _servoPositions = new Dictionary<byte, uint>();
        private volatile bool _running = true;
        private Timer _updates;
        private byte[] _token;
        private TimeSpan _clockOffset = TimeSpan.Zero;

        /// <summary>
        /// The current system state (a SystemState value).
        /// </summary>
        public byte State { get; set; } = (byte)SystemState.Disarmed;

        /// <summary>
        /// The stored general and vital configuration records; all zero on a blank device.
        /// </summary>
        public byte[] Config { get; set; } = new byte[SystemConfigSize];
        public byte[] VitalConfig { get; set; } = new byte[VitalConfigSize];

        public byte HardwareVersionMajor { get; set; } = 3;
        public byte HardwareVersionMinor { get; set; } = 0;
        public int Errors { get; set; }
        public float AltitudeOffset { get; set; }

        /// <summary>
        /// The IMU's orientation as W, X, Y, Z, streamed while updates are on.
        /// </summary>
        public float[] Orientation { get; set; } = { 1f, 0f, 0f, 0f };

        /// <summary>
        /// The log flash's contents.
        /// </summary>
        public List<byte> Log { get; } = new List<byte>();

        /// <summary>
        /// When set, a log dump stops after this many log bytes, as a device that stalls
        /// mid-transfer: the rest and the dump's end never come.
        /// </summary>
        public int? DumpStallsAfter { get; set; }

        /// <summary>
        /// True once a connection was initiated with the token this device handed out.
        /// </summary>
        public bool Connected { get; private set; }

        public AtsDevice(string portName)
        {
            _port = new SerialPort(portName, 115200) { ReadTimeout = -1 };
            _port.Open();
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ATS stand-in" };
            _reader.Start();
        }

        /// <summary>
        /// The device's clock, kept as an offset from this computer's UTC clock.
        /// </summary>
        public DateTime Now => DateTime.UtcNow + _clockOffset;

        /// <summary>
        /// Number of "LS" (log start) records in the log.
        /// </summary>
        public ushort NumberOfLogs
        {
            get
            {
                lock (Log)
                {
                    int count = 0;
                    for (int i = 0; i + 1 < Log.Count; i++)
                        if (Log[i] == 'L' && Log[i + 1] == 'S')
                            count++;
                    return (ushort)count;
                }
            }
        }

        public void Dispose()
        {
            _running = false;
            _updates?.Dispose();
            try { _port.Close(); } catch { }
        }

        private byte ReadByteBlocking()
        {
            int b = _port.ReadByte();
            if (b < 0)
                throw new System.IO.EndOfStreamException();
            return (byte)b;
        }

        private void ReadLoop()
        {
            var text = new StringBuilder();
            try
            {
                while (_running)
                {
                    byte b = ReadByteBlocking();
                    if (b == Constants.OutCommandChar && text.Length == 0)
                    {
                        ReadFrame();
                    }
                    else if (b == '\r' || b == '\n')
                    {
                        if (text.Length > 0)
                            AnswerText(text.ToString());
                        text.Clear();
                    }
                    else
                    {
                        text.Append((char)b);
                    }
                }
            }
            catch (Exception)
            {
                // The link was closed.
            }
        }

        /// <summary>
        /// Arguments of a write, by length; binary arguments can hold the terminator byte.
        /// </summary>
        private static int WriteArgumentLength(SerialCommand command)
        {
            switch (command)
            {
                case SerialCommand.Config: return 4 + SystemConfigSize;
                case SerialCommand.VitalConfig: return 4 + VitalConfigSize;
                case SerialCommand.InitiateConnection: return 4;
                case SerialCommand.Bootloader: return 4;
                case SerialCommand.CurrentTime: return 8;
                case SerialCommand.AltitudeOffset: return 4;
                case SerialCommand.PrimaryAxis: return 16;
                case SerialCommand.ServoPosition: return 2;
                case SerialCommand.State:
                case SerialCommand.SendUpdates: return 1;
                default: return 0;
            }
        }

        private void ReadFrame()
        {
            var command = (SerialCommand)ReadByteBlocking();
            var body = new List<byte>();
            // GetServoPosition is the one query that carries an argument, the channel.
            if (command == SerialCommand.GetServoPosition)
                body.Add(ReadByteBlocking());
            int queryArgs = body.Count;

            byte first = ReadByteBlocking();
            if (first == Constants.QueryChar)
            {
                byte[] end = { ReadByteBlocking(), ReadByteBlocking() };
                if (end[0] == Constants.OutputEndCommandChar && end[1] == Constants.OutputEndCommandChar)
                {
                    Answer(command, true, body.ToArray());
                    return;
                }
                body.Add(first);
                body.AddRange(end);
            }
            else
            {
                body.Add(first);
            }

            int total = queryArgs + WriteArgumentLength(command) + 2;
            while (body.Count < total)
                body.Add(ReadByteBlocking());
            Answer(command, false, body.GetRange(queryArgs, body.Count - queryArgs - 2).ToArray());
        }

        private void Answer(SerialCommand command, bool query, byte[] args)
        {
            switch (command)
            {
                case SerialCommand.WhoAmI:
                    if (_token == null)
                    {
                        _token = new byte[4];
                        for (int i = 0; i < 4; i++)
                            _token[i] = (byte)_random.Next(0x60, 0x80);
                    }
                    Connected = false;
                    Reply(command, _token);
                    break;
                case SerialCommand.InitiateConnection:
                    Connected = _token != null && args.SequenceEqual(_token);
                    if (Connected)
                        Reply(command, 1);
                    else
                        ReplyError(command, ErrorCode.InvalidArgument);
                    break;
                case SerialCommand.State:
                    if (!query)
                    {
                        // 6 (Safety and Armed) is the state the Device Setup wizard sets before it
                        // reads the configuration.
                        if (!Enum.IsDefined(typeof(SystemState), (int)args[0]) && args[0] != (byte)(SystemState.Safety | SystemState.Armed))
                        {
                            ReplyError(command, ErrorCode.IllegalStateChange);
                            break;
                        }
                        State = args[0];
                    }
                    Reply(command, State);
                    break;
                case SerialCommand.Config:
                case SerialCommand.VitalConfig:
                    AnswerConfiguration(command, query, args);
                    break;
                case SerialCommand.HardwareVersion:
                    Reply(command, HardwareVersionMajor, HardwareVersionMinor);
                    break;
                case SerialCommand.GetErrors:
                    Reply(command, BitConverter.GetBytes(Errors));
                    break;
                case SerialCommand.RemainingLogSpace:
                    lock (Log)
                        Reply(command, BitConverter.GetBytes((uint)(Constants.FlashTotalSize - Log.Count)));
                    break;
                case SerialCommand.NumberOfLogs:
                    Reply(command, BitConverter.GetBytes(NumberOfLogs));
                    break;
                case SerialCommand.AltitudeOffset:
                    if (!query)
                        AltitudeOffset = BitConverter.ToSingle(args, 0);
                    Reply(command, BitConverter.GetBytes(AltitudeOffset));
                    break;
                case SerialCommand.PrimaryAxis:
                    // The primary axis is the one stored in the general configuration, after the
                    // name and the six channel records.
                    int axisOffset = Marshal.OffsetOf(typeof(SystemConfiguration), nameof(SystemConfiguration.PrimaryAxis)).ToInt32();
                    if (!query)
                        Buffer.BlockCopy(args, 0, Config, axisOffset, 16);
                    Reply(command, Config.Skip(axisOffset).Take(16).ToArray());
                    break;
                case SerialCommand.CurrentTime:
                    if (!query)
                        _clockOffset = ToDateTime(args) - DateTime.UtcNow;
                    Reply(command, ToTimeBuffer(Now));
                    break;
                case SerialCommand.ServoPosition:
                    _servoPositions[args[0]] = args[1];
                    Reply(command, args);
                    break;
                case SerialCommand.GetServoPosition:
                    _servoPositions.TryGetValue(args[0], out uint position);
                    Reply(command, new[] { args[0] }.Concat(BitConverter.GetBytes(position)).ToArray());
                    break;
                case SerialCommand.SendUpdates:
                    _updates?.Dispose();
                    _updates = args[0] == 1 ? new Timer(_ => SendOrientation(), null, 0, 20) : null;
                    Reply(command, args[0]);
                    break;
                case SerialCommand.LogData:
                    SendLog();
                    break;
                case SerialCommand.EraseLog:
                    lock (Log)
                        Log.Clear();
                    Reply(SerialCommand.EraseComplete);
                    break;
                case SerialCommand.EraseEEPROM:
                    Config = new byte[SystemConfigSize];
                    VitalConfig = new byte[VitalConfigSize];
                    Reply(SerialCommand.EraseEEPROMComplete);
                    break;
                case SerialCommand.Restart:
                    Reply(SerialCommand.Information, Encoding.ASCII.GetBytes(InfoCode.Restarting.ToString()));
                    break;
                case SerialCommand.Shutdown:
                    Reply(command);
                    break;
                case SerialCommand.Bootloader:
                    if (Encoding.ASCII.GetString(args) == "BOOT")
                        Reply(command);
                    else
                        ReplyError(command, ErrorCode.InvalidArgument);
                    break;
                case SerialCommand.UISetZeroTime:
                    Reply(command);
                    break;
                case SerialCommand.FlashDiagnostic:
                    // The test erases the log; its steps are reported as verbose text lines.
                    lock (Log)
                        Log.Clear();
                    foreach (string step in new[] { "Flash cleanup", "Flash erase start", "Flash erase complete", "Flash write", "Flash diagnostic result: PASS" })
                        Write(Encoding.ASCII.GetBytes(":: " + step + "\r\n"));
                    break;
                case SerialCommand.DumpFlash:
                    byte[] flash;
                    lock (Log)
                        flash = Log.ToArray();
                    for (int offset = 0; offset < flash.Length; offset += 64)
                        Reply(command, flash.Skip(offset).Take(64).ToArray());
                    break;
                default:
                    ReplyError(command, ErrorCode.UnknownCommand);
                    break;
            }
        }

        private void AnswerConfiguration(SerialCommand command, bool query, byte[] args)
        {
            bool general = command == SerialCommand.Config;
            if (query)
            {
                byte[] record = general ? Config : VitalConfig;
                Reply(command, BitConverter.GetBytes(Crc32(record)).Concat(record).ToArray());
                return;
            }
            byte[] written = args.Skip(4).ToArray();
            if (BitConverter.ToUInt32(args, 0) != Crc32(written))
            {
                ReplyError(command, ErrorCode.BadConfigurationFormat);
                return;
            }
            if (general)
                Config = written;
            else
                VitalConfig = written;
            Reply(command);
        }

        private void SendOrientation()
        {
            if (!_running)
                return;
            try
            {
                Reply(SerialCommand.Orientation, Orientation.SelectMany(BitConverter.GetBytes).ToArray());
            }
            catch (Exception)
            {
                _updates?.Dispose();
            }
        }

        /// <summary>
        /// 'm', the log's length as an int32, the log, "ENDL"; then the dump-complete frame.
        /// </summary>
        private void SendLog()
        {
            byte[] log;
            lock (Log)
                log = Log.ToArray();
            var frame = new List<byte> { (byte)Constants.InCommandChar, (byte)SerialCommand.LogData };
            frame.AddRange(BitConverter.GetBytes(log.Length));
            if (DumpStallsAfter is int sent)
            {
                frame.AddRange(log.Take(sent));
                Write(frame.ToArray());
                return;
            }
            frame.AddRange(log);
            frame.AddRange(Encoding.ASCII.GetBytes(Constants.SERIAL_COMMAND_TERMINATOR));
            Write(frame.ToArray());
            Reply(SerialCommand.LogDumpComplete);
        }

        /// <summary>
        /// A text command is answered with one text line from the device's state.
        /// </summary>
        private void AnswerText(string line)
        {
            string command = line.Trim().ToLowerInvariant();
            string answer;
            switch (command)
            {
                case "state":
                    answer = "state: " + (SystemState)State;
                    break;
                case "time":
                    answer = "time: " + Now.ToString("yyyy-MM-dd HH:mm:ss");
                    break;
                case "log":
                    lock (Log)
                        answer = $"log: {Log.Count} bytes, {NumberOfLogs} logs";
                    break;
                default:
                    answer = $"unknown command '{line.Trim()}'";
                    break;
            }
            Write(Encoding.ASCII.GetBytes(answer + "\r\n"));
        }

        private void Reply(SerialCommand command, params byte[] payload)
        {
            var frame = new List<byte> { (byte)Constants.InCommandChar, (byte)command };
            frame.AddRange(payload);
            frame.AddRange(Encoding.ASCII.GetBytes(Constants.SERIAL_COMMAND_TERMINATOR));
            Write(frame.ToArray());
        }

        private void ReplyError(SerialCommand failed, ErrorCode code)
        {
            Reply(SerialCommand.Error, (byte)failed, (byte)code);
        }

        private void Write(byte[] bytes)
        {
            lock (_writeLock)
                _port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The clock's 8 bytes: year (uint16), month, day, hour, minute, second, hundredths.
        /// </summary>
        private static byte[] ToTimeBuffer(DateTime time)
        {
            byte[] year = BitConverter.GetBytes((ushort)time.Year);
            return new[] { year[0], year[1], (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second, (byte)(time.Millisecond / 10) };
        }

        private static DateTime ToDateTime(byte[] buffer)
        {
            return new DateTime(BitConverter.ToUInt16(buffer, 0), buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7] * 10, DateTimeKind.Utc);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
