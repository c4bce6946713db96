using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using RensaTo.Interface.ATS;
using RensaTo.Utils;

namespace RensaTo.HwCtrl;

/// <summary>
/// Serial-link controller. Parses frames from SerialCommunication, streams the LogData payload to a
/// raw .log file, updates the orientation quaternion, publishes broker events and wakes the caller
/// waiting on the current command.
/// </summary>
public class SerialController : BaseController
{
    private const int UpdateUILength = 50;
    private const int BAUD_RATE = 115200;
    private string? _logFileName;
    /// <summary>
    /// The raw dump is expected to hold 32-byte records, which is how lines written is counted.
    /// </summary>
    private string? _rawLogFileName;      // <base>.log  — raw magazine bytes (32 bytes / shot)
    private string? _parseOutputFileName; // <base>.csv  — output of ParseLogFile()
    private FileStream? _outputRawFileStream;
    private int _fileModeLinesWritten = 0;
    // Track dump progress for diagnostic logging
    private long _fileModeBytesWritten = 0;
    private long _fileModeBytesSinceStatus = 0;
    private long _fileModeLastAddress = -1; // Last address parsed by ParseLogRecord (-1 = none)
    // Emit a flash-status line after every this many bytes streamed to the file.
    private const int DumpFlashStatusBytesThreshold = 4096;

    public bool DebugMode { get; set; } = false;

    // RensaTo.log mode: true while a log file is open for writing
    public bool IsWritingToFile => _outputRawFileStream != null;

    // When true, suppress legacy ParseMessage event publishing (ParseMessage counter)
    // This is used to reduce duplicate/high-volume parse messages during phased operation
    public static bool SuppressParseCommands { get; set; } = false;

    // Per-command parse suppression: callers can add commands that should not generate ParseMessage events
    public static System.Collections.Generic.HashSet<RensaTo.Interface.ATS.SerialCommand> ParseSuppressedCommands { get; } = new System.Collections.Generic.HashSet<RensaTo.Interface.ATS.SerialCommand>();
    /// <summary>
    /// Guards add, remove and clear only; reads of the set from elsewhere are not taken under this
    /// lock.
    /// </summary>
    private static readonly object _parseSuppressLock = new object();

    public static void AddParseSuppressedCommand(RensaTo.Interface.ATS.SerialCommand cmd)
    {
        // HashSet.Add already ignores duplicates, so the Contains check only skips a second
        // lookup.
        lock (_parseSuppressLock) { if (!ParseSuppressedCommands.Contains(cmd)) ParseSuppressedCommands.Add(cmd); }
    }

    public static void RemoveParseSuppressedCommand(RensaTo.Interface.ATS.SerialCommand cmd)
    {
        lock (_parseSuppressLock) { if (ParseSuppressedCommands.Contains(cmd)) ParseSuppressedCommands.Remove(cmd); }
    }

    public static void ClearParseSuppressedCommands()
    {
        lock (_parseSuppressLock) { ParseSuppressedCommands.Clear(); }
    }

    // Migration guardrail: when true, skip legacy ParseMessage broker publishing
    // for framed responses so MessageBroker phase consumes structured InBand_Framed/MessageParsed flow.
    public static bool PublishFramedEvents { get; set; } = false;

    // Optional publish sequence for framed broker events. Incremented by
    // the framed path so consumers can detect and remediate out-of-order
    // delivery caused by asynchronous publishing.
    private static long s_framedPublishSeq = 0;

    // Separate publish sequence for legacy parse broker events. Using a distinct
    // counter helps us verify the parse-side publish path independently.
    private static long s_parsePublishSeq = 0;

    /// <summary>
    /// The baud rate is fixed at 115200 for every connection.
    /// </summary>
    protected override void ConstructCommunication()
    {
        Comm = new SerialCommunication(BAUD_RATE);
    }

    public override void Disconnect()
    {
        // Finalize any in-progress file after closing the port
        base.Disconnect();
        try { _outputRawFileStream?.Close(); } catch { }
        // Clear file handle/caches
        _outputRawFileStream = null;
        _rawLogFileName      = null;
        _parseOutputFileName = null;
    }

