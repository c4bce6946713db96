/*
 * Runs the application's main window: the constructor loads settings from config.xml, hooks the
 * logger, the serial controller and port-change events, and starts the timers that feed the
 * diagnostics panel. Diagnostic text arrives in two ways. Logger lines are appended under
 * _diagFlushLock to a pending buffer. Lines passed to EnqueueUiDiagnostic are de-duplicated and
 * queued, then drained in batches. Both paths end in FlushDiagnosticsPending, which writes on the
 * UI thread and trims the panel to its line cap. After first render, the top-level menu is
 * reordered and restyled, and closing the window stops timers, disposes broker subscriptions and
 * disconnects the device.
 */
#pragma warning disable SA1649

namespace RensaTo
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;

    using RensaTo.GUI;
    using RensaTo.HwCtrl;
    using RensaTo.Interface;
    using RensaTo.Interface.ATS;
    using RensaTo.Renderer;
    using RensaTo.Utils;

    using System.Threading.Tasks;
    using System.IO;
    using System.Text;
    using System.Linq;

    using static RensaTo.Utils.ATSUtils;

    public partial class MainWindow : System.Windows.Window
    {
        private Renderer.Renderer _renderer;

        // This controller has a connection to the physical device and must be
        // shared so that it may be updated.
        private SerialController _controller;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread rather than the WPF
        /// dispatcher. Its interval is set in the constructor, and it is stopped when the window
        /// closes.
        /// </summary>
        private System.Timers.Timer _renderTimer;

        /// <summary>
        /// Read from config.xml in LoadConfiguration with a default of false, and written back in
        /// OnWindow_OnClosed.
        /// </summary>
        public bool AutoConnect { get; set; }

        /// <summary>
        /// Backed by _enable3D, which starts as true.
        /// </summary>
        public bool Enable3D { get => _enable3D; set => _enable3D = value; }
        public bool ShowDebug { get; set; }
        /// <summary>
        /// Read from config.xml in LoadConfiguration; the default is 10 when the element is absent.
        /// </summary>
        public int DebugConsoleHistoryDepth { get; set; }
        private Configuration _config;
        private string LICENSE_FILE = "license.xml";

        private ProgressWindow _logDumpProgress;
        private ProgressWindow _factoryResetProgress;
        private ProgressWindow _logEraseProgress;
        private string DeviceNotConnected = "Not Connected";
        private string NotApplicable = "N/A";
        private string CalibratedString = "Calibrated";
        private string NotCalibratedString = "Not Calibrated";
        private string SetDeviceTimeString = "Set Current Device Time";
        private string DevelopmentSoftwareString = "Dev. Build";
        private int EraseEEPROMTimeout = 10000;  // in milliseconds
        private int FlashEraseTimeout = 35000;  // in milliseconds
        private ManualResetEvent _eepromEraseEvent = new ManualResetEvent(false);
        private ManualResetEvent _logEraseEvent = new ManualResetEvent(false);

        private SystemConfigWrapper _sysConfig;
        public VitalConfigWrapper _vitalConfig;
        private Quaternion _configuredPrimaryAxis;
        private byte[] _responseBuffer = new byte[512];
        private Thread _factoryResetThread;
        private LogParser _logParser;
        private string _connectedPortName;
        private string[] _serialPorts;
        private string[] _systemStates;
        /// <summary>
        /// Commands shown by ShowDebugTerminalHistory. The list is created near the end of the
        /// constructor, after the first port scan, so it is null before that point;
        /// ShowDebugTerminalHistory checks for null.
        /// </summary>
        private System.Collections.Generic.List<string> _previousSentData;
        private int _previousHistoryIdx;
        private bool _ignoreUI;
        private bool configurationValid = true;
        private bool _factoryResetInProgress;
        private bool _logErasePerformed;
        private bool _deviceVersionMismatch;
        private bool _enable3D = true;
        private ErrorTypeFlags _currentErrors;

        private bool _flashDiagnosticsInProgress;
        private System.Windows.Threading.DispatcherTimer _flashDiagnosticsTimer;
        private DateTime _flashDiagnosticsStart;
        private const int FlashDiagnosticsTotalMs = 280000;
        private bool _flashDiagnosticsClosingScheduled;
        private const int FlashDiagnosticsFinalizeMs = 5000;
        private bool _flashDiagnosticsSeenCleanup;
        private bool _flashDiagnosticsSawEraseStart;
        private bool _flashDiagnosticsEraseCompleteSeen;
        private string _flashDiagnosticsResult;
        private bool _flashDiagnosticsPrevDiagnosticsVerbose;
        private bool _flashDiagnosticsSawWrite;
        private ManualResetEvent _flashDiagnosticsEvent = new ManualResetEvent(false);
        private string _flashDiagnosticsDeviceMessage = string.Empty;
        private System.Windows.Threading.DispatcherTimer _flashDiagnosticsCleanupFallbackTimer;
        private const int FlashDiagnosticsCleanupFallbackMs = 35000;
        private System.Windows.Threading.DispatcherTimer _flashDiagnosticsFinalizeTimer;
        private string _pendingFirmwareFilePath;

        private System.Windows.Controls.TextBox _sysMessages;
        private string _lastConnectedPortName;
        private readonly Dictionary<string, bool> _portVerboseStates = new Dictionary<string, bool>();

        private System.Windows.Threading.DispatcherTimer _sendUpdatesRetryTimer;
        private int _sendUpdatesRetryAttempts;
        private const int SendUpdatesMaxAttempts = 6;
        private const int SendUpdatesRetryMs = 200;
        private System.Windows.Threading.DispatcherTimer _postConnectInitTimer;
        private int _postConnectInitAttempts;
        private const int PostConnectInitMaxAttempts = 8;
        private const int PostConnectInitIntervalMs = 250;

        private System.Windows.Threading.DispatcherTimer _diagFlushTimer;
        private const int DiagFlushIntervalMs = 200;
        /// <summary>
        /// Upper bound on lines kept in the diagnostics panel; FlushDiagnosticsPending trims back
        /// to exactly this many once the running count exceeds it.
        /// </summary>
        private const int MaxDiagnosticLines = 4096;
        /// <summary>
        /// Guards _diagPendingBuilder and also the last-enqueued key and time used by
        /// EnqueueUiDiagnostic, so producers on any thread see consistent state.
        /// </summary>
        private readonly object _diagFlushLock = new object();
        private StringBuilder _diagPendingBuilder = new StringBuilder();
        /// <summary>
        /// Running line count for the panel. It is seeded from existing text in the constructor,
        /// raised by the newline count of each flushed chunk, and reset to the kept count after a
        /// trim. It is touched only on the UI thread in this class.
        /// </summary>
        private int _diagCurrentLines;
        private bool _trimmingInProgress;

        private bool _dumpFlashInProgress;
        private bool _dumpFlashToFile;
        private string _dumpFlashTargetFile;
        private FileStream _dumpFlashFileStream;
        private CancellationTokenSource _dumpFlashCts;
        private long _dumpFlashBytesReceived;
        private long _dumpFlashLinesWritten;
        private const int DumpFlashLineBytes = 32;
        private const int DumpFlashStatusBytesThreshold = 4096;
        private long _dumpFlashStatusEmittedCount;
        private string _lastDumpFlashSummaryText;
        private DateTime _lastDumpFlashSummaryTime = DateTime.MinValue;
        private const int DumpFlashSummaryDedupMs = 2000;
        private readonly object _dumpFlashFileLock = new object();
        private readonly List<byte> _dumpFlashRawAccumulator = new List<byte>();

        private System.Windows.Threading.DispatcherTimer _uiDiagnosticFlushTimer;
        private const int UiDiagnosticFlushIntervalMs = 100;
        private const int UiDiagnosticFlushBatchSize = 200;
        /// <summary>
        /// Filled from any thread by EnqueueUiDiagnostic and emptied on the UI thread by
        /// DrainUiDiagnosticQueue.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _uiDiagnosticQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();

        private bool _factoryResetAddedBrokerSubscription;
        private bool _dumpFlashAddedSubscription;
        private string _pendingDumpLogFile;

        private readonly object _activeConnectTasksLock = new object();
        private readonly Dictionary<string, Task<bool>> _activeConnectTasks = new Dictionary<string, Task<bool>>();
        private volatile int _connectWorkerRunning;
        private readonly object _backgroundConnectLock = new object();
        private volatile bool _backgroundConnectRunning;
        private ICommunication _commSubscribedTo;

        private System.Windows.Controls.MenuItem _diagSuppressFramedMenuItem;
        private IDisposable _brokerFramedSub;
        private IDisposable _brokerParseSub;
        private IDisposable _brokerTraceSub;
        private StreamWriter _brokerTraceWriter;
        private IDisposable _dumpFlashComprehensiveSub;
        private IDisposable _dumpFlashSummarySub;
        private string _lastUiDiagnosticEnqueued;
        private DateTime _lastUiDiagnosticEnqueuedTime = DateTime.MinValue;
        private const int UiDiagnosticDedupeMs = 2000;
        private bool _disableRenderTimerForDebug;
        private DateTime _lastFramedEventLogTime = DateTime.MinValue;
        private const int FramedEventLogIntervalMs = 250;
        private IDisposable _factoryResetBrokerSub;
        private DateTime _lastBrokerLogDumpParseTime = DateTime.MinValue;
        private const int BrokerParseRecencyMs = 2000;
        private volatile bool _postDumpParseInProgress;
        private volatile bool _postDumpPromptShown;
        private string _postDumpPromptedFor;
        private System.Windows.Threading.DispatcherTimer _dumpFlashInactivityTimer;
        private readonly object _dumpFlashInactivityLock = new object();
        private const int DumpFlashInactivityMs = 500;
        private DateTime _lastUISetZeroSent = DateTime.MinValue;
        private const int UISetZeroDedupeMs = 2000;

        private System.Windows.Controls.MenuItem _diagClearMenuItem;
        private System.Windows.Controls.MenuItem _diagVerboseToggleMenuItem;
        private bool _diagnosticsVerbose;
        private bool _diagnosticsVerboseLineStarted;
        private StringBuilder _diagnosticsVerboseLineBuffer = new StringBuilder();
        private bool _dumpToggledPublishFramedEvents;
        private bool _prevPublishFramedEvents;

        public MainWindow()
        {
            // Runs first, so _config exists before anything else here uses it. The ShowDebug value
            // it sets (false) is what the controller's DebugMode receives further down.
            this.LoadConfiguration();
            // Verbose logging starts off. _diagnosticsVerbose is later re-read from
            // Logger.VerboseEnabled after DumpDiagnosticsConfig, so it matches whatever state the
            // logger has by then.
            Logger.VerboseEnabled = false;
            this._diagnosticsVerbose = false;
            this.InitializeComponent();

            // A failing BrokerParseAdapter.Initialize is only logged; window construction
            // continues.
            try
            {
                BrokerParseAdapter.Initialize();
                Logger.LogLowest("BrokerParseAdapter initialized.");
            }
            catch (Exception ex)
            {
                Logger.LogError("BrokerParseAdapter.Initialize failed: " + ex.Message);
            }

            // Stored in the static ATSUtils.LicenseExists before InitUI runs, so any UI set up
            // there can see the result.
            ATSUtils.LicenseExists = this.CheckLicense();
            this.InitUI();

            // The diagnostics panel built by InitializeComponent.
            this._sysMessages = this.SysMessagesTextBox;
            try
            {
                // Splitting on NewLine yields one more entry than there are separators. An empty
                // box therefore counts as 1 and "a\r\nb" as 2. A null panel or null text gives 0,
                // and any exception also leaves 0.
                this._diagCurrentLines = this._sysMessages?.Text?.Split(new string[] { Environment.NewLine }, StringSplitOptions.None).Length ?? 0;
            }
            catch
            {
                this._diagCurrentLines = 0;
            }

            // Hooked only after _sysMessages is assigned. Logged lines go into the pending buffer
            // and appear once a flush runs; until the flush timer starts on Loaded, only the UI
            // diagnostic timer's flushes write them out.
            Logger.LogUpdated += this.OnLogger_LogUpdated;
            this.DumpDiagnosticsConfig();
            this._diagnosticsVerbose = Logger.VerboseEnabled;

            this._sysConfig = new SystemConfigWrapper();
            this._vitalConfig = new VitalConfigWrapper();

            // 60 frames per second
            this._renderTimer = new System.Timers.Timer(1000.0 / 60.0);
            // Elapsed is raised off the UI thread, so the handler cannot touch WPF controls
            // without going through the dispatcher.
            this._renderTimer.Elapsed += this.OnRenderTimer_Elapsed;

            // The controller's events are hooked before any port scan, so a connection started by
            // the scan below is not missed; the Comm progress event is hooked on connect.
            this._controller = new SerialController { DebugMode = this.ShowDebug };
            this._controller.DeviceConnected += this.OnController_DeviceConnected;
            this._controller.DeviceDisconnected += this.OnController_DeviceDisconnected;

            this._renderer = new Renderer.Renderer();

            // Log dump, factory reset and log erase each get their own ProgressWindow instance,
            // created once here.
            this._logDumpProgress = new ProgressWindow();
            this._factoryResetProgress = new ProgressWindow();
            this._logEraseProgress = new ProgressWindow();

            SerialPortService.PortsChanged += this.OnSerialPortService_PortsChanged;
            // Calls the handler directly with an Insertion event listing the ports available right
            // now. Ports already present at startup are therefore handled the same way as ports
            // plugged in later. This happens after the controller events are hooked.
            this.OnSerialPortService_PortsChanged(null, new PortsChangedArgs(EventType.Insertion, SerialPortService.GetAvailableSerialPorts()));

            this._logParser = new LogParser();
            this._previousSentData = new List<string>();

            // A DispatcherTimer runs its Tick on the UI thread, so FlushDiagnosticsPending never
            // needs to re-post itself on this path.
            this._diagFlushTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DiagFlushIntervalMs) };
            // An exception from a flush is logged instead of escaping the Tick handler. The inner
            // try keeps a failure inside the logger itself from escaping as well.
            this._diagFlushTimer.Tick += (s, e) =>
            {
                try
                {
                    this.FlushDiagnosticsPending();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Logger.LogError("FlushDiagnosticsPending threw: " + ex.Message);
                    }
                    catch
                    {
                    }
                }
            };
            // Started only once the window has loaded, so text logged during construction waits in
            // _diagPendingBuilder until that point, unless the UI diagnostic timer flushes it
            // first.
            this.Loaded += (s, e) =>
            {
                try
                {
                    this._diagFlushTimer?.Start();
                }
                catch
                {
                }
            };

            // Started immediately rather than on Loaded. Each tick moves one batch into the
            // pending buffer and flushes it; the flush returns early while _sysMessages is still
            // null.
            this._uiDiagnosticFlushTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(UiDiagnosticFlushIntervalMs) };
            this._uiDiagnosticFlushTimer.Tick += (s, e) => this.DrainUiDiagnosticQueue();
            this._uiDiagnosticFlushTimer.Start();
        }

        // AppendDiagnosticsLine schedules updates to the diagnostics TextBox on the UI dispatcher.

        /// <summary>
        /// Append a line to the diagnostics TextBox (safe to call from any thread).
        /// </summary>
        /// <param name="line">The text to append.</param>
        public void AppendDiagnosticsLine(string line)
        {
            // Null or empty lines are dropped, so this method cannot write a blank line. Text is
            // written straight to the TextBox rather than through _diagPendingBuilder.
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            if (this.SysMessagesTextBox == null)
            {
                return;
            }

            // On the UI thread the line is appended at once. From any other thread, the same call
            // is re-posted with BeginInvoke, which returns without waiting, so lines from one
            // thread keep their order in the dispatcher queue.
            if (this.Dispatcher.CheckAccess())
            {
                this.SysMessagesTextBox.AppendText(line + System.Environment.NewLine);
                this.SysMessagesTextBox.ScrollToEnd();
                return;
            }

            this.Dispatcher.BeginInvoke(new System.Action(() => this.AppendDiagnosticsLine(line)));
        }

        /// <summary>
        /// Shows each logged line in the diagnostics panel; called on the logging thread.
        /// </summary>
        private void OnLogger_LogUpdated(object sender, LogLineEventArgs e)
        {
            // Adds a NewLine so each logged entry occupies its own line in the panel.
            this.AppendDiagnosticsPending(e.Line + Environment.NewLine);
        }

        /// <summary>
        /// Adds text for the diagnostics panel (safe to call from any thread); the flush timer
        /// writes it out.
        /// </summary>
        private void AppendDiagnosticsPending(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Only the append is done under the lock. FlushDiagnosticsPending takes and clears the
            // builder under the same lock, so no text is lost or written twice.
            lock (this._diagFlushLock)
            {
                this._diagPendingBuilder.Append(text);
            }
        }

        /// <summary>
        /// Writes the pending text into the diagnostics panel on the UI thread, keeping the last
        /// MaxDiagnosticLines lines.
        /// </summary>
        private void FlushDiagnosticsPending()
        {
            // Callers off the UI thread have the call re-posted to the dispatcher. The timer path
            // is already on the UI thread and continues straight on.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new System.Action(this.FlushDiagnosticsPending));
                return;
            }

            string text;
            lock (this._diagFlushLock)
            {
                // When the panel is null, this returns before the builder is cleared, so pending
                // text stays buffered for a later flush.
                if (this._diagPendingBuilder.Length == 0 || this._sysMessages == null)
                {
                    return;
                }

                // The text is taken and cleared under the lock but appended outside it, so
                // producers are not blocked while the TextBox updates.
                text = this._diagPendingBuilder.ToString();
                this._diagPendingBuilder.Clear();
            }

            this._sysMessages.AppendText(text);
            // Split yields separators + 1 entries, so Length - 1 is the number of NewLines in the
            // chunk. For example, "a\r\nb\r\n" splits into 3 entries and adds 2 to the count.
            this._diagCurrentLines += text.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length - 1;
            // Example: the count passes 4096 and the text splits into 4100 entries. Skip(4) keeps
            // the last 4096 entries and the count becomes 4096. A trailing empty entry from a
            // final NewLine is kept, so after Join the text still ends with a NewLine.
            if (this._diagCurrentLines > MaxDiagnosticLines && !this._trimmingInProgress)
            {
                // The flag is set while the text is rebuilt and cleared in finally even if the
                // rebuild throws, so a later flush can still trim.
                this._trimmingInProgress = true;
                try
                {
                    var lines = this._sysMessages.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    var kept = lines.Skip(Math.Max(0, lines.Length - MaxDiagnosticLines)).ToArray();
                    this._sysMessages.Text = string.Join(Environment.NewLine, kept);
                    this._diagCurrentLines = kept.Length;
                }
                finally
                {
                    this._trimmingInProgress = false;
                }
            }

            this._sysMessages.ScrollToEnd();
        }

        /// <summary>
        /// Queues a line for the diagnostics panel (safe to call from any thread). The same line,
        /// or the same key when one is given, is dropped when it repeats within
        /// UiDiagnosticDedupeMs.
        /// </summary>
        private void EnqueueUiDiagnostic(string line, string key)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            // A key lets differently worded lines count as the same for de-duplication. For
            // example, two lines with key "X" queued 1 s apart: the second is dropped; 2.5 s
            // apart: both are queued. Only the single most recent value is remembered, so the
            // sequence A, B, A within 2 s queues all three.
            string compare = key ?? line;
            DateTime now = DateTime.UtcNow;
            // The comparison and the update happen under one lock, so two threads cannot both pass
            // the check for the same value.
            lock (this._diagFlushLock)
            {
                if (compare == this._lastUiDiagnosticEnqueued && (now - this._lastUiDiagnosticEnqueuedTime).TotalMilliseconds < UiDiagnosticDedupeMs)
                {
                    return;
                }

                this._lastUiDiagnosticEnqueued = compare;
                this._lastUiDiagnosticEnqueuedTime = now;
            }

            // Enqueued outside the lock; ConcurrentQueue allows concurrent enqueues and dequeues.
            this._uiDiagnosticQueue.Enqueue(line);
        }

        /// <summary>
        /// Moves up to UiDiagnosticFlushBatchSize queued lines into the diagnostics panel.
        /// </summary>
        private void DrainUiDiagnosticQueue()
        {
            // The count is tested before TryDequeue, so once the batch limit is reached no line is
            // taken from the queue and lost. At 200 lines per 100 ms tick, at most about 2000
            // lines a second reach the panel; the rest wait for later ticks.
            for (int i = 0; i < UiDiagnosticFlushBatchSize && this._uiDiagnosticQueue.TryDequeue(out string line); i++)
            {
                this.AppendDiagnosticsPending(line + Environment.NewLine);
            }

            // Flushes right away, so queued lines and any pending logger text appear without
            // waiting for the 200 ms flush timer.
            this.FlushDiagnosticsPending();
        }

        /// <summary>
        /// Set diagnostics TextBox text (safe to call from any thread).
        /// </summary>
        /// <param name="text">The full text to write into the TextBox.</param>
        public void SetDiagnosticsText(string text)
        {
            if (this.SysMessagesTextBox == null)
            {
                return;
            }

            // Replaces the whole panel text. Null becomes an empty string; the call is re-posted
            // to the dispatcher when made from another thread.
            if (this.Dispatcher.CheckAccess())
            {
                this.SysMessagesTextBox.Text = text ?? string.Empty;
                this.SysMessagesTextBox.ScrollToEnd();
                return;
            }

            this.Dispatcher.BeginInvoke(new System.Action(() => this.SetDiagnosticsText(text)));
        }

        /// <summary>
        /// Clear the Diagnostics TextBox.
        /// </summary>
        private void OnClearDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.SysMessagesTextBox == null)
            {
                return;
            }

            // Only clear the UI panel; do not modify any persisted diagnostics files.
            if (this.Dispatcher.CheckAccess())
            {
                this.SysMessagesTextBox.Clear();
                return;
            }

            this.Dispatcher.BeginInvoke(new System.Action(() => this.SysMessagesTextBox.Clear()));
        }

        // Context menu opening handler to update enabled state based on selection
        /// <summary>
        /// Update Diagnostics context menu state.
        /// </summary>
        /// <param name="sender">Event sender (SysMessagesTextBox).</param>
        /// <param name="e">Event args.</param>
        private void SysMessagesTextBox_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (this.SysMessagesTextBox == null)
            {
                return;
            }
            var cm = this.SysMessagesTextBox.ContextMenu;
            if (cm == null)
            {
                return;
            }
            // Only items bound to ApplicationCommands.Copy are changed: they are enabled only
            // while some text is selected. Other items keep their state.
            foreach (var o in cm.Items)
            {
                if (o is System.Windows.Controls.MenuItem mi)
                {
                    if (mi.Command == System.Windows.Input.ApplicationCommands.Copy)
                    {
                        mi.IsEnabled = this.SysMessagesTextBox.SelectionLength > 0;
                    }
                }
            }
        }

        /// <summary>
        /// Show a context menu containing the history of sent debug terminal commands.
        /// Selecting an item will populate the terminal textbox with that command.
        /// </summary>
        /// <param name="placementTarget">UI element to anchor the menu to (PlacementTarget).</param>
        public void ShowDebugTerminalHistory(System.Windows.UIElement placementTarget)
        {
            if (this._previousSentData == null || this._previousSentData.Count == 0)
            {
                return;
            }

            if (placementTarget == null)
            {
                return;
            }

            // A new menu is built on each call from the current list, so commands added since the
            // last call always appear.
            var cm = new System.Windows.Controls.ContextMenu();
            // Entries are listed in reverse of list order, so the most recently added entry is at
            // the top.
            foreach (var entry in this._previousSentData.AsEnumerable().Reverse())
            {
                var mi = new System.Windows.Controls.MenuItem { Header = entry };
                // Each loop iteration has its own entry variable in C# 5 and later, so every item
                // fills the terminal with its own command. The caret is then moved to the end of
                // the text.
                mi.Click += (s, args) =>
                {
                    this.TextBoxTerminal.Text = entry;
                    this.TextBoxTerminal.Focus();
                    this.TextBoxTerminal.CaretIndex = this.TextBoxTerminal.Text.Length;
                };
                cm.Items.Add(mi);
            }

            cm.PlacementTarget = placementTarget;
            cm.IsOpen = true;
        }

        // After initial render, attempt to force the top-level MenuItems into
        // the File | Factory | Tools | Diagnostic | Help order.
        // Some parent XAML reapplications or runtime code may move items, so
        // explicitly enforce the desired visual order here.
        /// <summary>
        /// Called when content is rendered.
        /// </summary>
        /// <param name="e">Event args.</param>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Schedule after layout/render so the Menu visuals are present.
            try
            {
                // ApplicationIdle priority runs after pending layout and render work, so the menu
                // visuals exist. If BeginInvoke throws, the reorder runs synchronously instead.
                this.Dispatcher?.BeginInvoke(new System.Action(() => {
                    this.TryEnsureTopLevelMenuOrder();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch
            {
                this.TryEnsureTopLevelMenuOrder();
            }
        }

        // Try to find top-level MenuItems by header and ensure the final order.
        private void TryEnsureTopLevelMenuOrder()
        {
            try
            {
                if (this.MenuStrip == null)
                {
                    return;
                }

                // Helper to find a top-level MenuItem by Header text.
                System.Windows.Controls.MenuItem FindByHeader(string header)
                {
                    foreach (var o in this.MenuStrip.Items)
                    {
                        if (o is System.Windows.Controls.MenuItem mi)
                        {
                            // Compares the header's ToString case-insensitively. A header that is
                            // not text does not match, which is why "_File" (with an access-key
                            // underscore) is tried alongside "File".
                            if (string.Equals(mi.Header?.ToString(), header, StringComparison.OrdinalIgnoreCase))
                            {
                                return mi;
                            }
                        }
                    }

                    return null;
                }

                // Keep requested explicit order:
                // File, Factory, Tools, Diagnostic, Help.
                // A Diagnostic item found inside the Tools menu is moved to the top level.
                var diag = FindByHeader("Diagnostic") ?? FindByHeader("Diagnostics");
                // Tools is searched only when no top-level Diagnostic item exists. A match is
                // removed from Tools so it can be inserted at the top level below.
                if (diag == null && this.ToolsMenu != null)
                {
                    foreach (var o in this.ToolsMenu.Items.OfType<object>().ToList())
                    {
                        if (o is System.Windows.Controls.MenuItem mi)
                        {
                            string headerText = mi.Header?.ToString();

                            if (string.Equals(headerText, "Diagnostic", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(headerText, "Diagnostics", StringComparison.OrdinalIgnoreCase))
                            {
                                diag = mi;
                                this.ToolsMenu.Items.Remove(mi);
                                break;
                            }
                        }
                    }
                }

                var file = FindByHeader("File") ?? FindByHeader("_File");
                var factory = FindByHeader("Factory");
                // Falls back to the named ToolsMenu field when no top-level item has the header
                // "Tools".
                var tools = FindByHeader("Tools") ?? this.ToolsMenu;
                var help = FindByHeader("Help");

                // Where drops headers that were not found, and Distinct stops the same MenuItem
                // from being inserted twice when two lookups return one object.
                var topList = new List<System.Windows.Controls.MenuItem> { file, factory, tools, diag, help }
                    .Where(x => x != null)
                    .Distinct()
                    .ToList();
                if (topList.Count == 0)
                {
                    return;
                }

                // Remove existing occurrences so we can insert in the desired order.
                foreach (var it in topList.ToList())
                {
                    // Guarded by Contains because the Diagnostic item taken from Tools, or the
                    // ToolsMenu fallback, may not be in MenuStrip at this point.
                    if (this.MenuStrip.Items.Contains(it))
                    {
                        this.MenuStrip.Items.Remove(it);
                    }
                }

                // The found items take positions 0 to n-1, and any other top-level items follow in
                // their previous relative order. For example, with no Factory item the order is
                // File, Tools, Diagnostic, Help.
                int insertPos = 0;
                foreach (var it in topList)
                {
                    this.MenuStrip.Items.Insert(insertPos++, it);
                }

                // Also enforce zero vertical margin/padding and min-height on the MenuStrip.
                try
                {
                    this.MenuStrip.MinHeight = 22.0;
                    // NaN height means auto sizing, so the strip fits its content while staying at
                    // least 22 units tall.
                    this.MenuStrip.Height = System.Double.NaN;
                    this.MenuStrip.Padding = new System.Windows.Thickness(2.0, 0, 2.0, 0);
                    this.MenuStrip.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                    this.MenuStrip.Margin = new System.Windows.Thickness(0);
                }
                catch
                {
                    // non-fatal
                }

                // Also force the underlying style/template values at render time as a fallback.
                this.Dispatcher?.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        var menuStyle = this.TryFindResource(typeof(System.Windows.Controls.Menu)) as System.Windows.Style;
                        if (menuStyle != null)
                        {
                            this.MenuStrip.Style = menuStyle;
                        }

                        var menuItemStyle = this.TryFindResource(typeof(System.Windows.Controls.MenuItem)) as System.Windows.Style;
                        // Determine intended font size (arbitrary default fallback)
                        double useFontSize = double.NaN;
                        if (menuItemStyle != null)
                        {
                            // Takes the first FontSize setter in the implicit MenuItem style. If
                            // its value is not a double, for example a resource reference, the
                            // 13.0 fallback below is used instead.
                            var fontSizeSetter = menuItemStyle.Setters.OfType<System.Windows.Setter>().FirstOrDefault(s => s.Property == System.Windows.Controls.MenuItem.FontSizeProperty || s.Property == System.Windows.Controls.Control.FontSizeProperty);
                            if (fontSizeSetter != null && fontSizeSetter.Value is double dv)
                            {
                                useFontSize = dv;
                            }
                        }
                        if (double.IsNaN(useFontSize)) useFontSize = 13.0; // arbitrary runtime default

                        // Everything in this block needs an implicit MenuItem style. Without one,
                        // only the template and layout refresh after the block runs.
                        if (menuItemStyle != null)
                        {
                            // Create a compact style that inherits and explicitly override padding, margin and alignment.
                            System.Windows.Style compactStyle = null;
                            try
                            {
                                // Based on the found style, so its other setters still apply. Only
                                // padding (6, 1), margin 0, centred content and the chosen font
                                // size are overridden.
                                compactStyle = new System.Windows.Style(typeof(System.Windows.Controls.MenuItem), menuItemStyle);
                                compactStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(6.0, 1.0, 6.0, 1.0)));
                                compactStyle.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0.0)));
                                compactStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
                                compactStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.FontSizeProperty, useFontSize));
                            }
                            catch
                            {
                                compactStyle = null;
                            }

                            try
                            {
                                if (compactStyle != null)
                                    this.MenuStrip.ItemContainerStyle = compactStyle;
                                else
                                    this.MenuStrip.ItemContainerStyle = menuItemStyle;
                            }
                            catch
                            {
                                // ignore
                            }

                            // Explicitly assign the style on each top-level item and on any already-built
                            // submenu MenuItems. This is a runtime fallback for templates that cache fonts or when nested
                            // menus were created before our style was applied.
                            foreach (var o in this.MenuStrip.Items.OfType<object>().ToList())
                            {
                                if (o is System.Windows.Controls.MenuItem mi)
                                {
                                    try
                                    {
                                        // Top-level items get the compact style when it was built.
                                        // Their children receive the plain menuItemStyle through
                                        // the recursive call, not the compact one.
                                        mi.Style = compactStyle ?? menuItemStyle;
                                    }
                                    catch
                                    {
                                    }

                                    // Recursively apply style to any already-constructed child items
                                    ApplyMenuItemStyleRecursively(mi.Items, menuItemStyle);
                                }
                            }

                            // Finally, set font size on the menu itself as a last resort.
                            try
                            {
                                this.MenuStrip.FontSize = useFontSize;
                            }
                            catch { }
                        }

                        // Templates are reapplied and layout is forced so the style changes made
                        // above show without waiting for the next layout pass.
                        this.MenuStrip.ApplyTemplate();
                        // Ensure top-level items also update after runtime style changes.
                        foreach (var mi in this.MenuStrip.Items.OfType<System.Windows.Controls.MenuItem>())
                        {
                            try { mi.ApplyTemplate(); } catch { }
                        }
                        this.MenuStrip.UpdateLayout();
                        this.MenuStrip.InvalidateVisual();
                    }
                    catch
                    {
                        // ignore
                    }
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch
            {
                // Defensive: avoid breaking startup for menu ordering issues.
            }
        }

        // Helper: recursively assign the provided menu item style to all children MenuItems under a collection.
        private void ApplyMenuItemStyleRecursively(System.Windows.Controls.ItemCollection items, System.Windows.Style styleForSubitems)
        {
            // Does nothing for a null collection or style. Recursion depth follows submenu
            // nesting, and each level iterates a ToList snapshot of its items.
            if (items == null || styleForSubitems == null)
                return;

            foreach (var o in items.OfType<object>().ToList())
            {
                if (o is System.Windows.Controls.MenuItem mi)
                {
                    try
                    {
                        mi.Style = styleForSubitems;
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        ApplyMenuItemStyleRecursively(mi.Items, styleForSubitems);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Stops the timers, drops every subscription, stops the device's updates, disconnects it
        /// and keeps the Auto Connect setting.
        /// </summary>
        private void OnWindow_OnClosed(object sender, EventArgs e)
        {
            // Timers are stopped first so no tick runs against the subscriptions and connection
            // torn down below.
            this._renderTimer?.Stop();
            this._diagFlushTimer?.Stop();
            this._uiDiagnosticFlushTimer?.Stop();
            this._sendUpdatesRetryTimer?.Stop();
            this._flashDiagnosticsTimer?.Stop();
            this.StopPostConnectInitialization();
            this.StopDumpInactivityTimer();

            SerialPortService.PortsChanged -= this.OnSerialPortService_PortsChanged;
            SerialPortService.CleanUp();
            Logger.LogUpdated -= this.OnLogger_LogUpdated;

            // The array may hold nulls, which ?. skips. Each disposal is wrapped on its own, so
            // one failing subscription does not stop the rest.
            foreach (var subscription in new[] { this._brokerFramedSub, this._brokerParseSub, this._brokerTraceSub, this._dumpFlashComprehensiveSub, this._dumpFlashSummarySub, this._factoryResetBrokerSub })
            {
                try { subscription?.Dispose(); } catch { }
            }

            BrokerDiagnosticsRecorder.Stop();

            // The command is sent only while connected, and before Disconnect, so it goes out over
            // the still-open link.
            if (this._controller != null && this._controller.Connected)
            {
                this._controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 0 });
                this._controller.Disconnect();
            }

            // A failure to save AutoConnect is ignored so closing is never blocked by
            // configuration I/O.
            try { this._config.WriteElement<bool>("AutoConnect", this.AutoConnect, true, this.GetType()); } catch { }
        }

        private void LoadConfiguration()
        {
            // Settings come from config.xml under Configuration.ConfigStoragePath, and each
            // ReadElement call supplies the default used when the element is absent.
            this._config = new Configuration(Path.Combine(Configuration.ConfigStoragePath, "config.xml"));
            this.AutoConnect = this._config.ReadElement<bool>("AutoConnect", false, GetType());
            // ShowDebug is always false at start; it is not read from the configuration.
            this.ShowDebug = false;
            // Debug console history depth from config (with default)
            this.DebugConsoleHistoryDepth = this._config.ReadElement<int>("DebugConsoleHistoryDepth", 10, GetType());
            // Suppress framed summaries by default (config may override)
            RensaTo.Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries = this._config.ReadElement<bool>("SuppressFramedSummaries", true, GetType());
        }
    }
}
