/*
 * Connects to a serial device, runs its handshake, and frames the commands sent to it.
 * ConnectInternal lets only one attempt run at a time. It connects the transport, attaches the
 * controller's handlers, and runs a two-step handshake: WhoAmI, then InitiateConnection carrying
 * four token bytes from the WhoAmI reply. Each incoming frame is copied into a one-slot cache
 * under _latestFramedLock, signals _framedMessageEvent, and goes to ParseMessage; unless filtered,
 * it is then published to the MessageBroker. Outgoing commands are wrapped with a Route prefix and
 * two terminator bytes and written in chunks no larger than the transport allows. Disconnect
 * detaches everything and raises DeviceDisconnected before it clears Comm.
 */
using ATS = RensaTo.Interface.ATS;
using RensaTo.Interface;
using RensaTo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace RensaTo.HwCtrl
{
    
    /// <summary>
    /// Base for concrete controllers: derived classes supply the transport by setting Comm in
    /// ConstructCommunication and handle application messages in ParseMessage, while this class
    /// owns connection, handshake and framing.
    /// </summary>
    public class BaseController : IController
    {
        // When true, frames whose first byte is 0x62 ('b') are captured into _latestFramedMessage
        public static bool CaptureOrientationFrames { get; set; } = false;

        // When true, BaseController does not attach its own raw serial data handler
        // while connecting; raw telemetry is expected to flow through the MessageBroker.
        public static bool BrokerOnlyMode { get; set; } = true;

        // Minimal state machine for handshake
        private enum ConnectionState
        {
            /// <summary>
            /// Abort state, entered when Comm becomes null during the handshake; the state machine
            /// returns false from it.
            /// </summary>
            ReEvaluate,
            Unconnected,
            WhoAmI,
            InitiateConnection,
            /// <summary>
            /// Final state; the loop returns true from it after InitiateConnection has been
            /// acknowledged.
            /// </summary>
            Connected
        }
        // Event-based synchronization for command/response
        // Use ManualResetEvent to ensure the late/arriving frame is retained until the waiter consumes it
        protected ManualResetEvent _waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Held for the whole send-and-wait in SendCommandAndWaitForResponse, so only one such wait
        /// is outstanding; SendCommand and Send do not take it, so their writes can interleave with
        /// a waiting command.
        /// </summary>
        private readonly object _commandLock = new object();
        /// <summary>
        /// Non-null only while SendCommandAndWaitForResponse is waiting; it is cleared in that
        /// method's finally block.
        /// </summary>
        protected Command _currentCommand;

        /// <summary>
        /// Sets the size of _responseBuffer, the framed-message cache and the WhoAmI scratch
        /// buffer; longer incoming frames are truncated to this many bytes when cached.
        /// </summary>
        protected const int RESPONSE_BUFFER_LENGTH = 512;
        protected byte[] _responseBuffer = new byte[RESPONSE_BUFFER_LENGTH];
        /// <summary>
        /// Count of valid bytes in _responseBuffer; SendCommandAndWaitForResponse copies at most
        /// this many bytes to the caller, and the handshake reuses it for the WhoAmI reply length.
        /// </summary>
        protected int _lastResponseLength = 0;

        /// <summary>
        /// Set true only after the handshake succeeds and false in Disconnect; together with
        /// _connectInProgress it gates every write.
        /// </summary>
        public bool Connected { get; protected set; }
        /// <summary>
        /// Null before ConstructCommunication assigns it and again after Disconnect;
        /// ConnectInternal tries to rebuild it when it is null.
        /// </summary>
        public ICommunication Comm { get; protected set; }

        /// <summary>
        /// Holds a copy of the most recent frame only, overwritten by each arrival; the handshake
        /// inspects its first byte to recognise replies.
        /// </summary>
        protected byte[] _latestFramedMessage = new byte[RESPONSE_BUFFER_LENGTH];
        protected int _latestFramedLength = 0;
        // Simple lock object to guard connect/disconnect attempts
        private readonly object _connectLock = new object();
        /// <summary>
        /// DateTime.MinValue means no disconnect has happened yet, which ConnectInternal uses to
        /// skip its settle delay.
        /// </summary>
        private DateTime _lastDisconnectTime = DateTime.MinValue;
        protected LogParser _logParser;
        /// <summary>
        /// Created once in the constructor and never replaced, because the property has no setter.
        /// </summary>
        public RensaTo.Interface.Quaternion Orientation { get; }

        /// <summary>
        /// Keeps ConnectInternal from subscribing its handlers twice; reset whenever the handlers
        /// are removed.
        /// </summary>
        private bool _messageHandlerAttached = false;
        /// <summary>
        /// Volatile because SendCommand and Send read it without a lock; while it is true,
        /// handshake commands pass the connection gate even though Connected is still false.
        /// </summary>
        private volatile bool _connectInProgress = false;

        // Latest-framed cache: TTL in ms.
        private const int LATEST_FRAMED_EXPIRY_MS = 60000; // 60s

        /// <summary>
        /// Raised synchronously on the connecting thread once the handshake succeeds.
        /// </summary>
        public event EventHandler DeviceConnected;
        /// <summary>
        /// Raised from Disconnect while Comm is still set, so subscribers can detach from the
        /// transport.
        /// </summary>
        public event EventHandler DeviceDisconnected;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Guards _latestFramedMessage, _latestFramedLength and _latestFramedTime across the
        /// receive thread and the handshake thread.
        /// </summary>
        private readonly object _latestFramedLock = new object();
        private DateTime _latestFramedTime = DateTime.MinValue;

        // Event to pulse on every complete message received for event-driven waiters
        // Use AutoResetEvent so that a missed wait will release
        private readonly AutoResetEvent _framedMessageEvent = new AutoResetEvent(false);

        // Passthrough buffer for plain ASCII serial output (PAR=1 "kx,y,z")
        private const int RAW_LINE_MAX = 2048;
        /// <summary>
        /// Guards _rawDataAccumulator, which the raw-data handler fills on the transport's thread.
        /// </summary>
        private readonly object _rawDataLock = new object();
        private readonly System.Text.StringBuilder _rawDataAccumulator = new System.Text.StringBuilder();
        /// <summary>
        /// Tracks whether OnComm_RawDataReceived is subscribed, so EnsureRawSubscription can attach
        /// and detach idempotently.
        /// </summary>
        private bool _rawSubscribed = false;

        // Virtual hook so derived controllers can construct the appropriate ICommunication implementation
        protected virtual void ConstructCommunication()
        {
            // Default no-op; derived classes should replace
        }

        /// <summary>
        /// Because ConstructCommunication is virtual and called here, a derived override runs
        /// before the derived constructor body, so it can only rely on the derived class's field
        /// initializers.
        /// </summary>
        public BaseController()
        {
            Orientation = new RensaTo.Interface.Quaternion();
            _logParser = new LogParser();
            // Allow derived controllers to opt in to communication selection.
            ConstructCommunication();
        }

        /// <summary>
        /// Called for every non-empty frame after the frame has been cached and the frame event has
        /// been set, and before the orientation, blob and suppression filters, so overrides also
        /// see frames that are not published.
        /// </summary>
        protected virtual void ParseMessage(int responseLength, byte[] buffer)
        {
            // Default no-op; derived controllers can override to handle app-layer messages
        }

        protected void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        protected void OnDeviceConnected()
        {
            DeviceConnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on whatever thread the transport raises ConnectionLost on; exceptions from
        /// Disconnect are logged here rather than propagated into the transport.
        /// </summary>
        private void OnComm_ConnectionLost(object sender, EventArgs e)
        {
            try
            {
                Logger.LogMedium("OnComm_ConnectionLost: transport reported lost. Initiating controller Disconnect().");
                Disconnect();
            }
            catch (Exception ex)
            {
                Logger.LogError("OnComm_ConnectionLost handler threw: " + ex.Message);
            }
        }

        // Core connect implementation with parameter to control exception surfacing for auto-reconnect
        private bool ConnectInternal(string portName, bool isAutoReconnect, bool showUserErrors)
        {
            // Prevent concurrent connect/event paths from stomping wait events
            lock (_connectLock)
            {
                // The check and the set happen under _connectLock, so two callers cannot both
                // pass; the losing caller returns false immediately instead of waiting.
                if (_connectInProgress)
                {
                    Logger.LogMedium(isAutoReconnect
                        ? $"TryReconnect aborted because a connect is already in progress for '{portName}'"
                        : $"Connect already in progress for port '{portName}' - aborting concurrent attempt");
                    return false;
                }
                // Cleared in the finally block below on every exit path, including the early
                // returns.
                _connectInProgress = true;
            }

            try
            {
                // Small debounce: if we've recently disconnected, wait briefly to allow OS/driver cleanup
                var sinceDisconnect = DateTime.UtcNow - _lastDisconnectTime;
                // Example: a disconnect 150 ms ago gives 150 < 400, so the attempt sleeps 200 ms
                // before touching the port; after 500 ms there is no delay.
                if (_lastDisconnectTime != DateTime.MinValue && sinceDisconnect.TotalMilliseconds < 400)
                {
                    Thread.Sleep(200);
                }

                // diagnostic: ensure Comm is allocated before attempting Connect
                if (Comm == null)
                {
                    // ConstructCommunication is retried here because Disconnect sets Comm to null,
                    // so any reconnect after a disconnect reaches this branch.
                    Logger.LogMedium(isAutoReconnect
                        ? $"Comm is null in TryReconnect — constructing communication for port '{portName}'"
                        : $"Comm is null in Connect — constructing communication for port '{portName}'");
                    try
                    {
                        ConstructCommunication();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("ConstructCommunication failed: " + ex.Message);
                    }

                    // If the override still did not assign Comm, the attempt fails without
                    // reaching the transport.
                    if (Comm == null)
                    {
                        Logger.LogError(isAutoReconnect
                            ? "Reconnect failed: Comm is null after ConstructCommunication"
                            : "Connect failed: Comm is null after ConstructCommunication");
                        return false;
                    }
                }

                if (!isAutoReconnect)
                {
                    Logger.LogMedium($"BaseController.Connect: Comm is {(Comm == null ? "null" : Comm.GetType().Name)}, attempting Connect('{portName}')");
                }

                // attempt transport connect
                if (!Comm.Connect(portName))
                {
                    // A transport refusal returns before any handlers are attached, so nothing
                    // needs cleaning up here.
                    Logger.LogError(isAutoReconnect
                        ? $"Comm.Connect returned false for port '{portName}' (reconnect)"
                        : $"Comm.Connect returned false for port '{portName}'");
                    return false;
                }

                // attach message handler once
                if (!_messageHandlerAttached)
                {
                    try
                    {
                        // MessageReceived must be attached before the handshake, because the
                        // handshake's replies reach it only through
                        // OnCommunication_MessageReceived.
                        Comm.MessageReceived += OnCommunication_MessageReceived;
                        // subscribe to connection-lost edges so controller can detect transport unexpectedly closing
                        Comm.ConnectionLost += OnComm_ConnectionLost;
                        // When BrokerOnlyMode is on, skip attaching OnComm_RawDataReceived entirely.
                        if (!BrokerOnlyMode)
                        {
                            // The raw handler is subscribed only when broker-only mode is off;
                            // EnsureRawSubscription can attach it later.
                            Comm.RawDataReceived += OnComm_RawDataReceived;
                            _rawSubscribed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogHigh(isAutoReconnect
                            ? "TryReconnect: failed to attach Comm handlers: " + ex.Message
                            : "Failed to attach Comm handlers: " + ex.Message);
                    }
                    // Set even when an attach threw, so a partly attached set of handlers is not
                    // retried on this transport.
                    _messageHandlerAttached = true;
                }

                // attempt handshake (state machine) — same for both auto and manual
                Thread.Sleep(250); // allow transport to settle
                byte[] whoAmIResp;
                // Each step tries up to three times, waiting 300 ms for a reply and then 50 ms
                // before retrying, so a silent device fails WhoAmI after about 1.05 s.
                var ok = PerformHandshakeStateMachine(whoAmITimeoutMs: 300, initiateTimeoutMs: 300, out whoAmIResp);
                if (!ok)
                {
                    if (isAutoReconnect)
                        Logger.LogMedium($"Reconnect handshake timeout or failure waiting for WhoAmI/InitiateConnection on port '{portName}'");
                    else
                        Logger.LogError($"Handshake failed on '{portName}'");

                    // cleanup
                    try
                    {
                        // The RawDataReceived removal runs even when the raw handler was never
                        // added; removing an unsubscribed handler from a C# event does nothing.
                        if (_messageHandlerAttached)
                        {
                            try { Comm.MessageReceived -= OnCommunication_MessageReceived; } catch { }
                            try { Comm.ConnectionLost -= OnComm_ConnectionLost; } catch { }
                            try { Comm.RawDataReceived -= OnComm_RawDataReceived; } catch { }
                        }
                    }
                    catch { }
                    _messageHandlerAttached = false;
                    _rawSubscribed = false;
                    // The transport is closed but Comm is kept, so a later Connect reuses the same
                    // instance instead of constructing a new one.
                    Comm?.Disconnect();
                    return false;
                }

                // Connected is set before DeviceConnected is raised, so handlers see the
                // controller as connected and can send commands.
                Connected = true;
                OnDeviceConnected();
                return true;
            }
            catch (Exception ex)
            {
                // Manual connects log the whole exception including its stack trace; reconnects
                // log only the message.
                Logger.LogError(isAutoReconnect
                    ? $"Exception in TryReconnect('{portName}'): {ex.Message}"
                    : $"Exception in Connect('{portName}'): {ex}");
                try
                {
                    // Here the flags are reset only when handlers were attached; the transport is
                    // disconnected in either case.
                    if (_messageHandlerAttached)
                    {
                        try { Comm.MessageReceived -= OnCommunication_MessageReceived; } catch { }
                        try { Comm.ConnectionLost -= OnComm_ConnectionLost; } catch { }
                        try { Comm.RawDataReceived -= OnComm_RawDataReceived; } catch { }
                        _messageHandlerAttached = false;
                        _rawSubscribed = false;
                    }
                    Comm?.Disconnect();
                }
                catch { }
                return false;
            }
            finally
            {
                // Runs after every return above, so SendCommand stops accepting writes from a
                // failed handshake once the attempt ends.
                _connectInProgress = false;
            }
        }

        // Manual Connect API
        public virtual bool Connect(string portName)
        {
            // Returns false rather than throwing on failure; the reason is only logged.
            return ConnectInternal(portName, isAutoReconnect: false, showUserErrors: true);
        }

        // Auto-reconnect API (quieter, suppressed errors for UI)
        public virtual bool TryReconnect(string portName)
        {
            // Same sequence as Connect, but some failures are logged at a lower level and the
            // exception trace is left out.
            return ConnectInternal(portName, isAutoReconnect: true, showUserErrors: false);
        }

        // Minimal handshake state machine: WhoAmI -> InitiateConnection
        protected bool PerformHandshakeStateMachine(int whoAmITimeoutMs, int initiateTimeoutMs, out byte[] whoAmIResp)
        {
            // The out value stays null unless a WhoAmI reply is accepted; a short legacy reply
            // still fills it.
            whoAmIResp = null;
            // Precondition: the handshake writes through SendCommand, which drops commands unless
            // Connected or _connectInProgress is true, so outside ConnectInternal both would need
            // to allow writes.
            if (Comm == null)
            {
                Logger.LogHigh("PerformHandshakeStateMachine: Comm is null");
                return false;
            }

            var state = ConnectionState.Unconnected;
            int attempts = 0;
            // Shared by both the WhoAmI and InitiateConnection steps; each step resets its own
            // counter.
            int maxAttempts = 3;

            // Helper lambda for Comm null-check inside loop, use local reference
            Func<bool> commAlive = () =>
            {
                // Reads the Comm property each time, so a Disconnect on another thread is seen on
                // the next check.
                try { return Comm != null; }
                catch { return false; }
            };

            // Leaves only through a return; each case either moves to another state or returns.
            while (true)
            {
                // If Comm was torn down, switch to ReEvaluate to exit gracefully
                if (!commAlive())
                {
                    // The state is overwritten before the switch, so whichever step was running is
                    // abandoned.
                    Logger.LogMedium($"<{state} TID={Thread.CurrentThread.ManagedThreadId}>: Comm not alive — switching to ReEvaluate");
                    state = ConnectionState.ReEvaluate;
                }
                // Log prefix naming the current state and thread, used by every message in this
                // pass.
                var tid = $"<{state} TID={Thread.CurrentThread.ManagedThreadId}>: ";

                switch (state)
                {
                    case ConnectionState.ReEvaluate:
                        Logger.LogMedium(tid + "ReEvaluate -> aborting handshake");
                        return false;

                    case ConnectionState.Unconnected:
                        // Because this start step clears the cached frame, the fast-path checks
                        // below can only match a frame that arrived after this point.
                        attempts = 0;
                        // A frame cached before this handshake, such as a failed attempt's WhoAmI
                        // reply, must not pass as this handshake's reply.
                        lock (_latestFramedLock) { _latestFramedLength = 0; }
                        Logger.LogMedium(tid + "Unconnected -> sending WhoAmI");
                        state = ConnectionState.WhoAmI;
                        break;

                    case ConnectionState.WhoAmI:
                        bool gotWhoAmI = false;
                        // Scratch copy of the reply, cleared before each attempt so bytes from a
                        // previous attempt cannot be read as part of this one.
                        byte[] resp = new byte[RESPONSE_BUFFER_LENGTH];
                        attempts = 0;
                        for (attempts = 0; attempts < maxAttempts && !gotWhoAmI; attempts++)
                        {
                            // If Comm was torn down from under us, abort WhoAmI loop cleanly
                            if (!commAlive())
                            {
                                Logger.LogMedium(tid + "Comm lost during WhoAmI attempts");
                                state = ConnectionState.ReEvaluate;
                                break;
                            }
                            Array.Clear(resp, 0, resp.Length);
                            _lastResponseLength = 0;
                            // Send WhoAmI (non-blocking) and wait for the framed response event
                            var cmd = new Command { SerialCommand = ATS.SerialCommand.WhoAmI, Query = true, Timeout = whoAmITimeoutMs };
                            Logger.LogMedium(tid + $"sending WhoAmI (attempt {attempts + 1}/{maxAttempts})");
                            try
                            {
                                // Send failures are only logged; the attempt still waits, and the
                                // next attempt writes again.
                                SendCommand(cmd.SerialCommand, cmd.Query, cmd.Args);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh(tid + "SendCommand(WhoAmI) threw: " + ex.Message);
                                // continue to retry until overall timeout/attempts exhausted
                            }

                            // Fast-path: inspect cached frame synchronously to avoid racing the ManualResetEvent
                            lock (_latestFramedLock)
                            {
                                // The reply may already have arrived during the write; a cached
                                // frame counts only if its first byte is the WhoAmI command code.
                                if (_latestFramedLength > 0 && _latestFramedMessage[0] == (byte)RensaTo.Interface.ATS.SerialCommand.WhoAmI)
                                {
                                    var lenFast = Math.Min(_latestFramedLength, resp.Length);
                                    Buffer.BlockCopy(_latestFramedMessage, 0, resp, 0, lenFast);
                                    _lastResponseLength = lenFast;
                                    gotWhoAmI = true;
                                    Logger.LogMedium(tid + "found WhoAmI in cached frame (fast-path)");
                                }
                            }

                            // Wait for the next complete framed message event (which will publish the WhoAmI
                            // response copy). If the fast-path didn't find it, fall back to waiting.
                            if (!gotWhoAmI)
                            {
                                // The AutoResetEvent is consumed by this wait, and any frame wakes
                                // it; if that frame is not a WhoAmI reply, this attempt ends
                                // without a match, and the next attempt writes WhoAmI again after
                                // 50 ms.
                                if (_framedMessageEvent.WaitOne(whoAmITimeoutMs))
                                {
                                    lock (_latestFramedLock)
                                    {
                                        if (_latestFramedLength > 0 && _latestFramedMessage[0] == (byte)RensaTo.Interface.ATS.SerialCommand.WhoAmI)
                                        {
                                            var len = Math.Min(_latestFramedLength, resp.Length);
                                            Buffer.BlockCopy(_latestFramedMessage, 0, resp, 0, len);
                                            _lastResponseLength = len;
                                            gotWhoAmI = true;
                                            Logger.LogMedium(tid + "received WhoAmI via event");
                                        }
                                    }
                                }
                                else
                                {
                                    // A timeout does not end the step early; the loop moves on to
                                    // the next attempt until all three are used.
                                    Logger.LogMedium(tid + $"WhoAmI attempt {attempts + 1} timed out waiting ({whoAmITimeoutMs}ms)");
                                }
                            }

                            // Small delay before retry
                            if (!gotWhoAmI) Thread.Sleep(50);
                        }

                        // The break only leaves the switch; the next loop pass sees the null Comm
                        // again and returns false through ReEvaluate.
                        if (state == ConnectionState.ReEvaluate) break; // abort
                        if (!gotWhoAmI)
                        {
                            Logger.LogHigh(tid + "WhoAmI ultimately timed out");
                            return false;
                        }

                        // parse token
                        var respLen = _lastResponseLength > 0 ? _lastResponseLength : 0;
                        // Fallback for when the length was reset; it reloads whatever frame is
                        // cached now.
                        if (respLen <= 0)
                        {
                            lock (_latestFramedLock)
                            {
                                respLen = Math.Min(_latestFramedLength, resp.Length);
                                if (respLen > 0) Buffer.BlockCopy(_latestFramedMessage, 0, resp, 0, respLen);
                            }
                        }

                        if (respLen <= 0)
                        {
                            Logger.LogHigh(tid + "WhoAmI returned empty response");
                            return false;
                        }

                        // error reply
                        if (resp[0] == (byte)RensaTo.Interface.ATS.SerialCommand.Error)
                        {
                            // An Error reply fails at once, without using the remaining attempts.
                            Logger.LogHigh(tid + "WhoAmI replied with ERROR");
                            return false;
                        }

                        // Exact-length copy, so whoAmIResp.Length is the reply length that the
                        // token check below relies on.
                        whoAmIResp = new byte[respLen];
                        Buffer.BlockCopy(resp, 0, whoAmIResp, 0, respLen);
                        Logger.LogMedium(tid + $"WhoAmI received length={respLen}");

                        // Example: a 5-byte reply [WhoAmI, a, b, c, d] carries token bytes a to d
                        // and moves on to InitiateConnection; a 1- to 4-byte reply is accepted as
                        // connected without that step.
                        if (respLen >= 5)
                        {
                            state = ConnectionState.InitiateConnection;
                            attempts = 0;
                        }
                        else
                        {
                            Logger.LogMedium(tid + "legacy WhoAmI (no token) — accepting connection");
                            return true;
                        }
                        break;

                    // whoAmIResp is already set when this state follows WhoAmI; the cache lookup
                    // below only applies if it is null or shorter than five bytes.
                    case ConnectionState.InitiateConnection:
                        // Ensure we really have the WhoAmI tokens. If _lastResponseLength is zero, scan the cached frame too.
                        if (whoAmIResp == null || whoAmIResp.Length < 5)
                        {
                            lock (_latestFramedLock)
                            {
                                if (_latestFramedLength >= 5 && _latestFramedMessage[0] == (byte)RensaTo.Interface.ATS.SerialCommand.WhoAmI)
                                {
                                    var len = Math.Min(_latestFramedLength, whoAmIResp != null ? whoAmIResp.Length : RESPONSE_BUFFER_LENGTH);
                                    whoAmIResp = new byte[len];
                                    Buffer.BlockCopy(_latestFramedMessage, 0, whoAmIResp, 0, len);
                                }
                            }
                        }

                        // The token is required; without five bytes the handshake fails here
                        // rather than sending a short InitiateConnection.
                        if (whoAmIResp == null || whoAmIResp.Length < 5)
                        {
                            Logger.LogHigh(tid + "missing WhoAmI token for InitiateConnection");
                            return false;
                        }

                        byte[] args = new byte[4];
                        // Bytes 1 to 4 of the reply become the argument. Example: reply [WhoAmI,
                        // 10, 20, 30, 40] gives args {10, 20, 30, 40}; byte 0, the command code,
                        // is skipped.
                        Buffer.BlockCopy(whoAmIResp, 1, args, 0, 4);

                        bool initiated = false;
                        attempts = 0;
                        // Same retry pattern as WhoAmI: three attempts, each a write, a cache
                        // check, a wait of up to initiateTimeoutMs, then 50 ms.
                        for (attempts = 0; attempts < maxAttempts && !initiated; attempts++)
                        {
                            // If Comm was torn down during handshake attempts, abort cleanly
                            if (!commAlive())
                            {
                                Logger.LogMedium(tid + "Comm lost during InitiateConnection attempts");
                                state = ConnectionState.ReEvaluate;
                                break;
                            }
                            // prepare command and wait for framed ack from WhoAmI or InitiateConnection via event
                            var cmd = new Command { SerialCommand = ATS.SerialCommand.InitiateConnection, Query = false, Args = args, Timeout = initiateTimeoutMs };

                            Logger.LogMedium(tid + $"sending InitiateConnection (attempt {attempts + 1}/{maxAttempts})");
                            try
                            {
                                // The same token bytes are sent on every retry.
                                SendCommand(cmd.SerialCommand, cmd.Query, cmd.Args);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh(tid + "SendCommand(InitiateConnection) threw: " + ex.Message);
                            }

                            // Fast-path: check cached latest frame to avoid 50ms early-return race
                            lock (_latestFramedLock)
                            {
                                // An acknowledgement is a frame whose first byte is the
                                // InitiateConnection code and whose second byte is 1. Example:
                                // [InitiateConnection, 1] is accepted, while [InitiateConnection,
                                // 0] or a one-byte frame is not.
                                if (_latestFramedLength > 0 && _latestFramedMessage[0] == (byte)RensaTo.Interface.ATS.SerialCommand.InitiateConnection && _latestFramedLength >= 2 && _latestFramedMessage[1] == 1)
                                {
                                    Logger.LogMedium(tid + "InitiateConnection ack found in cached frame (fast-path)");
                                    initiated = true;
                                    // The break skips the loop's increment, so attempts is left at
                                    // the index of the successful try.
                                    break;
                                }
                            }

                            // Wait for the next complete framed message event which will carry ACK
                            if (_framedMessageEvent.WaitOne(initiateTimeoutMs))
                            {
                                // As with WhoAmI, the event may have been set by an unrelated
                                // frame; it counts as an acknowledgement only if the cached frame
                                // matches.
                                lock (_latestFramedLock)
                                {
                                    if (_latestFramedLength > 0 && _latestFramedMessage[0] == (byte)RensaTo.Interface.ATS.SerialCommand.InitiateConnection && _latestFramedLength >= 2 && _latestFramedMessage[1] == 1)
                                    {
                                        Logger.LogMedium(tid + "InitiateConnection ack received via event");
                                        initiated = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Logger.LogMedium(tid + $"InitiateConnection attempt {attempts + 1} timed out waiting ({initiateTimeoutMs}ms)");
                            }

                            if (!initiated) Thread.Sleep(50);
                        }

                        // Also reached when a loss of Comm broke out of the loop, because
                        // initiated is still false then.
                        if (!initiated)
                        {
                            Logger.LogHigh(tid + "InitiateConnection ultimately timed out");
                            return false;
                        }

                        Logger.LogMedium(tid + "InitiateConnection acknowledged (OK)");
                        // The next loop pass returns true from the Connected case.
                        state = ConnectionState.Connected;
                        break;

                    case ConnectionState.Connected:
                        Logger.LogMedium(tid + "Connected state reached");
                        return true;

                    default:
                        // Cannot be reached with the states above; it keeps the loop from spinning
                        // on an unknown value.
                        Logger.LogHigh(tid + $"unexpected state {state} — aborting");
                        return false;
                }
            }
        }

        /// <summary>
        /// Called by callers directly, by the connection-lost handler, and by the send methods
        /// after a write failure; it does not take _connectLock, and it raises DeviceDisconnected
        /// on every call, even when Comm is already null.
        /// </summary>
        public virtual void Disconnect()
        {
            try
            {
                if (this.Comm != null)
                {
                    // Each detach step has its own try so that one failure does not stop the
                    // transport from being closed and disposed.
                    try { Comm.MessageReceived -= OnCommunication_MessageReceived; } catch { }

                    // detach the connection-lost handler and dispose any IDisposable implementation
                    try { Comm.ConnectionLost -= OnComm_ConnectionLost; } catch { }
                    try { Comm.RawDataReceived -= OnComm_RawDataReceived; } catch { }
                    try { Comm.Disconnect(); } catch { }
                    // Dispose runs only if the transport implements IDisposable; the disposed
                    // object stays in Comm until the finally block below.
                    try { (Comm as IDisposable)?.Dispose(); } catch { }
                    // Note: do NOT set Comm = null here — the DeviceDisconnected event has not
                    // fired yet, so subscribers must be able to read Controller.Comm to remove
                    // their own subscriptions. The finally block below clears Comm only after the event fires.
                }
            }
            catch
            {
                // swallow exceptions from detach/dispose
            }
            finally
            {
                // Cleared before the event, so handlers see the controller as disconnected and
                // SendCommand drops their writes unless a connect is in progress.
                Connected = false;
                DeviceDisconnected?.Invoke(this, new EventArgs());
                // Clear Comm LAST — after all subscribers have had a chance to remove
                // their own subscriptions referencing Controller.Comm.
                Comm = null;
                // Reset so that the next ConnectInternal attaches its handlers to the newly
                // constructed transport.
                _messageHandlerAttached = false;
                // The next transport starts without the raw handler.
                _rawSubscribed = false;
                // Clears the cache so a frame from this session cannot satisfy the next handshake.
                try { lock (_latestFramedLock) { _latestFramedLength = 0; } } catch { }
                // Recorded last; ConnectInternal compares it with the current time to decide on
                // the 200 ms delay.
                _lastDisconnectTime = DateTime.UtcNow;
            }
        }

        // Send a command non-blocking (used for handshake steps where ACK is routed to the event-driven path)
        public void SendCommand(RensaTo.Interface.ATS.SerialCommand command, bool query, byte[] args = null)
        {
            // Failures are logged, never thrown, so callers cannot tell a dropped or failed write
            // from a successful one.
            try
            {
                // Drop commands unless connected or in the middle of connecting
                if (Comm == null || (!Connected && !_connectInProgress))
                {
                    // The command is logged as its numeric value.
                    Logger.LogHigh($"SendCommand: Dropping command {(int)command} because controller is not connected.");
                    return;
                }

                // Frame layout: Route, command, optional CRC, args, optional Query byte,
                // TerminatorFirst, Terminator. Example: a WhoAmI query with no args is five bytes:
                // Route, WhoAmI, Query, TerminatorFirst, Terminator.
                var list = new List<byte>() { (byte)RensaTo.Interface.ATS.SerialCommand.Route, (byte)command };

                // Only non-query Config and VitalConfig writes carry a checksum; it is the CRC32
                // of args, as BitConverter bytes in machine byte order, placed before args.
                if (command == RensaTo.Interface.ATS.SerialCommand.Config || command == RensaTo.Interface.ATS.SerialCommand.VitalConfig)
                {
                    if (!query)
                    {
                        // args must not be null on this path, because args.Length is read before
                        // the CRC call; a null here ends up in the outer catch and the command is
                        // not sent.
                        var crcBytes = BitConverter.GetBytes(Utils.ATSUtils.CRC32(args, args.Length));
                        list.AddRange(crcBytes);
                    }
                }

                if (args != null)
                {
                    list.AddRange(args);
                }

                if (query)
                {
                    // The Query byte follows any args, so the device reads it after the payload.
                    list.Add((byte)RensaTo.Interface.ATS.CommandModifierByte.Query);
                }

                list.Add((byte)RensaTo.Interface.ATS.CommandModifierByte.TerminatorFirst);
                list.Add((byte)RensaTo.Interface.ATS.CommandModifierByte.Terminator);

                // The buffer is built in full before anything is written, so a failure while
                // framing sends nothing.
                var buffer = list.ToArray();
                try
                {
                    // Optional: tiny delays between transport-size chunks
                    if (buffer.Length > Comm.DeviceMaxReadSize)
                    {
                        // send in chunks
                        int remaining = buffer.Length;
                        int offset = 0;
                        while (remaining > 0)
                        {
                            int chunk = Math.Min(Comm.DeviceMaxReadSize, remaining);
                            Comm.Write(buffer, offset, chunk);
                            remaining -= chunk;
                            offset += chunk;
                            // tiny spacing helps some drivers
                            Thread.Sleep(20);
                        }
                    }
                    else
                    {
                        Comm.Write(buffer, 0, buffer.Length);
                    }
                }
                catch (InvalidOperationException ioex)
                {
                    // A closed port or an I/O error tears down the whole controller through
                    // Disconnect, which raises DeviceDisconnected.
                    Logger.LogHigh($"SendCommand: port closed while sending command {(int)command}: {ioex.Message}");
                    try { Disconnect(); } catch { }
                    return;
                }
                catch (System.IO.IOException iex)
                {
                    Logger.LogHigh($"SendCommand: I/O error while sending command {(int)command}: {iex.Message}");
                    try { Disconnect(); } catch { }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by Disconnect's handlers or during
                // framing, is only logged, and the controller stays in its current state.
                Logger.LogError("Failed to send Command");
                Logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Convenience overload with a fixed 1000 ms timeout.
        /// </summary>
        public bool SendCommandAndWaitForResponse(ATS.SerialCommand command, bool query, ref byte[] responseBuffer, byte[] args = null)
        {
            return SendCommandAndWaitForResponse(new Command()
            {
                SerialCommand = command,
                Query = query,
                Args = args,
                // keep short default timeout so blocking callers don't hang forever
                Timeout = 1000
            },  ref responseBuffer);
        }

        /// <summary>
        /// Returns true only if _waitEvent is set by other code while this method waits; it then
        /// copies up to _lastResponseLength bytes, capped at the caller's buffer size, into the
        /// caller's buffer.
        /// </summary>
        public bool SendCommandAndWaitForResponse(Command command, ref byte[] responseBuffer)
        {
            // Validated before the lock, so bad arguments throw without blocking behind another
            // command.
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (responseBuffer == null) throw new ArgumentNullException(nameof(responseBuffer));

            lock (_commandLock) // Only one command at a time
            {
                // Reset before sending, so a signal left over from an earlier command cannot
                // satisfy this wait.
                _currentCommand = command;
                _waitEvent.Reset();
                try
                {
                    // Send command as before (may already be guarded elsewhere)
                    if (command.Args != null)
                    {
                        // Both branches make the same call; SendCommand already accepts null args.
                        SendCommand(command.SerialCommand, command.Query, command.Args);
                    }
                    else
                    {
                        SendCommand(command.SerialCommand, command.Query, null);
                    }

                    // Respect the Command.Timeout if set
                    int timeoutMs = _currentCommand?.Timeout ?? 0;
                    // A Timeout of 0 checks the event once without waiting, and -1 waits
                    // indefinitely, following WaitHandle.WaitOne.
                    if (_waitEvent.WaitOne(timeoutMs))
                    {
                        // Copy response
                        int copyLen = Math.Min(_lastResponseLength, responseBuffer.Length);
                        // A signal with a length of 0 still returns true, but leaves the caller's
                        // buffer unchanged.
                        if (copyLen > 0)
                        {
                            Buffer.BlockCopy(_responseBuffer, 0, responseBuffer, 0, copyLen);
                        }
                        _currentCommand = null;
                        return true;
                    }
                    else
                    {
                        // On timeout the caller's buffer is untouched; a reply that arrives later
                        // can still be processed when it comes in.
                        return false; // Timeout
                    }
                }
                finally
                {
                    // Also runs after a timeout or an exception, so no later response is linked to
                    // this command.
                    _currentCommand = null;
                }
            }
        }

        /// <summary>
        /// Writes the string as it is, with no Route prefix and no terminators, unlike the byte
        /// overload below.
        /// </summary>
        public void Send(string arg)
        {
            try
            {
                if (Comm == null || (!Connected && !_connectInProgress))
                {
                    Logger.LogHigh("Send(string): dropped write because controller is not connected.");
                    return;
                }
                // Uses the transport's string Write; any encoding is handled by the transport.
                Comm.Write(arg);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogHigh("Send(string): port closed while writing: " + ex.Message);
                try
                {
                    Disconnect();
                }
                catch { }
            }
            catch (System.IO.IOException ex)
            {
                Logger.LogHigh("Send(string): I/O error while writing: " + ex.Message);
                try
                {
                    Disconnect();
                }
                catch { }
            }
        }

        /// <summary>
        /// The caller's list is changed in place: Route is inserted at the front and the two
        /// terminators are appended, so passing the same list again frames it twice.
        /// </summary>
        public void Send(List<byte> args)
        {
            try
            {
                if (Comm == null || (!Connected && !_connectInProgress))
                {
                    Logger.LogHigh("Send(List<byte>): dropped write because controller is not connected.");
                    return;
                }

                // Frame the Send with the ROUTE prefix and the '>>' terminator.
                args.Insert(0, (byte)ATS.SerialCommand.Route);
                // Unlike SendCommand, no Query byte or CRC is added; only the prefix and the
                // terminators.
                args.Add((byte)RensaTo.Interface.ATS.CommandModifierByte.TerminatorFirst);
                args.Add((byte)RensaTo.Interface.ATS.CommandModifierByte.Terminator);

                var buffer = args.ToArray();
                // Respect transport max chunk size (same as SendCommand)
                if (buffer.Length > Comm.DeviceMaxReadSize)
                {
                    int remaining = buffer.Length;
                    int offset = 0;
                    while (remaining > 0)
                    {
                        int chunk = Math.Min(Comm.DeviceMaxReadSize, remaining);
                        Comm.Write(buffer, offset, chunk);
                        remaining -= chunk;
                        offset += chunk;
                        Thread.Sleep(20);
                    }
                }
                else
                {
                    Comm.Write(buffer, 0, buffer.Length);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Write failures disconnect the controller, as in SendCommand; other exceptions
                // leave this method.
                Logger.LogHigh("Send(List<byte>): port closed while writing: " + ex.Message);
                try
                {
                    Disconnect();
                }
                catch { }
            }
            catch (System.IO.IOException ex)
            {
                Logger.LogHigh("Send(List<byte>): I/O error while writing: " + ex.Message);
                try
                {
                    Disconnect();
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing here; derived controllers may override it.
        /// </summary>
        public virtual void SetLogFileName(string fileName)
        {
        }

        /// <summary>
        /// Runs on the transport's receive thread for each complete frame, in order: cache, signal,
        /// parse, filter, publish.
        /// </summary>
        private void OnCommunication_MessageReceived(object sender, SerialMessageEventArgs e)
        {
            // Empty frames are ignored entirely: nothing is cached, signalled or parsed.
            if (e == null || e.Buffer == null || e.Buffer.Length == 0)
                return;

            // Cache the full framed message (thread-safe, bounded copy)
            try
            {
                lock (_latestFramedLock)
                {
                    // Frames longer than the cache are truncated. Example: a 600-byte frame caches
                    // only its first 512 bytes.
                    _latestFramedLength = Math.Min(e.Buffer.Length, _latestFramedMessage.Length);
                    Buffer.BlockCopy(e.Buffer, 0, _latestFramedMessage, 0, _latestFramedLength);
                    _latestFramedTime = DateTime.UtcNow;
                }
            }
            catch { }

            // Pulse the framed-message event so event-driven waiters can be signaled
            try { _framedMessageEvent.Set(); } catch { }

            // Parse the message (derived controllers set _lastResponseLength and fill _responseBuffer)
            try
            {
                // The full buffer is passed, not the truncated cached copy.
                ParseMessage(e.Buffer.Length, e.Buffer);
            }
            catch (Exception ex)
            {
                Logger.LogError("OnCommunication_MessageReceived: ParseMessage threw: " + ex.Message);
            }

            // Get command byte
            int cmd = (e.Buffer == null || e.Buffer.Length == 0) ? -1 : (int)e.Buffer[0];

            // Orientation filter
            if (cmd == (int)ATS.SerialCommand.Orientation && !CaptureOrientationFrames)
            {
                // Orientation frames are still cached, signalled and parsed; only publishing is
                // skipped, unless CaptureOrientationFrames is set.
                return;
            }

            // Blob filter
            if (cmd == (int)ATS.SerialCommand.Blob)
            {
                // Blob frames are never published to the broker.
                return;
            }

            // Suppress parse commands
            try
            {
                // The SerialController static settings can suppress publishing for any command in
                // their set.
                if (SerialController.SuppressParseCommands && SerialController.ParseSuppressedCommands.Contains((ATS.SerialCommand)cmd))
                {
                    return;
                }
            }
            catch { }

            // Publish InBand_Framed event
            try
            {
                // BitConverter.ToString gives hyphen-separated hex pairs; the broker receives this
                // string as the payload.
                var hex = e.Buffer != null ? BitConverter.ToString(e.Buffer) : string.Empty;
                // The metadata carries the full frame length, not the cached length, and the
                // command byte as an int.
                var meta = new Dictionary<string, object> { ["Length"] = e.Buffer?.Length ?? 0, ["Command"] = cmd };
                MessageBroker.Instance.Publish(new SystemEvent(SystemEventType.InBand_Framed, "BaseController", hex, meta));
            }
            catch { }
        }

        /// <summary>
        /// Builds up printable ASCII text from raw bytes on the transport's thread; it runs only
        /// while subscribed, either when broker-only mode is off or after
        /// EnsureRawSubscription(true).
        /// </summary>
        private void OnComm_RawDataReceived(object sender, EventArgs e)
        {
            try
            {
                if (e == null) return;

                // RawSerialDataEventArgs has a Buffer property; reflection picks it up
                // without a tight coupling to ICommunication's event payload type.
                byte[] data = null;
                var t = e.GetType();
                // Looks for a property named Buffer, then Data, then Bytes; payloads that have
                // none of them, or that are not a byte array, are ignored.
                var prop = t.GetProperty("Buffer") ?? t.GetProperty("Data") ?? t.GetProperty("Bytes");
                if (prop != null) data = prop.GetValue(e) as byte[];
                if (data == null || data.Length == 0) return;

                // The lock keeps this handler from interleaving with another use of the
                // accumulator.
                lock (_rawDataLock)
                {
                    foreach (var b in data)
                    {
                        // Example: the bytes "k1,2\r\n" give "k1,2", then the CR is skipped and
                        // the LF clears the line; a tab adds eight spaces, and other control bytes
                        // are dropped.
                        if (b == 0x09) _rawDataAccumulator.Append(' ', 8);
                        else if (b == 0x0D) { continue; }
                        else if (b == 0x0A) _rawDataAccumulator.Clear();
                        else
                        {
                            // Printable ASCII only (0x20-0x7E, no DEL/control chars)
                            if (b >= 0x20 && b <= 0x7E) _rawDataAccumulator.Append((char)b);
                            // The length is checked after each non-tab, non-CR, non-LF byte, so a
                            // line with no LF is discarded once it reaches 2048 characters.
                            if (_rawDataAccumulator.Length >= RAW_LINE_MAX)
                                _rawDataAccumulator.Clear();
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns whether the raw handler is subscribed after the call; repeated attaches or
        /// detaches have no further effect.
        /// </summary>
        public bool EnsureRawSubscription(bool attach)
        {
            try
            {
                // Events are not thread-safe to subscribe/unsubscribe. Expectation:
                // this call is made from the same UI/session thread that controls DataLogger.
                if (Comm == null)
                {
                    Logger.LogLowest("EnsureRawSubscription: Comm is null; request ignored.");
                    // With no transport, the flag is reported unchanged and nothing is subscribed.
                    return _rawSubscribed;
                }

                if (attach)
                {
                    // Already attached, so a second call does not subscribe the handler twice.
                    if (_rawSubscribed) return true;
                    try
                    {
                        Comm.RawDataReceived += OnComm_RawDataReceived;
                        _rawSubscribed = true;
                        Logger.LogLowest("BaseController: RawDataReceived attached via EnsureRawSubscription.");
                    }
                    catch (Exception ex)
                    {
                        // Surface the error and keep flag false so callers can decide to fallback
                        Logger.LogHigh("EnsureRawSubscription: attach failed: " + ex.Message);
                    }
                    // False here means the attach threw.
                    return _rawSubscribed;
                }
                else
                {
                    if (!_rawSubscribed) return false;
                    try
                    {
                        Comm.RawDataReceived -= OnComm_RawDataReceived;
                    }
                    catch { /* ignore detach exceptions */ }
                    // Cleared even if the removal threw, so the flag may report false while the
                    // handler is still attached.
                    _rawSubscribed = false;
                    Logger.LogLowest("BaseController: RawDataReceived detached via EnsureRawSubscription.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Reports the flag as it stood when the exception happened.
                Logger.LogHigh("EnsureRawSubscription: unexpected: " + ex.Message);
                return _rawSubscribed;
            }
        }
    }
}