    /// <summary>
    /// Sets the destination of the raw log dump.
    /// Accepts the raw .log path and derives the parsed .csv path next to it;
    /// any other path is taken as the .csv output and the .log is derived from it.
    /// Calling with null/empty closes any open handle.
    /// </summary>
    public override void SetLogFileName(string fileName)
    {
        // Close any previous raw file
        try { _outputRawFileStream?.Close(); } catch { }

        // Every counter resets whenever the destination changes, so statistics never carry over
        // between dumps.
        _outputRawFileStream = null;
        _rawLogFileName      = null;
        _parseOutputFileName = null;
        _logFileName         = fileName;
        _fileModeLinesWritten = 0;
        _fileModeLastAddress = -1;
        _fileModeBytesWritten = 0;
        _fileModeBytesSinceStatus = 0;

        // Null or empty only closes the previous file and leaves no writer open.
        if (string.IsNullOrEmpty(fileName))
            return;

        try {
            // fileName is the .log path. Derive the .csv path by swapping the extension
            // so ParseLogFile still has a destination.
            if (string.Equals(Path.GetExtension(fileName) ?? string.Empty, ".log", StringComparison.OrdinalIgnoreCase))
            {
                _rawLogFileName      = fileName;
                _parseOutputFileName = Path.ChangeExtension(fileName, ".csv");
            }
            else
            {
                // Defensive fallback: caller passed a non-.log path — treat as CSV output and
                // derive the raw .log sibling so the dump still has somewhere to write.
                _parseOutputFileName = fileName;
                _rawLogFileName      = Path.ChangeExtension(fileName, ".log");
            }

            // Ensure directory exists
            string dir = Path.GetDirectoryName(_rawLogFileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Keep the writer non-exclusive so readers can open the same .log.
            _outputRawFileStream = new FileStream(
                _rawLogFileName,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read | FileShare.Delete);
        }
        catch (Exception ex)
        {
            Logger.LogError($"SerialController.SetLogFileName: failed to open raw dump '{fileName}': {ex.Message}");
            try { _outputRawFileStream?.Close(); } catch { }
            _outputRawFileStream = null;
            _rawLogFileName      = null;
            _parseOutputFileName = null;
            _fileModeLinesWritten = 0;
            _fileModeLastAddress = -1;
            _fileModeBytesWritten = 0;
            _fileModeBytesSinceStatus = 0;
        }
    }

    /// <summary>
    /// Handles one frame of responseLength bytes with the command in buffer[0]. The buffer is the
    /// shared receive buffer and is only valid during this call.
    /// </summary>
    protected override void ParseMessage(int responseLength, byte[] buffer)
    {
        if (responseLength <= 0 || buffer is null) return;

        var cmd = (SerialCommand)buffer[0];

        // Handle LogData specially (before BrokerOnlyMode check) — runs in both modes.
        // Stream the payload directly to the raw .log; never buffered in memory.
        if (cmd == SerialCommand.LogData)
        {
            try
            {
                // Without an open file, or when the payload is empty, LogData is dropped, but it
                // still returns before the broker and waiter logic, so LogData never signals a
                // waiter.
                if (_outputRawFileStream != null && responseLength > 1)
                {
                    int payloadLen = responseLength - 1;
                    _outputRawFileStream.Write(buffer, 1, payloadLen);
                    // Flushing after every chunk keeps the .log readable by other readers
                    // (FileShare.Read) while the dump is still running.
                    _outputRawFileStream.Flush();

                    _fileModeBytesWritten += payloadLen;
                    _fileModeBytesSinceStatus += payloadLen;
                    // Integer division drops a trailing partial record. Example: 1000 bytes counts
                    // 31 lines.
                    _fileModeLinesWritten += payloadLen / 32;
                }
            }
            catch (Exception ex)
            {
                Logger.LogHigh($"Failed to write LogData payload to raw file: {ex.Message}");
                // Close and clear the handle
                try { _outputRawFileStream?.Close(); } catch { }
                _outputRawFileStream = null;
                _rawLogFileName = null;
            }

            return;
        }

        // Handle Orientation packets specially: they carry a framed 16-byte quaternion payload
        if (cmd == SerialCommand.Orientation)
        {
            try
            {
                // Four little-endian floats at offsets 1, 5, 9 and 13; shorter frames leave the
                // orientation unchanged.
                if (responseLength >= 1 + 16) // command + 16 bytes payload
                {
                    var comps = new float[4];
                    comps[0] = BitConverter.ToSingle(buffer, 1);
                    comps[1] = BitConverter.ToSingle(buffer, 5);
                    comps[2] = BitConverter.ToSingle(buffer, 9);
                    comps[3] = BitConverter.ToSingle(buffer, 13);

                    // Assign parsed components into the shared Orientation quaternion
                    Orientation.ComponentArray = comps;
                }
                // Only persist orientation frames when capture is requested (prevents stale transfers
                // from stopping/ restarting capture later).
                if (!BaseController.CaptureOrientationFrames) return;
            }
            catch (Exception ex)
            {
                Logger.LogHigh($"ParseMessage(Orientation) handler threw: {ex.Message}");
            }
        }

        // When running in broker-only mode, convert the raw serial response into a broker-only message,
        // respond to any waiting callers, and return early to avoid touching UI elements.
        if (BrokerOnlyMode)
        {
            try
            {
                // Publish a broker framed response event
                var framedData = new Dictionary<string, object?>
                {
                    { "Length", responseLength },
                    { "Command", (int)cmd }
                };

                // Only the listed reporting commands get a payload copy; others carry just the
                // length and command number.
                if (responseLength > 1 && cmd != SerialCommand.LogData)
                {
                    // Copy payload (strip the command byte) for broker consumers of reporting commands
                    switch (cmd)
                    {
                        case SerialCommand.DumpFlash:
                        case SerialCommand.FlashDiagnostic:
                        case SerialCommand.LogDumpProgress:
                        case SerialCommand.Information:
                            try
                            {
                                int payloadLen = responseLength - 1;
                                var payload = new byte[payloadLen];
                                Buffer.BlockCopy(buffer, 1, payload, 0, payloadLen);
                                framedData["PayloadBytes"] = payload;
                                framedData["Payload"] = BitConverter.ToString(payload);
                            }
                            catch { }
                            break;
                        default:
                            break;
                    }
                }

                // A hex dump is attached only for short frames so large responses do not build
                // long strings.
                if (responseLength <= 64)
                {
                    framedData["Raw"] = BitConverter.ToString(buffer, 0, responseLength);
                }

                // Publish framed notification for broker subscribers when framed events are enabled,
                // and always for DumpFlash. Add a monotonically increasing sequence to help downstream
                // consumers detect out-of-order delivery and remediate if needed.
                if (PublishFramedEvents || cmd == SerialCommand.DumpFlash)
                {
                    // Interlocked keeps the sequence unique and increasing across threads.
                    // Consumers can sort by it when asynchronous delivery reorders events.
                    long framedSeq = System.Threading.Interlocked.Increment(ref s_framedPublishSeq);
                    framedData["FramedSeq"] = framedSeq;
                    framedData["Publisher"] = "SerialController.Framed";
                    MessageBroker.Instance.Publish(new SystemEvent(SystemEventType.InBand_Framed, "SerialController", null, framedData));
                }
            }
            catch { }

            try
            {
                // Track last response length and respond to waiting callers if any
                _lastResponseLength = responseLength;
                if (_currentCommand != null)
                {
                    var resCmd = (SerialCommand)buffer[0];
                    // An Error frame completes any pending command. Besides an exact echo, some
                    // requests finish on a different reply, as listed in IsCompletionFor.
                    if (buffer[0] == (byte)SerialCommand.Error || resCmd == _currentCommand.SerialCommand || IsCompletionFor(_currentCommand.SerialCommand, resCmd))
                    {
                        // Copying into the waiter's own buffer is needed because the receive
                        // buffer is overwritten by the next frame. Responses longer than that
                        // buffer are cut off.
                        Buffer.BlockCopy(buffer, 0, _responseBuffer, 0, Math.Min(responseLength, _responseBuffer.Length));
                        _waitEvent.Set();
                    }
                }
                else
                {
                    // In broker-only mode, LogDumpComplete has no SendCommand waiter, so we
                    // close the raw log writer here directly instead.
                    if (buffer[0] == (byte)SerialCommand.LogDumpComplete)
                    {
                        try {
                            if (_outputRawFileStream != null) {
                                try { _outputRawFileStream.Close(); } catch { }
                                _outputRawFileStream = null;
                            }
                        } catch (Exception ex) {
                            Logger.LogMedium($"Failed closing raw dump writer: {ex.Message}");
                        }

                        Logger.LogLowest($"SerialController: LogDumpComplete received; raw .log closed ('{_rawLogFileName}').");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"BrokerOnly ParseMessage minimal handler threw: {ex.Message}");
            }
            return;
        }

        try
        {
            var sb = new StringBuilder();
            var isError = false;
            if (buffer[0] == (byte)SerialCommand.Error)
            {
                sb.Append("ERROR");
                isError = true;
            }
            else
            {
                sb.Append(Enum<SerialCommand>.GetEnumDescription((SerialCommand)buffer[0]));
            }
            sb.Append(" : ");
            // Long responses are only summarised in debug mode; otherwise just the command name is
            // built, but waiters are still served below.
            if (responseLength <= UpdateUILength || DebugMode)
            {
                if (isError)
                {
                    // Error frames carry the failed command in byte 1 and an error code in byte 2.
                    sb.Append(Enum<SerialCommand>.GetEnumDescription((SerialCommand)buffer[1]) + " - ");
                    sb.Append(Enum<ErrorCode>.GetEnumDescription((ErrorCode)buffer[2]));
                    Logger.LogHigh(sb.ToString());
                    try
                    {
                        var evErr = new SystemEvent(SystemEventType.InBand_ParseMessage, "SerialController", sb.ToString(), new Dictionary<string, object?> { { "Command", (RensaTo.Interface.ATS.SerialCommand)buffer[1] }, { "Length", responseLength }, { "Error", true } });
                        try { if (!PublishFramedEvents) MessageBroker.Instance.Publish(evErr); else Logger.LogLowest($"SerialController: skipped legacy parse publish for error cmd={buffer[1]} because PublishFramedEvents=true"); } catch { }
                    }
                    catch { }
                }
                else
                {
                    // The buffer is passed by ref, so the parser could replace it before buffer[0]
                    // is read again below.
                    var stat = ATSUtils.ParseCommandResponse((SerialCommand)buffer[0], ref buffer, DebugMode);
                    sb.Append(stat);
                    if ((buffer[0] != (byte)SerialCommand.FlashDiagnostic) && (buffer[0] != (byte)SerialCommand.DumpFlash))
                        Logger.LogHigh(sb.ToString());
                    else if ((buffer[0] == (byte)SerialCommand.FlashDiagnostic) && DebugMode)
                        Logger.LogHigh($"FlashDiagnostic : {stat}");
                    try
                    {
                        // Allocate a sequence for this parse publish so subscribers can observe ordering
                        long parseSeq = System.Threading.Interlocked.Increment(ref s_parsePublishSeq);
                        var evParse = new SystemEvent(SystemEventType.InBand_ParseMessage, "SerialController", sb.ToString(), new Dictionary<string, object?> { { "Command", (RensaTo.Interface.ATS.SerialCommand)buffer[0] }, { "Length", responseLength }, { "ParseSeq", parseSeq }, { "Publisher", "SerialController.Parse" } });
                        if (!PublishFramedEvents) MessageBroker.Instance.Publish(evParse); else Logger.LogLowest($"SerialController: skipped legacy parse publish for cmd={buffer[0]} because PublishFramedEvents=true (ParseSeq={parseSeq})");
                    }
                    catch { }
                }
            }

            // Track last response length and respond to waiting callers if any
            _lastResponseLength = responseLength;
            if (_currentCommand != null)
            {
                var resCmd = (SerialCommand)buffer[0];
                if (buffer[0] == (byte)SerialCommand.Error || resCmd == _currentCommand.SerialCommand || IsCompletionFor(_currentCommand.SerialCommand, resCmd))
                {
                    Buffer.BlockCopy(buffer, 0, _responseBuffer, 0, Math.Min(responseLength, _responseBuffer.Length));
                    _waitEvent.Set();
                }
            }
            else
            {
                // When there's no SendCommand waiter, LogDumpComplete still shuts the
                // raw .log writer down cleanly.
                if (buffer[0] == (byte)SerialCommand.LogDumpComplete)
                {
                    try {
                        if (_outputRawFileStream != null) {
                            try { _outputRawFileStream.Close(); } catch { }
                            _outputRawFileStream = null;
                        }
                    } catch (Exception ex) {
                        Logger.LogHigh($"Failed closing raw dump writer before post-dump handoff: {ex.Message}");
                    }

                    Logger.LogLowest($"SerialController (legacy path): LogDumpComplete received; raw .log closed ('{_rawLogFileName}').");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"ParseMessage exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists requests whose final reply is a different command: the *Complete messages end erase
    /// and log-dump operations.
    /// </summary>
    private bool IsCompletionFor(RensaTo.Interface.ATS.SerialCommand request, RensaTo.Interface.ATS.SerialCommand response)
    {
        switch (request)
        {
            case RensaTo.Interface.ATS.SerialCommand.EraseLog:
                return response == RensaTo.Interface.ATS.SerialCommand.EraseComplete;
            case RensaTo.Interface.ATS.SerialCommand.LogData:
                return response == RensaTo.Interface.ATS.SerialCommand.LogDumpComplete;
            case RensaTo.Interface.ATS.SerialCommand.EraseEEPROM:
                return response == RensaTo.Interface.ATS.SerialCommand.EraseEEPROMComplete;
            default:
                return false;
        }
    }
}
