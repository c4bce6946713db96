using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Utils;
using Xunit;

namespace RensaTo.Tests
{
    /// <summary>
    /// The device jobs, run through SerialController against the device stand-in as the main
    /// window runs them.
    /// </summary>
    [Collection("Device")]
    public class DeviceTests
    {
        /// <summary>
        /// Sends through the controller's request-and-reply path into a 512-byte buffer and fails
        /// the test, naming the command, if no reply arrives. A query of false with args writes a
        /// value instead of reading one.
        /// </summary>
        private static byte[] Ask(DeviceLink link, SerialCommand command, bool query = true, byte[] args = null)
        {
            byte[] response = new byte[512];
            Assert.True(link.Controller.SendCommandAndWaitForResponse(command, query, ref response, args), $"no reply to {command}");
            return response;
        }

        /// <summary>
        /// Polls every 50 ms for up to tries rounds (5 s by default), then asserts the condition
        /// once more so a change at the last moment still passes. Conditions that read lists filled
        /// on the reader thread lock them.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int tries = 100)
        {
            for (int i = 0; i < tries && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ConnectHandshakesAndUnplugDisconnects()
        {
            using (var link = new DeviceLink())
            {
                // DeviceDisconnected is raised on the controller's own thread, so the test waits
                // on this event rather than on a flag.
                var disconnected = new ManualResetEventSlim();
                link.Controller.DeviceDisconnected += (s, e) => disconnected.Set();

                Assert.True(link.Connect());
                Assert.True(link.Controller.Connected);
                Assert.True(link.Device.Connected);

                // Updates on as after connect, then off and Disconnect as the Connect button does.
                for (int i = 0; i < 2; i++)
                {
                    // Two full rounds show that Disconnect followed by Connect on the same
                    // controller and link handshakes again each time.
                    link.Controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 1 });
                    // Updates stay on briefly, so frames are still arriving when they are switched
                    // off and the port is closed.
                    Thread.Sleep(200);
                    link.Controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 0 });
                    link.Controller.Disconnect();
                    Assert.True(link.Connect());
                }

