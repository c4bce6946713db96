using System;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Utils;

namespace RensaTo.HwCtrl;

/// <summary>
/// Wraps the serial port as an ICommunication with a background reader that splits the incoming
/// byte stream into '&gt;'-started, "ENDL"-terminated frames and raises MessageReceived for each
/// one.
/// </summary>
public class SerialCommunication : SerialPort, ICommunication
{
    public event EventHandler<SerialMessageEventArgs>? MessageReceived;
    public event EventHandler<LogProgressEventArgs>? LogDumpProgress;
    public int DeviceMaxReadSize => 256;

    public event EventHandler<RawSerialDataEventArgs>? RawDataReceived;
    // Raised when the underlying serial port / controller appears to have been lost (USB unplugged)
    public event EventHandler? ConnectionLost;

    /// <summary>
    /// One buffer is reused for every frame, so a MessageReceived handler must copy out what it
    /// needs before returning, because the next frame overwrites it.
    /// </summary>
    private byte[] _readBuffer = new byte[32 * 1024 * 1024]; // 32 * 1MB buffer

    // Chunk size for log data reads (up to 1 full page for reliability)
    private const int MaxLogReadSize = 1000; // Full page read for reliable log downloads

    private Thread? _serialReadThread;
    private bool _runBackgroundThread = false;

    /// <summary>
    /// Only the baud rate is fixed here; the port name is set later by Connect.
    /// </summary>
    public SerialCommunication(int baudRate)
    {
        BaudRate = baudRate;
    }

    /// <summary>
    /// Returns true when the port is open with a read thread running, and false on any failure
    /// after closing a partly opened port.
    /// </summary>
    public bool Connect(string portName)
    {
        try
        {
            // Generous timeouts to handle large log downloads over USB CDC
            ReadTimeout = -1;
            WriteTimeout = -1;

            if (IsOpen)
            {
                // Reopening the port that is already open only restarts a dead read thread and
                // keeps the existing buffers and handles.
                if (string.Equals(PortName, portName, StringComparison.OrdinalIgnoreCase))
                {
                    // Already open on same port; ensure read thread is running
                    if (_serialReadThread is null || !_serialReadThread.IsAlive)
                    {
                        _runBackgroundThread = true;
                        _serialReadThread = new Thread(ReadFromSerial) { Name = "Serial Read Thread" };
                        _serialReadThread.Priority = ThreadPriority.Normal;
                        _serialReadThread.Start();
                    }
                    return true;
                }
                else
                {
                    // A different port name needs the current port closed first, because PortName
                    // cannot be changed while the port is open. Its read thread is ended with it,
                    // so that thread cannot close the new port or report it lost.
                    Disconnect();
                }
            }

            PortName = portName;
            DtrEnable = true;
            RtsEnable = true;
            Open();
            // Clears bytes left over from before the open so the framer does not start mid-frame
            // on stale data.
            DiscardInBuffer();
            DiscardOutBuffer();

            // Ensure the internal base SerialStream is created (some platform impls create it lazily)
            try
            {
                if (IsOpen)
                {
                    var _ = BaseStream; // trigger base stream initialization
                }
            }
            catch (System.InvalidOperationException) { /* ignore */ }

            // The flag must be set before the thread starts, otherwise the loop would exit on its
            // first check.
            _runBackgroundThread = true;
            _serialReadThread = new Thread(ReadFromSerial) { Name = "Serial Read Thread" };
            _serialReadThread.Priority = ThreadPriority.Normal;
            _serialReadThread.Start();

            Logger.LogHigh($"SerialCommunication: opened port '{PortName}' (Baud={BaudRate})", "Connect");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError($"SerialCommunication.Connect: Failed to open port '{portName}' : {ex.Message}", "Connect");
            // Ensure cleanup if partially opened
            try
            {
                if (IsOpen)
                {
                    try { Close(); } catch { }
                }
            }
            catch { }
            // If the port actually opened but read thread couldn't start, keep consistent: return false
            return false;
        }
    }