                // Reset, so an event raised by the Disconnect calls above cannot satisfy the wait
                // below.
                disconnected.Reset();
                // Killing socat hangs up the pseudo-terminal; the controller must notice this by
                // itself within 5 s, with no call from the test.
                link.Unplug();
                Assert.True(disconnected.Wait(5000));
                Assert.False(link.Controller.Connected);
            }
        }

        [Fact]
        public void ConnectToAnotherPortMovesTheOpenLink()
        {
            using (var first = new DeviceLink())
            using (var second = new DeviceLink())
            {
                Assert.True(first.Connect());

                // The same transport, still open on the first port, opens the second.
                Assert.True(first.Controller.Connect(second.AppPort));
                Assert.True(first.Controller.Connected);
                Assert.True(second.Device.Connected);
                Ask(first, SerialCommand.State);
            }
        }

        [Fact]
        public void RetriedHandshakeTakesTheFreshToken()
        {
            var link = new ScriptedLink();
            var controller = new ScriptedController(link);
            // The Answer lambda captures this variable, so reassigning it below changes what later
            // WhoAmI replies carry.
            byte[] token = { 1, 2, 3, 4 };
            bool acknowledges = false;
            // Written frames hold the command at index 1, after one leading byte. For
            // InitiateConnection, the four token bytes follow at 2 to 5. Replies start with the
            // command byte.
            link.Answer = frame =>
            {
                if (frame[1] == (byte)SerialCommand.WhoAmI)
                    return new byte[] { (byte)SerialCommand.WhoAmI }.Concat(token).ToArray();
                if (frame[1] == (byte)SerialCommand.InitiateConnection && acknowledges && frame.Skip(2).Take(4).SequenceEqual(token))
                    return new byte[] { (byte)SerialCommand.InitiateConnection, 1 };
                // A null reply means nothing is sent back, so the controller's wait for that
                // command times out.
                return null;
            };

            // The first handshake gets its WhoAmI reply but no acknowledgement.
            Assert.False(controller.Connect("scripted"));

            // The device restarted meanwhile and hands out a new token.
            token = new byte[] { 5, 6, 7, 8 };
            // The second Connect passes only if it asks WhoAmI again and echoes the new token 5,
            // 6, 7, 8, not one kept from the failed attempt.
            acknowledges = true;
            Assert.True(controller.Connect("scripted"));
        }

        /// <summary>
        /// A transport answered by the test: each written frame gets the reply Answer gives, a few
        /// milliseconds later from another thread, as the serial reader delivers it.
        /// </summary>
        private sealed class ScriptedLink : ICommunication
        {
            /// <summary>
            /// Called on the writing thread with only the bytes just written. A null result means
            /// the link stays silent.
            /// </summary>
            public Func<byte[], byte[]> Answer;
            public int DeviceMaxReadSize => 256;
            public string PortName { get; private set; }
            /// <summary>
            /// Opens nothing and always reports success, so Connect goes straight to the handshake.
            /// </summary>
            public bool Connect(string portName) { PortName = portName; return true; }
            public void Disconnect() { }
            public void Write(string text) { }

            public void Write(byte[] buffer, int offset, int count)
            {
                byte[] reply = Answer(buffer.Skip(offset).Take(count).ToArray());
                if (reply != null)
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The short delay lets the writer start waiting before the reply lands,
                        // and the pool thread stands in for the serial read thread.
                        Thread.Sleep(10);
                        MessageReceived?.Invoke(this, new SerialMessageEventArgs(reply, reply.Length));
                    });
            }

            public event EventHandler<SerialMessageEventArgs> MessageReceived;
            public event EventHandler<LogProgressEventArgs> LogDumpProgress;
            public event EventHandler<RawSerialDataEventArgs> RawDataReceived;
            public event EventHandler ConnectionLost;
        }

        private sealed class ScriptedController : RensaTo.HwCtrl.BaseController
        {
            /// <summary>
            /// Hands the scripted link to the base controller as its transport, so the handshake
            /// runs with no serial port.
            /// </summary>
            public ScriptedController(ICommunication link) { Comm = link; }
        }

        [Fact]
        public void IdentityAndPropertiesAreReadAsOnConnect()
        {
            using (var link = new DeviceLink())
            {
                VitalConfiguration vital = ATSUtils.GetDefaultVitalConfiguration();
                vital.SerialNumber = "ATS0001234".ToCharArray();
                vital.HwVersionMajor = 2;
                vital.HwVersionMinor = 3;
                link.Device.VitalConfig = ATSUtils.VitalConfigurationAsByteArray(vital);
                link.Device.Errors = (int)ErrorTypeFlags.IMUCalibFailed;
                link.Device.AltitudeOffset = 3000f; // its last byte is 'E', just before "ENDL"
                // Two LogStart records give the NumberOfLogs count of 2 checked below; the bytes
                // also count against the remaining flash space.
                link.Device.Log.AddRange(new LogRecords().LogStart(1).Entry(10, 1f).LogStart(2).ToArray());
                Assert.True(link.Connect());

                byte[] reply = Ask(link, SerialCommand.VitalConfig);
                // The reply is the command byte, a 4-byte CRC-32 at offsets 1 to 4, then the
                // record from offset 5. The CRC covers the record alone.
                byte[] record = reply.Skip(5).Take(Marshal.SizeOf(typeof(VitalConfiguration))).ToArray();
                Assert.Equal(BitConverter.ToUInt32(reply, 1), ATSUtils.CRC32(record, record.Length));
                var wrapper = new VitalConfigWrapper();
                wrapper.MergeConfiguration(ATSUtils.ByteArrayAsVitalConfiguration(record));
                Assert.Equal("ATS0001234", GuiUtils.GetSanitizedCharArrayValue(wrapper.SerialNumber));
                Assert.Equal(2, wrapper.HwVersionMajor);

                reply = Ask(link, SerialCommand.HardwareVersion);
                Assert.Equal(new byte[] { 3, 0 }, reply.Skip(1).Take(2));
                // Numeric replies are read with BitConverter from offset 1, just after the command
                // byte.
                Assert.Equal(ErrorTypeFlags.IMUCalibFailed, (ErrorTypeFlags)BitConverter.ToInt32(Ask(link, SerialCommand.GetErrors), 1));
                Assert.Equal(2, BitConverter.ToUInt16(Ask(link, SerialCommand.NumberOfLogs), 1));
                Assert.Equal((uint)(Constants.FlashTotalSize - link.Device.Log.Count), BitConverter.ToUInt32(Ask(link, SerialCommand.RemainingLogSpace), 1));
                Assert.Equal(3000f, BitConverter.ToSingle(Ask(link, SerialCommand.AltitudeOffset), 1));
            }
        }

        [Fact]
        public void CurrentTimeIsSetAndReadBack()
        {
            using (var link = new DeviceLink())
            {
                Assert.True(link.Connect());
                var time = new DateTime(2030, 5, 6, 7, 8, 9);

                // The set sends the encoded time as arguments with query false; only the arrival
                // of a reply is required here.
                Ask(link, SerialCommand.CurrentTime, false, ATSUtils.GetDateTimeAsTimeBuffer(time));
                byte[] reply = Ask(link, SerialCommand.CurrentTime);

                // Eight bytes after the command byte hold the time. The read may be up to 2 s
                // later than the time set, allowing for the clock advancing between the calls.
                DateTime read = ATSUtils.GetTimeBufferAsDateTime(reply.Skip(1).Take(8).ToArray(), false);
                Assert.InRange((read - time).TotalSeconds, 0, 2);
            }
        }

        [Fact]
        public void ConfigurationIsWrittenAndABadChecksumIsRefused()
        {
            using (var link = new DeviceLink())
            {
                Assert.True(link.Connect());
                SystemConfiguration config = ATSUtils.GetDefaultSystemConfiguration();
                config.SafetyAltitude = 42;
                byte[] bytes = ATSUtils.ConfigurationAsByteArray(config);

                byte[] response = new byte[512];
                // The full Command form gives this larger write a 1000 ms timeout; the
                // acknowledgement only echoes the command byte.
                Assert.True(link.Controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.Config, Args = bytes, Query = false, Timeout = 1000 }, ref response));
                Assert.Equal((byte)SerialCommand.Config, response[0]);
                Assert.Equal(bytes, link.Device.Config);

                byte[] reply = Ask(link, SerialCommand.Config);
                // Offset 5 skips the command byte and the 4-byte CRC ahead of the record.
                Assert.Equal(42, ATSUtils.ByteArrayAsConfiguration(reply.Skip(5).ToArray()).SafetyAltitude);

                var errors = new List<byte[]>();
                // Error frames begin with ErrorChar. The handler runs on the read thread, hence
                // the lock around the shared list.
                link.Controller.Comm.MessageReceived += (s, e) => { if (e.Buffer[0] == Constants.ErrorChar) lock (errors) errors.Add(e.Buffer); };
                // Four bytes that do not match the record sit in the checksum place, and the frame
                // goes out through the raw Send, so the device must reject it.
                var frame = new List<byte> { (byte)SerialCommand.Config, 1, 2, 3, 4 };
                frame.AddRange(ATSUtils.ConfigurationAsByteArray(ATSUtils.GetDefaultSystemConfiguration()));
                link.Controller.Send(frame);

                WaitFor(() => { lock (errors) return errors.Count == 1; });
                // After the error character come the failing command and the error code; the
                // stored configuration must still be the earlier write.
                Assert.Equal(new[] { (byte)SerialCommand.Config, (byte)ErrorCode.BadConfigurationFormat }, errors[0].Skip(1));
                Assert.Equal(bytes, link.Device.Config);
            }
        }

        [Fact]
        public void DeviceSetupOpeningReadsTheConfiguration()
        {
            using (var link = new DeviceLink())
            {
                SystemConfiguration config = ATSUtils.GetDefaultSystemConfiguration();
                config.SafetyAltitude = 17;
                link.Device.Config = ATSUtils.ConfigurationAsByteArray(config);
                Assert.True(link.Connect());
                int size = Marshal.SizeOf(typeof(SystemConfiguration));

                // As CalibrationWizard.PrepareController: State 6 unanswered, then the Config query.
                for (int i = 0; i < 3; i++)
                {
                    // Repeated three times: each round's Config reply must still be the Config
                    // frame with a matching CRC, not something left over from the unanswered State
                    // write.
                    link.Controller.SendCommand(SerialCommand.State, false, new byte[] { 6 });
                    byte[] reply = new byte[512];
                    Assert.True(link.Controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.Config, Query = true, Timeout = 500 }, ref reply));
                    Assert.Equal((byte)SerialCommand.Config, reply[0]);
                    byte[] record = reply.Skip(5).Take(size).ToArray();
                    Assert.Equal(BitConverter.ToUInt32(reply, 1), ATSUtils.CRC32(record, size));
                    Assert.Equal(17, ATSUtils.ByteArrayAsConfiguration(record).SafetyAltitude);
                }
            }
        }

        [Fact]
        public void StateIsChangedAndAnIllegalOneRefused()
        {
            using (var link = new DeviceLink())
            {
                Assert.True(link.Connect());

                // A state write replies with the command byte and then the new state at offset 1.
                byte[] reply = Ask(link, SerialCommand.State, false, new[] { (byte)SystemState.Armed });
                Assert.Equal((byte)SystemState.Armed, reply[1]);
                Assert.Equal((byte)SystemState.Armed, Ask(link, SerialCommand.State)[1]);

                // The error code sits at index 2, after the error character and the command byte.
                reply = Ask(link, SerialCommand.State, false, new byte[] { 3 });
                Assert.Equal(Constants.ErrorChar, (char)reply[0]);
                Assert.Equal(ErrorCode.IllegalStateChange, (ErrorCode)reply[2]);

                // The same reply twice, further apart than the adapter's dedupe window, shows twice.
                BrokerParseAdapter.Initialize();
                var shown = new List<string>();
                // A null filter delivers every event, so the handler itself picks the State parse
                // messages; disposing the subscription detaches it.
                using (MessageBroker.Instance.Subscribe(evt =>
                {
                    if (evt.Type == SystemEventType.InBand_ParseMessage && evt.Data != null && evt.Data.TryGetValue("Command", out var c) && Convert.ToInt32(c) == (int)SerialCommand.State)
                        lock (shown) shown.Add(evt.RawText);
                }, filter: null))
                {
                    Ask(link, SerialCommand.State);
                    Thread.Sleep(200);
                    Ask(link, SerialCommand.State);
                    // Exactly two are required, so neither reply was merged or dropped.
                    WaitFor(() => { lock (shown) return shown.Count == 2; });
                }
            }
        }

        [Fact]
        public void EraseLogCompletesWithEraseComplete()
        {
            using (var link = new DeviceLink())
            {
                link.Device.Log.AddRange(new LogRecords().LogStart(1).ToArray());
                Assert.True(link.Connect());

                // The erase is a write, yet its reply is EraseComplete rather than an echo of
                // EraseLog.
                byte[] reply = Ask(link, SerialCommand.EraseLog, false);

                Assert.Equal((byte)SerialCommand.EraseComplete, reply[0]);
                Assert.Empty(link.Device.Log);
            }
        }

        [Fact]
        public void DumpedLogIsSavedAndParsedToCsv()
        {
            using (var link = new DeviceLink())
            {
                // One LogStart, a start time and two entries, so the CSV below is expected to open
                // with log 7 and hold two State lines.
                byte[] log = new LogRecords().LogStart(7).StartTime(new DateTime(2026, 1, 2, 3, 4, 5)).Entry(100, 5f).Entry(200, 6f).ToArray();
                link.Device.Log.AddRange(log);
                Assert.True(link.Connect());
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
                var progress = new List<int>();
                link.Controller.Comm.LogDumpProgress += (s, e) => progress.Add(e.ProgressPercent);

                // A file name set before LogData sends the dump to disk; IsWritingToFile drops
                // back to false once the dump has ended.
                link.Controller.SetLogFileName(path);
                link.Controller.SendCommand(SerialCommand.LogData, false);
                WaitFor(() => !link.Controller.IsWritingToFile);

                byte[] dumped = File.ReadAllBytes(path);
                // The file must match the flash bytes exactly, and the last progress report must
                // be 100.
                Assert.Equal(log, dumped);
                Assert.Equal(100, progress.Last());
                var parser = new LogParser();
                // The parser takes the buffer by reference with its length; SaveToFile returns the
                // path it wrote, which is read back as lines.
                parser.ParseLogBuffer(dumped.Length, ref dumped);
                string[] csv = File.ReadAllLines(parser.SaveToFile(Path.ChangeExtension(path, ".csv")));
                Assert.Equal("Log Start,Log #,7", csv[0]);
                Assert.Equal(2, csv.Count(l => l.Contains(",State,")));
            }
        }

        [Fact]
        public void StalledDumpEndsTheLogRead()
        {
            using (var link = new DeviceLink())
            {
                link.Device.Log.AddRange(new byte[1000]);
                link.Device.DumpStallsAfter = 500;
                Assert.True(link.Connect());
                var progress = new List<int>();
                link.Controller.Comm.LogDumpProgress += (s, e) => { lock (progress) progress.Add(e.ProgressPercent); };

                link.Controller.SendCommand(SerialCommand.LogData, false);

                // The read gives up once nothing comes: its last report repeats the 50% reached.
                WaitFor(() => { lock (progress) return progress.Count(p => p == 50) == 2; }, 200);
            }
        }

        [Fact]
        public void OrientationFramesReachTheController()
        {
            using (var link = new DeviceLink())
            {
                // The only negative component, at index 2, must come out as Y, so the wait below
                // cannot pass on a quaternion with all components equal.
                link.Device.Orientation = new[] { 0.5f, 0.5f, -0.5f, 0.5f };
                Assert.True(link.Connect());

                Ask(link, SerialCommand.SendUpdates, false, new byte[] { 1 });
                WaitFor(() => Math.Abs(link.Controller.Orientation.Y + 0.5f) < 1e-4);
                // Updates are switched off before the asserts, so the orientation no longer
                // changes while it is checked.
                Ask(link, SerialCommand.SendUpdates, false, new byte[] { 0 });

                // Compared to 4 decimal places to allow for float rounding on the way through.
                Assert.Equal(0.5f, link.Controller.Orientation.W, 4);
                Assert.Equal(0.5f, link.Controller.Orientation.Z, 4);
            }
        }

        [Fact]
        public void TerminalLineIsAnsweredWithText()
        {
            using (var link = new DeviceLink())
            {
                Assert.True(link.Connect());
                var text = new StringBuilder();
                // Terminal text arrives as raw bytes on the read thread, so the builder is locked
                // while it is appended and read.
                link.Controller.Comm.RawDataReceived += (s, e) => { lock (text) text.Append(Encoding.ASCII.GetString(e.Bytes)); };

                link.Controller.Send("log\r\n");

                WaitFor(() => { lock (text) return text.ToString().Contains("\n"); });
                Assert.Equal("log: 0 bytes, 0 logs", text.ToString().Trim());
            }
        }

        [Fact]
        public void EraseCompletionsReachTheBrokerAsFramedEvents()
        {
            using (var link = new DeviceLink())
            {
                var commands = new List<int>();
                // The second argument filters to framed events that carry a Command, so the
                // handler only collects command numbers.
                using (MessageBroker.Instance.Subscribe(evt => { lock (commands) commands.Add(Convert.ToInt32(evt.Data["Command"])); },
                    evt => evt.Type == SystemEventType.InBand_Framed && evt.Data != null && evt.Data.ContainsKey("Command")))
                {
                    Assert.True(link.Connect());

                    // Both erases are sent without waiting. Their completions arrive later as
                    // framed events, in either order.
                    link.Controller.SendCommand(SerialCommand.EraseEEPROM, false, null);
                    link.Controller.SendCommand(SerialCommand.EraseLog, false, null);

                    WaitFor(() => { lock (commands) return commands.Contains((int)SerialCommand.EraseEEPROMComplete) && commands.Contains((int)SerialCommand.EraseComplete); });
                }
            }
        }

        [Fact]
        public void DumpFlashFramesCarryTheFlashBytes()
        {
            using (var link = new DeviceLink())
            {
                byte[] log = new LogRecords().LogStart(3).Entry(100, 7f).Entry(200, 8f).ToArray();
                link.Device.Log.AddRange(log);
                var dumped = new List<byte>();
                // The PayloadBytes of every DumpFlash frame are concatenated in arrival order.
                using (MessageBroker.Instance.Subscribe(evt => { lock (dumped) dumped.AddRange((byte[])evt.Data["PayloadBytes"]); },
                    evt => evt.Type == SystemEventType.InBand_Framed && evt.Data != null && evt.Data.ContainsKey("PayloadBytes")
                        && Convert.ToInt32(evt.Data["Command"]) == (int)SerialCommand.DumpFlash))
                {
                    Assert.True(link.Connect());

                    link.Controller.SendCommand(SerialCommand.DumpFlash, true);

                    // Waits for the total to reach the log length, then requires the bytes to
                    // match it in order.
                    WaitFor(() => { lock (dumped) return dumped.Count == log.Length; });
                    Assert.Equal(log, dumped);
                }
            }
        }
    }
}