    /// <summary>
    /// Stops the read thread, closes the port and disposes it, swallowing every failure, so it can
    /// be called on a port that is already lost.
    /// </summary>
    public void Disconnect()
    {
        _runBackgroundThread = false;
        // Wait for the reading thread to die, but don't wait forever
        // If the serial port read blocks, forcing BaseStream close can help unblock Read on some platforms
        try
        {
            if (_serialReadThread is not null)
            {
                // A ReadByte with an infinite timeout may never return by itself, so after 250 ms
                // the stream is closed under it to force an exception that ends the thread.
                if (!_serialReadThread.Join(250))
                {
                    // Try to nudge the native stream closed if it's still blocked
                    try
                    {
                        if (IsOpen)
                        {
                            try
                            {
                                BaseStream?.Close();
                            }
                            catch (System.InvalidOperationException) { }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        if (IsOpen) Close();
                    }
                    catch (Exception) { }

                    _serialReadThread.Join(500);
                }
                _serialReadThread = null;
            }
        }
        catch (Exception) { }

        // Finally attempt a safe close (no-op if already closed)
        try
        {
            if (IsOpen)
            {
                Close();
            }
        }
        catch (Exception) { }

        // Release native handles
        try
        {
            // After this the instance has been disposed, so a later Connect works on a disposed
            // port.
            base.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Byte-at-a-time framer. Bytes outside a frame go out as single-byte RawDataReceived events.
    /// Inside a frame, bytes are stored until the last four are "ENDL". A LogData frame first pulls
    /// its whole payload into the buffer through ReceiveLogData.
    /// </summary>
    private void ReadFromSerial()
    {
        int readByteCount = 0;
        int receivedCount = 0;
        int endlIndex = 0;

        byte tempByte = 0;

        int next = 0;

        bool inMessage = false;   // set true after we see '>'

        try
        {
            while (true)
            {
                // Exit the background/read thread promptly if shutting down or port closed
                if (!_runBackgroundThread) break;

                try
                {
                    next = ReadByte();
                    // -1 is the end of the stream: the port is gone, as with an I/O error.
                    if (next == -1)
                        throw new System.IO.IOException("End of stream");
                }
                catch (System.InvalidOperationException inv)
                {
                    // raised when the port was closed/disposed underneath us
                    Logger.LogMedium($"ReadFromSerial: port closed (InvalidOperationException) — exiting read thread. ({inv.Message})");
                    Logger.LogHigh("Serial Communication : USB Closed");
                    // Ensure we mark shutdown and attempt to close native stream/port to unblock peer.
                    // A thread already told to stop was closed by Disconnect: the link is not lost.
                    bool lost = _runBackgroundThread;
                    _runBackgroundThread = false;
                    try
                    {
                        if (IsOpen)
                        {
                            try { BaseStream?.Close(); } catch { }
                        }
                        if (IsOpen) { try { Close(); } catch { } }
                    }
                    catch { }
                    if (lost) { try { ConnectionLost?.Invoke(this, EventArgs.Empty); } catch { } }
                    break;
                }
                catch (System.IO.IOException ioRead)
                {
                    // I/O problems reading the byte: treat this as an unexpected disconnect and exit cleanly
                    Logger.LogMedium($"ReadFromSerial: I/O closed while reading byte — exiting read thread. ({ioRead.Message})");
                    Logger.LogHigh("Serial Communication : USB Closed");
                    // Ensure we mark shutdown and attempt to close native stream/port to unblock peer.
                    // A thread already told to stop was closed by Disconnect: the link is not lost.
                    bool lost = _runBackgroundThread;
                    _runBackgroundThread = false;
                    try
                    {
                        if (IsOpen)
                        {
                            try { BaseStream?.Close(); } catch { }
                        }
                        if (IsOpen) { try { Close(); } catch { } }
                    }
                    catch { }
                    if (lost) { try { ConnectionLost?.Invoke(this, EventArgs.Empty); } catch { } }
                    break;
                }
                // Counts every byte read; the value is never read here.
                receivedCount++;

                tempByte = (byte)next;

                // Wait for the '>' start marker before the command bytes
                if ((tempByte == (byte)Constants.InCommandChar) && !inMessage)
                {
                    inMessage = true;
                    continue;
                }

                if (!inMessage)
                {
                    // Not within a framed message — forward raw bytes (for button/power events etc.)
                    var raw = new[] { tempByte };
                    try { RawDataReceived?.Invoke(this, new RawSerialDataEventArgs(raw)); } catch { }
                    continue;
                }

                // At the limit the partial frame is dropped and the framer waits for the next '>',
                // so every byte in between is forwarded as raw data.
                if (readByteCount >= _readBuffer.Length)
                {
                    // Frame is larger than the receive buffer; drop it and wait for the next start marker
                    Logger.LogHigh($"ReadFromSerial: framed message exceeded {_readBuffer.Length} bytes without ENDL; discarding.");
                    readByteCount = 0;
                    endlIndex = 0;
                    inMessage = false;
                    continue;
                }

                _readBuffer[readByteCount] = tempByte;

                if (readByteCount == 0)
                {
                    // Only a LogData command byte in the first position starts a bulk read, so the
                    // same value later in a frame is treated as ordinary data.
                    if (_readBuffer[0] == (byte)SerialCommand.LogData)
                    {
                        var numBytesReceived = ReceiveLogData();

                        // Example: a 1000-byte payload stored at offsets 1..1000 moves
                        // readByteCount to 1001, where the trailing "ENDL" is stored next.
                        readByteCount = readByteCount + numBytesReceived + 1; // skip past LogData byte
                    }
                    else
                    {
                        readByteCount++;
                    }
                }
                else
                    readByteCount++;

                // On a mismatch the byte is tested again as the start of "ENDL", so a payload
                // ending in 'E' ("EENDL") still closes the frame.
                if (tempByte == (byte)Constants.SERIAL_COMMAND_TERMINATOR[endlIndex])
                {
                    endlIndex++;
                }
                else
                {
                    endlIndex = tempByte == (byte)Constants.SERIAL_COMMAND_TERMINATOR[0] ? 1 : 0;
                }

                if (endlIndex == Constants.SERIAL_COMMAND_TERMINATOR.Length)
                {
                    // Message is complete, do things
                    try
                    {
                        // The reported length leaves out "ENDL" but includes the command byte.
                        // Example: ">ABENDL" gives a length of 2 with buffer holding 'A','B'.
                        MessageReceived?.Invoke(this, new SerialMessageEventArgs(_readBuffer, readByteCount - Constants.SERIAL_COMMAND_TERMINATOR.Length));
                    }
                    catch (Exception inner)
                    {
                        Logger.LogError($"MessageReceived subscriber threw: {inner.Message}");
                    }

                    readByteCount = 0;
                    endlIndex = 0;
                    inMessage = false;
                }
            }
        }
        catch (System.IO.IOException ioEx)
        {
            Logger.LogMedium($"ReadFromSerial: I/O closed — exiting read thread. ({ioEx.Message})");
            Logger.LogHigh("Serial Communication : USB Closed");
            // Ensure we mark shutdown and attempt to close native stream/port to unblock peer.
            // A thread already told to stop was closed by Disconnect: the link is not lost.
            bool lost = _runBackgroundThread;
            _runBackgroundThread = false;
            try
            {
                if (IsOpen)
                {
                    try { BaseStream?.Close(); } catch { }
                }
                if (IsOpen) { try { Close(); } catch { } }
            }
            catch { }
            if (lost) { try { ConnectionLost?.Invoke(this, EventArgs.Empty); } catch { } }
            return; // Exit the read thread cleanly for IO-closed conditions
        }
        catch (TimeoutException te)
        {
            Logger.LogHigh("ReadFromSerial TimeoutException: " + te.Message);
            // ReadTimeout is -1 outside log reads, so this path is mainly reached when a timeout
            // reaches this level during ReceiveLogData.
            _runBackgroundThread = false; // Stop the read thread on timeout to prevent further issues
            // Do not rethrow: allow thread to exit cleanly on timeouts which can legitimately occur
            return;
        }
        catch (Exception ex)
        {
            Logger.LogError($"ReadFromSerial unexpected exception: {ex.Message}\n{ex.StackTrace}");
            _runBackgroundThread = false;
        }
    }

    /// <summary>
    /// Reads a 4-byte size header and then that many payload bytes into _readBuffer starting at
    /// offset 1. Returns the number of payload bytes stored, which may be fewer than announced, or
    /// 0 when the header is missing or out of range.
    /// </summary>
    private int ReceiveLogData()
    {
        // Get the amount of memory needed to read the log data
        var sizeHeader = new byte[4];
        int sizeBytesRead = 0;
        try
        {
            // A single Read may return fewer than 4 bytes, so the header is read until complete
            // or the stream ends.
            int headerRead;
            while (sizeBytesRead < 4 && (headerRead = Read(sizeHeader, sizeBytesRead, 4 - sizeBytesRead)) > 0)
                sizeBytesRead += headerRead;
        }
        catch (TimeoutException)
        {
            Logger.LogHigh("ReceiveLogData: timed out reading expected size header.");
            return 0;
        }

        var logDataSize = 0;
        if (sizeBytesRead == 4)
        {
            // BitConverter uses the host byte order, which is little-endian on the Windows targets
            // this runs on.
            logDataSize = BitConverter.ToInt32(sizeHeader, 0);
        }
        else
        {
            return 0;
        }

        // The payload is stored after the LogData byte, so it must fit in the rest of the buffer
        if (logDataSize < 0 || logDataSize > _readBuffer.Length - 1)
        {
            Logger.LogHigh($"ReceiveLogData: announced size {logDataSize} does not fit the {_readBuffer.Length}-byte receive buffer; ignoring.");
            return 0;
        }

        // Notify UI of start (0%)
        try { LogDumpProgress?.Invoke(this, new LogProgressEventArgs(0)); } catch { }

        var readLen = 1; //Skip the LOGDATA byte
        var bytesRead = 0;
        var totalBytesRead = 0;

        // Progress reporting state (throttle UI updates to integer percent changes)
        var lastReportedPercent = -1;
        var swForProgress = Stopwatch.StartNew();

        // Use per-operation read timeout so a stalled/aborted USB stream doesn't
        // keep the caller thread inside Read forever. Small chunk size helps
        // when the device/controller interleaves command/response traffic.
        // We'll read up to `MaxLogReadSize` bytes per iteration but respect
        // the remaining bytes available in the stream so short reads don't
        // block the caller.
        const int opReadTimeoutMs = 5000;
        var origReadTimeout = ReadTimeout;
        // The temporary 5 s timeout stops Read from blocking forever, and the finally block always
        // puts the caller's timeout back.
        ReadTimeout = opReadTimeoutMs;
        try
        {
            var sw = Stopwatch.StartNew();

            while (totalBytesRead < logDataSize)
            {
                // Compute progress: fraction of totalBytesRead -> 0..100 (integer).
                int percent = 0;
                if (logDataSize > 0)
                {
                    // Example: 250 of 1000 bytes read gives 25; the float division avoids integer
                    // truncation to 0.
                    percent = (int)((totalBytesRead / (float)logDataSize) * 100f);
                }

                // Throttle: only raise update when the integer percent changes
                if (percent != lastReportedPercent)
                {
                    try { LogDumpProgress?.Invoke(this, new LogProgressEventArgs(percent)); } catch { }
                }

                // Decide how many bytes to attempt to read this loop. Read the
                // smaller of remaining bytes and our chunk length (or available
                // bytes) rather than insisting on the full MaxLogReadSize every
                // iteration. This protects the circuit against stalled/aborted
                // USB transfers that return short/timeout reads.
                int remaining = logDataSize - totalBytesRead;
                int toRead = Math.Min(remaining, MaxLogReadSize);
                // Limiting the read to BytesToRead keeps Read from waiting for bytes that have not
                // arrived; when nothing is available the loop spins without sleeping. It is read
                // once, so bytes arriving meanwhile never stretch the read past the log.
                toRead = Math.Min(toRead, BytesToRead);

                // Attempt read and translate TimeoutException into benign retry
                // behavior unless the download has stalled for too long.
                try
                {
                    if (toRead > 0)
                    {
                        bytesRead = Read(_readBuffer, readLen, toRead);
                    }
                    else
                    {
                        // No available bytes right now; treat as zero progress and
                        // allow the stopwatch-based timeout logic to decide whether
                        // to abort the operation.
                        bytesRead = 0;
                    }
                }
                catch (TimeoutException)
                {
                    // Treat a single short timeout as benign, as a pass with no bytes available.
                    bytesRead = 0;
                }
                if (bytesRead > 0)
                {
                    sw.Restart();
                }
                else if (sw.ElapsedMilliseconds >= opReadTimeoutMs)
                {
                    // The overall download has stalled for opReadTimeoutMs: abort.
                    Logger.LogHigh($"ReceiveLogData: no progress for {opReadTimeoutMs}ms, aborting read (read {totalBytesRead}/{logDataSize}).");
                    break;
                }

                // readLen moves the write position forward so each chunk lands right after the
                // previous one.
                readLen = readLen + bytesRead;
                totalBytesRead = totalBytesRead + bytesRead;
                // Update last reported percent to reflect what we last reported to UI
                lastReportedPercent = percent;
            }
        }
        finally
        {
            // restore previous read timeout
            ReadTimeout = origReadTimeout;
        }

        if (totalBytesRead == logDataSize)
        {
            // Success: notify 100%
            try { LogDumpProgress?.Invoke(this, new LogProgressEventArgs(100)); } catch { }
            return totalBytesRead;
        }
        else
        {
            // Partial/incomplete transfer - report last observed percent so UI can surface an error
            try { LogDumpProgress?.Invoke(this, new LogProgressEventArgs(Math.Min(100,(int)((totalBytesRead/(double)Math.Max(1,logDataSize))*100)))); } catch { }
            return totalBytesRead;
        }
    }

    // Explicit implementations of ICommunication to map PortName and Write signatures
    string ICommunication.PortName => PortName;

    void ICommunication.Write(byte[] buffer, int offset, int count)
    {
        // delegate to SerialPort's Write
        this.Write(buffer, offset, count);
    }

    void ICommunication.Write(string text)
    {
        this.Write(text);
    }
}
