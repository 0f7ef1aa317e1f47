/*
 * Shows a remote computer's screen streamed through a ViewerHubClient, and forwards local mouse,
 * keyboard, clipboard and files to it. The constructor builds a toolbar, a presence row, a status
 * strip and a black viewport, then subscribes to the client's events. Each handler passes its work
 * to the UI thread with BeginInvoke before it touches any control. JPEG frames are decoded on the
 * thread pool and only the newest is shown, and pointer positions are mapped from the letterboxed
 * picture back to frame pixels. Every close goes through an asynchronous flow that may log a
 * session-end note at the hub first, and remote drops, host termination and time limits share a
 * one-shot guard, so only the first of them shuts the window.
 */
using JalteTix.AgentCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace JalteTix.Viewer
{
    /// <summary>
    /// The form owns the client it is given: on FormClosed it unsubscribes, may release the
    /// physical-input lock, disposes the client and then unregisters itself from the host window.
    /// </summary>
    public sealed class RemoteDesktopForm : Form
    {
        /// <summary>
        /// Caps both drag-and-drop and clipboard file pastes at 25 existing paths; Take drops any
        /// further paths without a message.
        /// </summary>
        private const int MaxClipboardFiles = 25;

        private readonly MainForm _host;
        private readonly ViewerHubClient _client;
        /// <summary>
        /// Outer focusable panel that receives keyboard focus and RemoteChar events; the picture
        /// box fills it and covers it visually.
        /// </summary>
        private readonly RemoteKeyPanel _remotePanel = new();
        /// <summary>
        /// Built in the constructor rather than inline because it needs the owning form to ask for
        /// the letterbox rectangle when painting.
        /// </summary>
        private readonly HighQualityStretchPictureBox _picture;
        /// <summary>
        /// Assigned once in the constructor; the width-sync methods check it for null and disposal
        /// because they can run from resize events.
        /// </summary>
        private FlowLayoutPanel? _topToolFlow;
        private readonly StatusStrip _status = new();
        private readonly ToolStripStatusLabel _statusTimeLeft = new();
        private readonly ToolStripStatusLabel _statusLabel = new();
        private readonly Label _lblPresenceTime = new();
        private readonly Panel _pnlPresence = new();
        private readonly string _sessionDisplay;
        private readonly string _localViewerLabel;
        private readonly Panel _topTool = new();
        private readonly Label _lblRemoteHint = new();
        private readonly CheckBox _chkAutoSave = new();
        private readonly CheckBox _chkBlockLocalInput = new();
        private readonly FlowLayoutPanel _flwScreenTabs = new();
        private readonly ToolTip _tipScreenTabs = new();
        private readonly OpenFileDialog _openFile = new();
        private readonly Button _btnDisconnect = new();
        private readonly Label _lblPresenceTitle = new();
        private readonly Label _lblPresenceLines = new();

        /// <summary>
        /// A non-null timer also means a countdown is already running, which the backfill path
        /// checks so it never starts a second one.
        /// </summary>
        private Timer? _sessionCountdownTimer;
        private DateTime _sessionCountdownEndUtc;
        /// <summary>
        /// Null until a file dialog or an automatic save records a folder; GetEffectiveSaveFolder
        /// falls back to the desktop while it is null or missing.
        /// </summary>
        private string _lastSaveDirectory;
        /// <summary>
        /// True once the viewport or hint strip is clicked or focus is given automatically; cleared
        /// on disconnect. Keys are forwarded only while it is set.
        /// </summary>
        private bool _remoteKeyboardCapture;
        /// <summary>
        /// Lets the first decoded frame move keyboard focus to the remote view exactly once per
        /// form.
        /// </summary>
        private bool _didAutoFocusRemote;
        /// <summary>
        /// Starts true and becomes false only through ApplyDisconnectedUi or CloseSession for
        /// non-hub sessions; every send path checks it first.
        /// </summary>
        private bool _connected = true;
        /// <summary>
        /// Set while the screen tab buttons are rebuilt, so click events raised during that rebuild
        /// are ignored.
        /// </summary>
        private bool _monitorPopulate;
        /// <summary>
        /// Makes the automatic capture-screen request happen once per connection; OnReconnected
        /// clears it so the selection is sent again.
        /// </summary>
        private bool _autoPrimaryDone;
        /// <summary>
        /// Text key of the last physical monitor list; an unchanged key lets OnMonitorList skip
        /// rebuilding the tabs.
        /// </summary>
        private string? _monitorListSignature;
        /// <summary>
        /// Agent-side monitor index the user last chose, or -1 before any choice; used to keep the
        /// same monitor selected after a rebuild.
        /// </summary>
        private int _selectedMonitorAgentIndex = -1;
        /// <summary>
        /// Remote size used by MapClientToRemote only while no frame is shown; ScreenSize events
        /// and every applied frame overwrite it.
        /// </summary>
        private int _screenW = 1920, _screenH = 1080;
        /// <summary>
        /// Stopwatch timestamp of the last forwarded hover move, used to throttle moves sent with
        /// no button held.
        /// </summary>
        private long _lastHoverMoveTicks;
        /// <summary>
        /// Incremented for every received frame; decode workers compare their own number against it
        /// and drop themselves once a newer frame has arrived.
        /// </summary>
        private long _screenFrameSeq;
        private readonly object _downloadLock = new();
        /// <summary>
        /// Incoming transfers keyed by transfer id, guarded by _downloadLock.
        /// </summary>
        private readonly Dictionary<string, IncomingDownload> _downloads = new();
        /// <summary>
        /// Keys for which a key-down was sent to the remote side. KeyUp sends a release only for
        /// these, and Deactivate clears the set.
        /// </summary>
        private readonly HashSet<Keys> _vkHeld = new();
        private readonly object _sessionLogLock = new();
        private readonly object _closeSync = new();
        /// <summary>
        /// Set once the hub has acknowledged the session-end note, so neither the user close flow
        /// nor the remote-drop flow submits a second one.
        /// </summary>
        private bool _connectionLogEndedAtServer;
        /// <summary>
        /// Decides the close path: true shows the session-end note dialog and logs at the hub,
        /// false closes at once.
        /// </summary>
        private readonly bool _sessionLogViaHub;
        private readonly string? _apiBaseForCountdown;
        private readonly string? _jwtForCountdown;
        /// <summary>
        /// Window title without the countdown suffix; StopSessionCountdownInternal restores it.
        /// </summary>
        private readonly string _baseWindowTitle;
        /// <summary>
        /// -1 means no presence report has arrived yet, so the first report never counts as an
        /// increase.
        /// </summary>
        private int _lastPresenceViewerCount = -1;
        /// <summary>
        /// When true, OnFormClosing lets the close go ahead instead of cancelling it and starting
        /// RunCloseFlowAsync.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Guarded by _closeSync so that only one user close flow runs at a time; it is reset when
        /// the note dialog is cancelled or the flow throws.
        /// </summary>
        private bool _closeFlowStarted;
        /// <summary>
        /// One-shot guard for CloseFormAfterRemoteDropAsync, also under _closeSync.
        /// </summary>
        private bool _closingFromRemoteDrop;
        /// <summary>
        /// Shared by the host-terminated, host-disconnected, hub-closed and time-limit handlers, so
        /// only the first of them shows a toast and closes the window.
        /// </summary>
        private bool _remoteDropHandled;
        private ViewerConnectionToastForm? _reconnectToast;
        /// <summary>
        /// Set around code that unchecks the lock box itself, so its CheckedChanged handler does
        /// not send the change back to the server.
        /// </summary>
        private bool _suppressPhysicalInputCheckboxEvent;

        /// <summary>
        /// Reassembly state for one remote download. Chunks are keyed by their sequence number in a
        /// sorted dictionary, so the bytes are joined in sequence order however they arrive.
        /// </summary>
        private sealed class IncomingDownload
        {
            public long Total;
            public string Name = "";
            public readonly SortedDictionary<int, byte[]> Chunks = new();
        }

        /// <param name="partnerSessionNormalized">Karşı PC oturum kimliği (viewer adı sunucu kimliği).</param>
        /// <param name="connectionSessionViaHub">Hub <c>ConnectionSession</c> ile kayıt başlatıldı mı (false: eski API ile bağlandı).</param>
        public RemoteDesktopForm(
            MainForm host,
            ViewerHubClient client,
            string partnerSessionNormalized,
            string localViewerLabel,
            bool connectionSessionViaHub,
            string? apiBaseForCountdown = null,
            string? jwtForCountdown = null)
        {
            _host = host;
            _client = client;
            _sessionDisplay = partnerSessionNormalized;
            _localViewerLabel = localViewerLabel;
            _sessionLogViaHub = connectionSessionViaHub;
            // Blank API base or token values become null; a null API base turns the countdown
            // backfill off.
            _apiBaseForCountdown = string.IsNullOrWhiteSpace(apiBaseForCountdown) ? null : apiBaseForCountdown.Trim();
            _jwtForCountdown = string.IsNullOrWhiteSpace(jwtForCountdown) ? null : jwtForCountdown.Trim();
            _picture = new HighQualityStretchPictureBox(this);
            // An empty session id shows a dash instead of a formatted id.
            var idPart = partnerSessionNormalized.Length > 0 ? ViewerSessionFormatter.FormatSpaced(partnerSessionNormalized) : "—";
            _baseWindowTitle = "LEAN — Oturum " + idPart;
            Text = _baseWindowTitle;
            StartPosition = FormStartPosition.Manual;
            // Sets bounds to the primary working area before maximizing; if there is no primary
            // screen a 1280×800 rectangle is used.
            Bounds = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            WindowState = FormWindowState.Maximized;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(ViewerTheme.UiFontFamily, 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = ViewerTheme.RemoteChrome;
            // KeyPreview lets the form's KeyDown and KeyUp see keys before the focused child,
            // which is how keystrokes are forwarded while the panel has focus.
            KeyPreview = true;
            DoubleBuffered = true;
            LeanAppIcon.ApplyTo(this);

            _topTool.Dock = DockStyle.Top;
            _topTool.Height = 92;
            _topTool.BackColor = Color.FromArgb(0x30, 0x30, 0x30);
            _topTool.Padding = new Padding(12, 8, 12, 8);

            var ft = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = false,
                BackColor = Color.FromArgb(0x30, 0x30, 0x30),
            };

            var btnNewHost = new Button { Text = "Yeni bağlantı", AutoSize = true };
            ViewerTheme.StyleSecondaryButton(btnNewHost);
            btnNewHost.Margin = new Padding(0, 0, 8, 0);
            btnNewHost.Click += (_, _) => _host.OpenHomeForNewConnection();

            // Hub-logged sessions get a different label because closing them ends the logged
            // session and asks for a note.
            _btnDisconnect.Text = connectionSessionViaHub ? "Oturumu kapat" : "Bağlantıyı kapat";
            _btnDisconnect.AutoSize = true;
            ViewerTheme.StyleDangerButton(_btnDisconnect);
            ViewerIcons.ApplyToToolbarButton(_btnDisconnect, ViewerIcons.ToolbarDisconnect);
            _btnDisconnect.Click += (_, _) => CloseSession();

            var btnFile = new Button { Text = "Dosya gönder", AutoSize = true };
            ViewerTheme.StyleSecondaryButton(btnFile);
            ViewerIcons.ApplyToToolbarButton(btnFile, ViewerIcons.ToolbarFile);
            btnFile.Click += async (_, _) => await SendFileAsync();
            var btnClipTo = new Button { Text = "Pano → uzak", AutoSize = true };
            ViewerTheme.StyleSecondaryButton(btnClipTo);
            ViewerIcons.ApplyToToolbarButton(btnClipTo, ViewerIcons.ToolbarClipboard);
            btnClipTo.Click += async (_, _) => await ClipboardToRemoteAsync();
            var btnPasteRemote = new Button { Text = "Yapıştır", AutoSize = true };
            ViewerTheme.StyleSecondaryButton(btnPasteRemote);
            ViewerIcons.ApplyToToolbarButton(btnPasteRemote, ViewerIcons.ToolbarPaste);
            btnPasteRemote.Click += async (_, _) => await PasteFromClipboardToRemoteAsync();

            _chkAutoSave.Text = "İndirmeleri otomatik kaydet";
            _chkAutoSave.AutoSize = true;
            _chkAutoSave.Margin = new Padding(16, 8, 0, 0);
            ViewerTheme.StyleCheckBox(_chkAutoSave);
            _chkAutoSave.ForeColor = Color.Gainsboro;

            _chkBlockLocalInput.Text = "Uzak PC’deki gerçek fare/klavyeyi kilitle (masadaki kullanıcı)";
            _chkBlockLocalInput.AutoSize = true;
            _chkBlockLocalInput.Margin = new Padding(16, 8, 0, 0);
            ViewerTheme.StyleCheckBox(_chkBlockLocalInput);
            _chkBlockLocalInput.ForeColor = Color.Gainsboro;
            _chkBlockLocalInput.BackColor = Color.FromArgb(0x30, 0x30, 0x30);
            _tipScreenTabs.SetToolTip(_chkBlockLocalInput,
                "İşaretlerseniz uzak masadaki fiziksel fare ve klavye kilitlenir (Windows BlockInput). Varsayılan kapalıdır; ihtiyaç halinde açın. Siz Viewer’dan uzaktan kullanmaya devam edersiniz. Ajan ile Viewer aynı bilgisayardaysa sunucu kilidi uygulamaz (kendinizi kilitlememek için).");
            // Skipped when the box is changed by code or the session is already disconnected. A
            // false result or an exception only updates the status text; the box keeps the state
            // the user set.
            _chkBlockLocalInput.CheckedChanged += async (_, _) =>
            {
                if (_suppressPhysicalInputCheckboxEvent || !_connected)
                    return;
                try
                {
                    if (!await _client.SendSetLocalPhysicalInputBlockedAsync(_chkBlockLocalInput.Checked).ConfigureAwait(true))
                        SetStatus("Fiziksel kilitleme: hub bağlantısı yok veya sunucu reddetti.");
                }
                catch
                {
                    SetStatus("Fiziksel kilitleme sunucuya iletilemedi.");
                }
            };

            _flwScreenTabs.FlowDirection = FlowDirection.LeftToRight;
            _flwScreenTabs.WrapContents = true;
            _flwScreenTabs.AutoSize = true;
            _flwScreenTabs.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flwScreenTabs.BackColor = Color.FromArgb(0x30, 0x30, 0x30);
            _flwScreenTabs.Margin = new Padding(12, 0, 12, 0);
            _flwScreenTabs.Padding = new Padding(0);
            // Stays hidden until the first monitor list arrives and creates at least one tab.
            _flwScreenTabs.Visible = false;
            _flwScreenTabs.TabStop = true;

            _pnlPresence.MinimumSize = new Size(480, 44);
            _pnlPresence.Height = 44;
            _pnlPresence.Margin = new Padding(8, 4, 0, 0);
            _pnlPresence.BackColor = Color.FromArgb(0x3c, 0x3c, 0x3c);
            _pnlPresence.Padding = new Padding(10, 6, 10, 6);
            _pnlPresence.Visible = true;
            _lblPresenceTitle.Text = "Oturum";
            _lblPresenceTitle.AutoSize = false;
            _lblPresenceTitle.Width = 0;
            _lblPresenceTitle.Height = 0;
            _lblPresenceTitle.Visible = false;
            _lblPresenceLines.AutoSize = false;
            _lblPresenceLines.TextAlign = ContentAlignment.MiddleLeft;
            _lblPresenceLines.ForeColor = Color.Gainsboro;
            _lblPresenceLines.Font = new Font(ViewerTheme.UiFontFamily, 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            _lblPresenceLines.AutoEllipsis = true;
            _lblPresenceTime.Text = "";
            _lblPresenceTime.AutoSize = true;
            _lblPresenceTime.TextAlign = ContentAlignment.MiddleRight;
            _lblPresenceTime.Visible = false;
            _lblPresenceTime.ForeColor = Color.FromArgb(255, 214, 100);
            _lblPresenceTime.Font = new Font(ViewerTheme.UiFontFamily, 9.75f, FontStyle.Bold, GraphicsUnit.Point);
            _lblPresenceTime.Margin = new Padding(8, 0, 0, 0);
            _lblPresenceTime.Name = "presenceTimeLeft";
            _lblPresenceTime.TabStop = false;
            // Two columns: the presence text fills the left, and the countdown label takes only
            // the width it needs on the right.
            var presenceTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(0x3c, 0x3c, 0x3c),
                ColumnCount = 2,
                RowCount = 1,
            };
            presenceTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            presenceTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            presenceTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            presenceTable.Controls.Add(_lblPresenceLines, 0, 0);
            presenceTable.Controls.Add(_lblPresenceTime, 1, 0);
            _lblPresenceLines.Dock = DockStyle.Fill;
            presenceTable.Padding = new Padding(0);
            _pnlPresence.Controls.Add(presenceTable);

            ft.Controls.Add(btnNewHost);
            ft.Controls.Add(_btnDisconnect);
            ft.Controls.Add(btnFile);
            ft.Controls.Add(btnClipTo);
            ft.Controls.Add(btnPasteRemote);
            ft.Controls.Add(_chkAutoSave);
            ft.Controls.Add(_chkBlockLocalInput);
            ft.Controls.Add(_flwScreenTabs);
            ft.Controls.Add(_pnlPresence);
            // The flow breaks start the screen tabs on a new row and put the presence panel on the
            // row after them.
            ft.SetFlowBreak(_chkBlockLocalInput, true);
            ft.SetFlowBreak(_flwScreenTabs, true);
            _topToolFlow = ft;
            // Both rows take their widths from the flow panel's client width, so they are
            // recomputed whenever it resizes and once more after the first layout on Shown.
            ft.Resize += (_, _) =>
            {
                SyncPresenceRowWidth();
                SyncScreenTabsRowWidth();
            };
            Shown += (_, _) =>
            {
                SyncPresenceRowWidth();
                SyncScreenTabsRowWidth();
            };

            _topTool.Controls.Add(ft);

            _statusTimeLeft.Text = "";
            _statusTimeLeft.Name = "statusTimeLeft";
            _statusTimeLeft.AutoSize = true;
            _statusTimeLeft.Visible = false;
            _statusTimeLeft.ForeColor = Color.FromArgb(255, 230, 160);
            _statusTimeLeft.Font = new Font(ViewerTheme.UiFontFamily, 10f, FontStyle.Bold, GraphicsUnit.Point);
            _statusTimeLeft.Margin = new Padding(6, 0, 4, 0);
            _statusLabel.ForeColor = Color.Silver;
            _statusLabel.Spring = true;
            _status.Items.Add(_statusTimeLeft);
            _status.Items.Add(_statusLabel);
            _status.Dock = DockStyle.Bottom;
            _status.BackColor = Color.FromArgb(0x28, 0x28, 0x28);
            _status.SizingGrip = false;

            var centerHost = new Panel { Dock = DockStyle.Fill, BackColor = ViewerTheme.RemoteChrome, Padding = new Padding(4, 0, 4, 4) };

            _lblRemoteHint.Dock = DockStyle.Top;
            _lblRemoteHint.Height = 30;
            _lblRemoteHint.TextAlign = ContentAlignment.MiddleLeft;
            _lblRemoteHint.Padding = new Padding(10, 8, 10, 4);
            _lblRemoteHint.BackColor = Color.FromArgb(0x38, 0x38, 0x38);
            _lblRemoteHint.ForeColor = Color.Silver;
            _lblRemoteHint.Text = "Uzak görüntüye tıklayın; klavye uzak PC’ye gider. Başka bir oturum için «Yeni bağlantı» ile ana pencereyi açın; bu oturumu kapatmak için «Oturumu kapat».";
            // Clicking the hint strip also turns keyboard capture on and moves focus to the remote
            // panel.
            _lblRemoteHint.MouseDown += (_, _) =>
            {
                _remoteKeyboardCapture = true;
                _remotePanel.Focus();
            };

            _remotePanel.Dock = DockStyle.Fill;
            _remotePanel.TabStop = true;
            _remotePanel.BackColor = Color.Black;
            _remotePanel.AllowDrop = true;
            _remotePanel.DragEnter += OnRemoteDragEnter;
            _remotePanel.DragDrop += async (_, e) => await OnRemoteDragDropAsync(e);
            _remotePanel.RemoteChar += OnRemotePanelChar;

            _picture.Dock = DockStyle.Fill;
            _remotePanel.Controls.Add(_picture);

            // The picture covers the panel, so both get the pointer and drag handlers; the
            // handlers turn the sender's coordinates into picture coordinates.
            _remotePanel.MouseDown += OnRemotePointerDown;
            _remotePanel.MouseMove += OnRemotePointerMove;
            _remotePanel.MouseUp += OnRemotePointerUp;
            _remotePanel.MouseWheel += OnRemotePointerWheel;

            _picture.MouseDown += OnRemotePointerDown;
            _picture.MouseMove += OnRemotePointerMove;
            _picture.MouseUp += OnRemotePointerUp;
            _picture.MouseWheel += OnRemotePointerWheel;
            _picture.AllowDrop = true;
            _picture.DragEnter += OnRemoteDragEnter;
            _picture.DragDrop += async (_, e) => await OnRemoteDragDropAsync(e);

            var borderWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BackColor = Color.FromArgb(0x50, 0x50, 0x50),
            };
            borderWrap.Controls.Add(_remotePanel);

            var innerCenter = new Panel { Dock = DockStyle.Fill, BackColor = ViewerTheme.RemoteChrome };
            innerCenter.Controls.Add(borderWrap);
            innerCenter.Controls.Add(_lblRemoteHint);
            centerHost.Controls.Add(innerCenter);

            // The Fill panel is added first so it gets the space left after the later-added top
            // toolbar and bottom status strip have been docked.
            Controls.Add(centerHost);
            Controls.Add(_topTool);
            Controls.Add(_status);

            _openFile.Title = "Uzak PC’ye gönderilecek dosya";
            _openFile.Multiselect = true;
            // Multiselect lets one dialog send several files, which SendFileAsync then sends one
            // after another.
            _openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            // Subscribes before the window is shown so that early screen, size and presence events
            // are not missed.
            WireClientEvents();
            // Fire-and-forget: the backfill handles its own failures and rechecks disposal before
            // it touches the form.
            Shown += (_, _) => _ = BackfillSessionCountdownIfHubMissedAsync();

            KeyDown += RemoteDesktopForm_KeyDown;
            KeyUp += RemoteDesktopForm_KeyUp;
            // Once focus leaves the form the matching KeyUp events never come, so the held-key
            // record is dropped and the remote side is told to release modifiers.
            Deactivate += (_, _) =>
            {
                _vkHeld.Clear();
                if (_connected)
                    _ = _client.SendKeyboardClearModifiersAsync();
            };
            // Teardown order: stop the countdown, unsubscribe so late client events cannot touch
            // the closing form, release the physical lock while the client is still usable, then
            // dispose the client and unregister from the host.
            FormClosed += (_, _) =>
            {
                CloseReconnectToast();
                StopSessionCountdownInternal();
                UnwireClientEvents();
                try
                {
                    if (_chkBlockLocalInput.Checked && _client.IsConnected)
                        _client.SendSetLocalPhysicalInputBlockedAsync(false).GetAwaiter().GetResult();
                }
                catch
                {
                }
                // Clearing the box here raises its CheckedChanged handler as well, unless the
                // session is already marked disconnected.
                _chkBlockLocalInput.Checked = false;
                try
                {
                    _client.DisposeAsync().GetAwaiter().GetResult();
                }
                catch
                {
                }
                _tipScreenTabs.Dispose();
                _host.UnregisterRemoteSession(this);
            };
            // After the window first appears: show a placeholder presence line, resend the lock
            // only if it is checked, ask for the monitor list, and queue keyboard focus after the
            // current message.
            Shown += (_, _) =>
            {
                SetPresenceConnectingText();
                _ = ResyncPhysicalInputBlockAsync(onlyIfChecked: true);
                _ = _client.SendRequestMonitorListAsync();
                BeginInvoke(() => FocusRemoteForKeyboard());
            };
        }

        /// <summary>
        /// Sends the checkbox's current state to the server. With onlyIfChecked an unchecked box
        /// sends nothing, which is the startup case; OnReconnected passes false so either state is
        /// resent. All exceptions are swallowed.
        /// </summary>
        private async Task ResyncPhysicalInputBlockAsync(bool onlyIfChecked = false)
        {
            try
            {
                if (!_connected)
                    return;
                if (onlyIfChecked && !_chkBlockLocalInput.Checked)
                    return;
                await _client.SendSetLocalPhysicalInputBlockedAsync(_chkBlockLocalInput.Checked).ConfigureAwait(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every close request, Alt+F4 and the title bar button included, is cancelled the first
        /// time and handed to RunCloseFlowAsync; that flow sets _allowClose and calls Close again,
        /// and this time the close goes through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_allowClose)
            {
                base.OnFormClosing(e);
                return;
            }

            e.Cancel = true;
            BeginInvoke(() => _ = RunCloseFlowAsync());
        }

        /// <summary>
        /// Runs one close attempt. Non-hub sessions close at once. Hub sessions that are not yet
        /// ended ask for a note; cancelling the dialog clears the started flag, so the session
        /// continues and a later close can try again. The note is submitted with a two-second
        /// limit, and the window closes whether or not the hub confirms it.
        /// </summary>
        private async Task RunCloseFlowAsync()
        {
            lock (_closeSync)
            {
                if (_closeFlowStarted)
                    return;
                _closeFlowStarted = true;
            }

            try
            {
                if (!_sessionLogViaHub)
                {
                    _allowClose = true;
                    Close();
                    return;
                }

                if (!_connectionLogEndedAtServer)
                {
                    using var dlg = new SessionEndNoteForm(null);
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        lock (_closeSync)
                            _closeFlowStarted = false;
                        return;
                    }

                    bool logOk;
                    try
                    {
                        // A cancellation after two seconds is counted as a failed log, the same as
                        // a false result.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        logOk = await _client.SubmitConnectionSessionEndAsync(dlg.NoteTrimmedOrNull, cts.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        logOk = false;
                    }

                    // The flag is written under _sessionLogLock so that the remote-drop path,
                    // which reads it, does not submit the note a second time.
                    if (logOk)
                    {
                        lock (_sessionLogLock)
                            _connectionLogEndedAtServer = true;
                    }
                    else
                    {
                        MessageBox.Show(
                            this,
                            "Hub günlüğü 2 sn içinde onaylanmadı veya bağlantı koptu; pencere yine de kapanıyor.",
                            Text,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }

                _allowClose = true;
                Close();
            }
            catch
            {
                lock (_closeSync)
                    _closeFlowStarted = false;
            }
        }

        /// <summary>
        /// Every subscription here must have a matching removal in UnwireClientEvents, which
        /// FormClosed calls before the client is disposed.
        /// </summary>
        private void WireClientEvents()
        {
            _client.WaitingForHost += OnWaitingForHost;
            _client.ScreenSize += OnScreenSize;
            _client.MonitorListReceived += OnMonitorListReceived;
            _client.ScreenFrame += OnScreenFrame;
            _client.RemoteClipboardText += OnRemoteClipboardText;
            _client.HostDisconnected += OnHostDisconnected;
            _client.HubReconnecting += OnHubReconnecting;
            _client.HubConnectionClosed += OnHubConnectionClosed;
            _client.DownloadBegin += OnDownloadBegin;
            _client.DownloadChunk += OnDownloadChunk;
            _client.Reconnected += OnReconnected;
            _client.SessionPresence += OnSessionPresence;
            _client.SessionTerminatedByHost += OnSessionTerminatedByHostHandler;
            _client.SessionTimeLimitExpired += OnSessionTimeLimitExpiredHandler;
            _client.AnonymousSessionTimeLimitStarted += OnAnonymousSessionTimeLimitStarted;
            _client.LocalPhysicalInputBlockNotApplied += OnLocalPhysicalInputBlockNotApplied;
        }

        private void UnwireClientEvents()
        {
            _client.WaitingForHost -= OnWaitingForHost;
            _client.ScreenSize -= OnScreenSize;
            _client.MonitorListReceived -= OnMonitorListReceived;
            _client.ScreenFrame -= OnScreenFrame;
            _client.RemoteClipboardText -= OnRemoteClipboardText;
            _client.HostDisconnected -= OnHostDisconnected;
            _client.HubReconnecting -= OnHubReconnecting;
            _client.HubConnectionClosed -= OnHubConnectionClosed;
            _client.DownloadBegin -= OnDownloadBegin;
            _client.DownloadChunk -= OnDownloadChunk;
            _client.Reconnected -= OnReconnected;
            _client.SessionPresence -= OnSessionPresence;
            _client.SessionTerminatedByHost -= OnSessionTerminatedByHostHandler;
            _client.SessionTimeLimitExpired -= OnSessionTimeLimitExpiredHandler;
            _client.AnonymousSessionTimeLimitStarted -= OnAnonymousSessionTimeLimitStarted;
            _client.LocalPhysicalInputBlockNotApplied -= OnLocalPhysicalInputBlockNotApplied;
        }

        /// <summary>
        /// The server reports that it did not apply the lock: show its message or a default one,
        /// uncheck the box without sending another request, and reset the cursors.
        /// </summary>
        private void OnLocalPhysicalInputBlockNotApplied(string message)
        {
            BeginInvoke(() =>
            {
                SetStatus(string.IsNullOrWhiteSpace(message) ? "Yerel kilitleme uygulanmadı." : message);
                try
                {
                    _suppressPhysicalInputCheckboxEvent = true;
                    _chkBlockLocalInput.Checked = false;
                }
                finally
                {
                    _suppressPhysicalInputCheckboxEvent = false;
                }

                ResetRemoteCursor();
            });
        }

        /// <summary>
        /// Client events can be raised off the UI thread, so this handler and the ones below only
        /// queue UI work with BeginInvoke.
        /// </summary>
        private void OnSessionTerminatedByHostHandler()
        {
            BeginInvoke(OnSessionTerminatedByHostUi);
        }

        private void OnSessionTimeLimitExpiredHandler(int minutes)
        {
            BeginInvoke(() => OnSessionTimeLimitExpiredUi(minutes));
        }

        /// <summary>
        /// Handles the time-limit event only if no other drop has been handled. The hint text is
        /// kept and the minute count goes into the session-end note.
        /// </summary>
        private void OnSessionTimeLimitExpiredUi(int minutes)
        {
            if (_remoteDropHandled || IsDisposed)
                return;
            _remoteDropHandled = true;
            CloseReconnectToast();
            ViewerConnectionToastForm.ShowSessionTimeLimitReached(this, minutes);
            SetStatus($"Oturum süre sınırı doldu ({minutes} dk).");
            ApplyDisconnectedUi(clearHint: false);
            _ = CloseFormAfterRemoteDropAsync($"Sunucu oturum süre sınırını aştınız ({minutes} dakika).");
        }

        /// <summary>
        /// The hub announced a limited session; the countdown starts from the given total on the UI
        /// thread.
        /// </summary>
        private void OnAnonymousSessionTimeLimitStarted(int totalMinutes)
        {
            BeginInvoke(() => StartSessionCountdown(totalMinutes));
        }

        /// <summary>
        /// Starts a countdown for non-hub sessions when an API base is known. It waits 400 ms so a
        /// hub-sent limit can arrive first, then asks the API for the maximum minutes. It bails out
        /// if the form is disposed or a countdown already runs, and checks both again on the UI
        /// thread, because ConfigureAwait(false) leaves it on a pool thread.
        /// </summary>
        private async Task BackfillSessionCountdownIfHubMissedAsync()
        {
            if (_sessionLogViaHub || string.IsNullOrEmpty(_apiBaseForCountdown))
                return;
            try
            {
                await Task.Delay(400).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            if (IsDisposed || _sessionCountdownTimer != null)
                return;
            int? maxMin;
            try
            {
                maxMin = await RemoteApiClient.TryGetMaxRemoteSessionMinutesAsync(
                    _apiBaseForCountdown,
                    _jwtForCountdown,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // The pattern `is not > 0` rejects both null and non-positive values, so a missing or
            // zero limit starts no countdown.
            if (maxMin is not > 0 || IsDisposed || _sessionCountdownTimer != null)
                return;

            void StartIfIdle()
            {
                if (IsDisposed || _sessionCountdownTimer != null)
                    return;
                StartSessionCountdown(maxMin.Value);
            }

            if (InvokeRequired)
                BeginInvoke(new Action(StartIfIdle));
            else
                StartIfIdle();
        }

        /// <summary>
        /// Replaces any running countdown. The end time is fixed at now plus the given minutes, and
        /// one tick runs at once so the labels show a value without waiting a second. Zero or
        /// negative minutes are ignored.
        /// </summary>
        private void StartSessionCountdown(int totalMinutes)
        {
            if (totalMinutes <= 0)
                return;
            StopSessionCountdownInternal();
            _sessionCountdownEndUtc = DateTime.UtcNow.AddMinutes(totalMinutes);
            _statusTimeLeft.Visible = true;
            if (_lblPresenceTime is { IsDisposed: false })
                _lblPresenceTime.Visible = true;
            _sessionCountdownTimer = new Timer { Interval = 1000 };
            _sessionCountdownTimer.Tick += SessionCountdownTimer_Tick;
            _sessionCountdownTimer.Start();
            SessionCountdownTimer_Tick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Time left is recomputed from the stored end time on each tick, so a late or skipped tick
        /// does not make it drift.
        /// </summary>
        private void SessionCountdownTimer_Tick(object? sender, EventArgs e)
        {
            var remaining = _sessionCountdownEndUtc - DateTime.UtcNow;
            UpdateCountdownLabels(remaining);
        }

        /// <summary>
        /// Writes the same time left to the status strip, the presence label and the window title.
        /// Reaching zero only shows 0:00; the timer keeps running, and the window is closed by the
        /// SessionTimeLimitExpired event.
        /// </summary>
        private void UpdateCountdownLabels(TimeSpan remaining)
        {
            var statusText = FormatAnonymousCountdownText(remaining);
            _statusTimeLeft.Text = statusText;

            if (_lblPresenceTime is { IsDisposed: false })
            {
                _lblPresenceTime.Text = FormatTitleCountdown(remaining);
                _lblPresenceTime.Visible = true;
            }

            if (!IsDisposed)
                Text = $"{_baseWindowTitle}  |  {FormatTitleCountdown(remaining)}";
        }

        /// <summary>Üstte: ebeveyn pencerede max açıkken de görünecek.</summary>
        private static string FormatTitleCountdown(TimeSpan r)
        {
            if (r <= TimeSpan.Zero)
                return "Kalan: 0:00";
            // Floors to whole seconds and does not roll minutes into hours: 3725.9 s becomes 3725,
            // shown as minutes 62 and seconds 05, and anything at or below zero shows 0:00.
            var totalSec = (int)Math.Floor(r.TotalSeconds);
            var min = totalSec / 60;
            var sec = totalSec % 60;
            return "Kalan: " + min + ":" + sec.ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>Durum şeridi: önek etiket.</summary>
        private static string FormatAnonymousCountdownText(TimeSpan r)
        {
            if (r <= TimeSpan.Zero)
                return "Kalan süre: 0:00";
            // Same arithmetic as the title format, with a longer prefix for the status strip.
            var totalSec = (int)Math.Floor(r.TotalSeconds);
            var min = totalSec / 60;
            var sec = totalSec % 60;
            return "Kalan süre: " + min + ":" + sec.ToString("D2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Safe to call when no timer exists. It hides both countdown labels and restores the plain
        /// title, and it is called on restart, on disconnect and on close.
        /// </summary>
        private void StopSessionCountdownInternal()
        {
            if (_sessionCountdownTimer != null)
            {
                _sessionCountdownTimer.Tick -= SessionCountdownTimer_Tick;
                _sessionCountdownTimer.Dispose();
                _sessionCountdownTimer = null;
            }

            _statusTimeLeft.Text = "";
            _statusTimeLeft.Visible = false;
            if (_lblPresenceTime is { IsDisposed: false })
            {
                _lblPresenceTime.Text = "";
                _lblPresenceTime.Visible = false;
            }

            if (!IsDisposed)
                Text = _baseWindowTitle;
        }

        /// <summary>
        /// Ends the session because the host terminated it, keeping the current hint text; the note
        /// passed on says that the remote side ended it.
        /// </summary>
        private void OnSessionTerminatedByHostUi()
        {
            if (_remoteDropHandled || IsDisposed)
                return;
            _remoteDropHandled = true;
            CloseReconnectToast();
            SetStatus("Uzak bilgisayar bağlantıyı kesti.");
            ViewerConnectionToastForm.ShowSessionTerminatedByHost(this);
            ApplyDisconnectedUi(clearHint: false);
            _ = CloseFormAfterRemoteDropAsync("Uzak bilgisayar oturumu sonlandırdı");
        }

        private void OnWaitingForHost()
        {
            BeginInvoke(() => SetStatus("Uzak ajan bekleniyor…"));
        }

        /// <summary>
        /// Stores the remote size that mapping falls back on while no frame is shown, and shows it
        /// in the status strip.
        /// </summary>
        private void OnScreenSize(int w, int h)
        {
            BeginInvoke(() =>
            {
                _screenW = w;
                _screenH = h;
                SetStatus($"{w}×{h}");
            });
        }

        private void OnMonitorListReceived(MonitorListItem[] list)
        {
            BeginInvoke(() => OnMonitorList(list));
        }

        /// <summary>
        /// Handles a frame on the client's thread. The bytes are copied, so the worker does not
        /// rely on the caller keeping the array unchanged, and they get a sequence number. The
        /// worker rechecks that number before decoding, after decoding and again on the UI thread.
        /// For example, if frames 5 and 6 arrive back to back, the worker for frame 5 sees 6 as
        /// current and returns without decoding.
        /// </summary>
        private void OnScreenFrame(byte[] jpg, string css)
        {
            if (jpg == null || jpg.Length == 0)
                return;

            var seq = Interlocked.Increment(ref _screenFrameSeq);
            var copy = (byte[])jpg.Clone();
            // An empty cursor name is treated as "default".
            var cssLocal = string.IsNullOrEmpty(css) ? "default" : css;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (seq != Volatile.Read(ref _screenFrameSeq))
                    return;
                Bitmap? bmp = null;
                try
                {
                    // The TurboJpeg decoder is tried first; GDI+ is used when it returns null.
                    bmp = ViewerTurboJpeg.TryDecodeJpegToBitmap24(copy) ?? DecodeJpegWithGdiPlus(copy);
                }
                catch
                {
                    bmp?.Dispose();
                    try
                    {
                        BeginInvoke(() =>
                        {
                            if (seq == Volatile.Read(ref _screenFrameSeq))
                                SetStatus("JPEG kare yüklenemedi.");
                        });
                    }
                    catch (InvalidOperationException)
                    {
                        /* BeginInvoke may throw when the form is closing */
                    }

                    return;
                }

                // A null result from both decoders is dropped without a status message.
                if (bmp == null)
                    return;
                if (seq != Volatile.Read(ref _screenFrameSeq))
                {
                    bmp.Dispose();
                    return;
                }

                // The bitmap moves to the UI thread here. Every early return disposes it, and on
                // success the picture box owns it until the next frame replaces it.
                try
                {
                    BeginInvoke(() =>
                    {
                        if (seq != Volatile.Read(ref _screenFrameSeq))
                        {
                            bmp.Dispose();
                            return;
                        }

                        if (IsDisposed)
                        {
                            bmp.Dispose();
                            return;
                        }

                        try
                        {
                            ApplyBitmapFrame(bmp);
                            ApplyRemoteCursor(cssLocal);
                            SetStatus($"{bmp.Width}×{bmp.Height}");
                        }
                        catch
                        {
                            bmp.Dispose();
                            SetStatus("JPEG kare yüklenemedi.");
                        }
                    });
                }
                catch (InvalidOperationException)
                {
                    bmp.Dispose();
                }
            });
        }

        /// <summary>
        /// A GDI+ Bitmap built from a stream needs that stream for its whole lifetime, so it is
        /// copied into an independent Bitmap, and the stream and the first bitmap are then
        /// disposed.
        /// </summary>
        private static Bitmap? DecodeJpegWithGdiPlus(byte[] jpegBytes)
        {
            using var ms = new MemoryStream(jpegBytes, 0, jpegBytes.Length, writable: false);
            using var loaded = new Bitmap(ms);
            return new Bitmap(loaded);
        }

        /// <summary>
        /// The clipboard is set on the UI thread through BeginInvoke; failures, such as another
        /// process holding the clipboard, only show the error message.
        /// </summary>
        private void OnRemoteClipboardText(string t)
        {
            BeginInvoke(() =>
            {
                try
                {
                    Clipboard.SetText(t);
                    SetStatus("Uzak pano bu PC’ye kopyalandı.");
                }
                catch (Exception ex)
                {
                    SetStatus("Pano yazılamadı: " + ex.Message);
                }
            });
        }

        private void OnHostDisconnected()
        {
            BeginInvoke(OnHostDisconnectedUi);
        }

        /// <summary>
        /// The field is cleared before Close, so a nested call sees null and does not close the
        /// toast twice.
        /// </summary>
        private void CloseReconnectToast()
        {
            try
            {
                var t = _reconnectToast;
                _reconnectToast = null;
                if (t is { IsDisposed: false })
                    t.Close();
            }
            catch
            {
                _reconnectToast = null;
            }
        }

        /// <summary>
        /// The agent left: show the toast, switch to the disconnected state with the hint updated,
        /// and close after trying to log the end.
        /// </summary>
        private void OnHostDisconnectedUi()
        {
            if (_remoteDropHandled || IsDisposed)
                return;
            _remoteDropHandled = true;
            CloseReconnectToast();
            ViewerConnectionToastForm.ShowRemoteDisconnected(this);
            ApplyDisconnectedUi(clearHint: true);
            SetStatus("Uzak bağlantı kesildi.");
            _ = CloseFormAfterRemoteDropAsync("Uzak bağlantı kesildi");
        }

        /// <summary>
        /// Shows one reconnecting toast and reuses it while it is not disposed. The event is
        /// ignored once a drop has been handled or the session is disconnected.
        /// </summary>
        private void OnHubReconnecting(Exception exception)
        {
            BeginInvoke(() =>
            {
                if (_remoteDropHandled || !_connected || IsDisposed)
                    return;
                SetStatus("Bağlantı kesildi; tekrar bağlanılıyor…");
                try
                {
                    if (_reconnectToast is not { IsDisposed: false })
                    {
                        _reconnectToast = ViewerConnectionToastForm.CreateReconnectingToast(this);
                        _reconnectToast.Show(this);
                    }
                }
                catch
                {
                }
            });
        }

        private void OnHubConnectionClosed(Exception? ex)
        {
            BeginInvoke(() => OnHubConnectionClosedUi(ex));
        }

        /// <summary>
        /// The hub connection is gone for good. The exception text is shortened for the status
        /// strip: up to 80 characters are kept whole, and a 120-character message becomes its first
        /// 77 characters plus an ellipsis. The full text goes to the toast and the log note.
        /// </summary>
        private void OnHubConnectionClosedUi(Exception? ex)
        {
            if (_remoteDropHandled || IsDisposed)
                return;
            _remoteDropHandled = true;
            CloseReconnectToast();
            var detail = ex?.Message?.Trim();
            ViewerConnectionToastForm.ShowHubConnectionLost(this, detail);
            ApplyDisconnectedUi(clearHint: true);
            var shortErr = string.IsNullOrEmpty(detail) ? "" : detail.Length <= 80 ? detail : detail.Substring(0, 77) + "…";
            SetStatus(string.IsNullOrEmpty(shortErr)
                ? "Sunucu bağlantısı kesildi."
                : "Sunucu bağlantısı kesildi: " + shortErr);
            var log = string.IsNullOrEmpty(detail) ? "Hub bağlantısı kesildi" : "Hub: " + detail;
            _ = CloseFormAfterRemoteDropAsync(log);
        }

        /// <summary>
        /// Puts the form into the disconnected state. The countdown stops, input forwarding ends,
        /// and the lock box is cleared without sending a request. The picture and cursor are reset,
        /// and the monitor state is cleared so that a later list rebuilds the tabs. The
        /// host-terminated and time-limit paths pass false and keep the current hint text.
        /// </summary>
        private void ApplyDisconnectedUi(bool clearHint)
        {
            StopSessionCountdownInternal();
            _connected = false;
            _remoteKeyboardCapture = false;
            try
            {
                _suppressPhysicalInputCheckboxEvent = true;
                _chkBlockLocalInput.Checked = false;
            }
            finally
            {
                _suppressPhysicalInputCheckboxEvent = false;
            }

            ClearPicture();
            ResetRemoteCursor();
            _monitorListSignature = null;
            _selectedMonitorAgentIndex = -1;
            _flwScreenTabs.Visible = false;
            _flwScreenTabs.Controls.Clear();
            _lblPresenceLines.Text = "";

            if (clearHint)
            {
                if (_sessionLogViaHub)
                {
                    _lblRemoteHint.Text = "Uzak bağlantı kesildi. Oturumu kapatabilir veya yeniden bağlanmayı deneyebilirsiniz.";
                    _lblRemoteHint.ForeColor = Color.Orange;
                }
                else
                {
                    _lblRemoteHint.Text =
                        "Bağlantı kesildi. Pencereyi kapatabilir veya ana pencereden tekrar bağlanabilirsiniz.";
                    _lblRemoteHint.ForeColor = Color.FromArgb(0xb4, 0xb4, 0xb4);
                }
            }
        }

        /// <summary>2 sn içinde hub günlüğü kapanırsa veya hub yoksa pencereyi bağlı tutmadan kapat.</summary>
        private async Task CloseFormAfterRemoteDropAsync(string? sessionEndNote)
        {
            lock (_closeSync)
            {
                if (_closingFromRemoteDrop)
                    return;
                _closingFromRemoteDrop = true;
            }
            try
            {
                if (_sessionLogViaHub && !_connectionLogEndedAtServer)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        if (await _client.SubmitConnectionSessionEndAsync(sessionEndNote, cts.Token).ConfigureAwait(true))
                        {
                            lock (_sessionLogLock)
                                _connectionLogEndedAtServer = true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                if (InvokeRequired)
                    BeginInvoke(() => FinishCloseFormAfterRemoteDrop());
                else
                    FinishCloseFormAfterRemoteDrop();
            }
        }

        /// <summary>
        /// Sets _allowClose so that OnFormClosing lets this close through without showing the note
        /// dialog.
        /// </summary>
        private void FinishCloseFormAfterRemoteDrop()
        {
            if (IsDisposed)
                return;
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// A begin for an id that already exists replaces the earlier entry and throws away its
        /// chunks.
        /// </summary>
        private void OnDownloadBegin(string tid, string name, long total)
        {
            BeginInvoke(() =>
            {
                lock (_downloadLock)
                    _downloads[tid] = new IncomingDownload { Name = name, Total = total };
                SetStatus("İndiriliyor: " + name);
            });
        }

        private void OnDownloadChunk(string tid, int seq, string b64, bool last)
        {
            BeginInvoke(() => OnDownloadChunkImpl(tid, seq, b64, last));
        }

        /// <summary>
        /// After the hub reconnects, the toast closes, the automatic screen choice is allowed again
        /// and the tab key is cleared, so the next monitor list rebuilds the tabs and resends the
        /// kept selection; the lock state is resent either way.
        /// </summary>
        private void OnReconnected()
        {
            BeginInvoke(() =>
            {
                CloseReconnectToast();
                _autoPrimaryDone = false;
                _monitorListSignature = null;
                SetStatus("Yeniden bağlandı.");
                _ = _client.SendRequestMonitorListAsync();
                _ = ResyncPhysicalInputBlockAsync(false);
            });
        }

        private void OnSessionPresence(bool agentOk, int viewers)
        {
            BeginInvoke(() => ApplySessionPresence(agentOk, viewers));
        }

        private void SetStatus(string s) => _statusLabel.Text = s;

        /// <summary>
        /// Stretches the presence panel to the flow's right edge minus 8 px. For example, a 1600 px
        /// flow with the panel at left 12 gives 1580. Widths under 400 are not applied, so the
        /// panel keeps its previous width.
        /// </summary>
        private void SyncPresenceRowWidth()
        {
            if (_topToolFlow is not { IsDisposed: false } || _pnlPresence.IsDisposed)
                return;
            if (!ReferenceEquals(_pnlPresence.Parent, _topToolFlow))
                return;

            var cw = _topToolFlow.ClientSize.Width;
            var w = cw - _pnlPresence.Left - 8;
            if (w >= 400)
                _pnlPresence.Width = w;
        }

        /// <summary>
        /// Limits the tab row to the space right of its left edge, so its buttons wrap instead of
        /// overflowing. The limit is at least 120, and a height of 0 leaves the height unlimited.
        /// </summary>
        private void SyncScreenTabsRowWidth()
        {
            if (_topToolFlow is not { IsDisposed: false } || _flwScreenTabs.IsDisposed)
                return;
            if (!ReferenceEquals(_flwScreenTabs.Parent, _topToolFlow))
                return;

            var cw = _topToolFlow.ClientSize.Width;
            var w = cw - _flwScreenTabs.Left - 8;
            if (w < 120)
                w = 120;
            _flwScreenTabs.MaximumSize = new Size(w, 0);
        }

        /// <summary>
        /// Marks the session as disconnected before Close so no more input is forwarded while the
        /// window closes. Hub-logged sessions stay connected: OnFormClosing still runs the note
        /// dialog, and cancelling it keeps the session going.
        /// </summary>
        private void CloseSession()
        {
            if (!_sessionLogViaHub)
            {
                _connected = false;
                _remoteKeyboardCapture = false;
                _vkHeld.Clear();
                _allowClose = true;
            }

            Close();
        }

        /// <summary>Oturum yeni oluşturuldu; uzak ajan daha hub listesinde görünmeyebilir.</summary>
        private void SetPresenceConnectingText()
        {
            var idPart = _sessionDisplay.Length > 0 ? ViewerSessionFormatter.FormatSpaced(_sessionDisplay) : "—";
            _lblPresenceLines.Text = "Oturum: " + idPart + "  ·  Durum güncelleniyor…";
        }

        /// <summary>
        /// Ignored once disconnected. The viewer-count toast appears only for hub sessions when the
        /// count rises above one already seen: -1 to 1 shows none, 1 to 2 shows one, and 2 to 1
        /// shows none.
        /// </summary>
        private void ApplySessionPresence(bool agentOnline, int viewerCount)
        {
            if (!_connected)
                return;

            if (_sessionLogViaHub
                && _lastPresenceViewerCount >= 0
                && viewerCount > _lastPresenceViewerCount)
                ViewerConnectionToastForm.ShowViewerCountIncreased(this, viewerCount);
            _lastPresenceViewerCount = viewerCount;

            var idPart = _sessionDisplay.Length > 0 ? ViewerSessionFormatter.FormatSpaced(_sessionDisplay) : "—";
            var ajan = agentOnline ? "Ajan çevrimiçi" : "Ajan bekleniyor";
            _lblPresenceLines.Text = "Oturum: " + idPart + "  ·  " + ajan + "  ·  Viewer: " + viewerCount;
        }

        /// <summary>
        /// Only the screen tab buttons count as toolbar fields; while one of them has focus, keys
        /// stay local.
        /// </summary>
        private bool IsToolbarFieldFocused => ActiveControl != null && _flwScreenTabs.Controls.Contains(ActiveControl);

        private bool ShouldSendKeysToRemote =>
            _connected && _remoteKeyboardCapture && !IsToolbarFieldFocused;

        /// <summary>
        /// Returns the last used folder if it still exists, otherwise the desktop; an exception
        /// while checking also falls back to the desktop.
        /// </summary>
        private string GetEffectiveSaveFolder()
        {
            try
            {
                if (!string.IsNullOrEmpty(_lastSaveDirectory) && Directory.Exists(_lastSaveDirectory))
                    return _lastSaveDirectory;
            }
            catch
            {
                /* ignored */
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// HashSet.Add returns false for a key already down, as with auto-repeat, so holding a key
        /// sends one key-down. The event is marked handled either way.
        /// </summary>
        private void SendVkDown(Keys k, KeyEventArgs e)
        {
            if (!_vkHeld.Add(k))
            {
                e.Handled = true;
                return;
            }

            _client.SendKeyEventAsync((int)k, true);
            e.Handled = true;
        }

        /// <summary>
        /// Joins each monitor as index, width and height separated by bars, so two monitors might
        /// give "1,1920,1080|2,2560,1440"; an empty list gives an empty string.
        /// </summary>
        private static string PhysicalMonitorListSignature(MonitorListItem[] physical) =>
            physical.Length == 0 ? "" :
            string.Join("|", physical.Select(m => $"{m.Index},{m.Width},{m.Height}"));

        /// <summary>Index 0 = sanal çerçevedeki/ajandaki sanal yüzey; sekme listesinde yok.</summary>
        private void OnMonitorList(MonitorListItem[] monitors)
        {
            // Index 0 never gets a tab, so tab positions and agent indices can differ.
            var physical = monitors.Where(m => m.Index != 0).ToArray();
            var sig = PhysicalMonitorListSignature(physical);
            // When the layout key and the tab count match, the buttons and the selection are kept
            // and only the tooltips are refreshed, since labels can change without the sizes
            // changing.
            if (sig == _monitorListSignature && _flwScreenTabs.Controls.Count == physical.Length)
            {
                for (var j = 0; j < physical.Length && j < _flwScreenTabs.Controls.Count; j++)
                {
                    if (_flwScreenTabs.Controls[j] is not Button b)
                        continue;
                    var m = physical[j];
                    _tipScreenTabs.SetToolTip(b, $"{m.Label} ({m.Width}×{m.Height})");
                }

                return;
            }

            _monitorListSignature = sig;
            // Picks the tab whose agent index matches the last selection; if nothing was selected
            // or that monitor is gone, the first tab is used.
            var desiredIndex = 0;
            if (_selectedMonitorAgentIndex >= 0)
            {
                for (var j = 0; j < physical.Length; j++)
                {
                    if (physical[j].Index == _selectedMonitorAgentIndex)
                    {
                        desiredIndex = j;
                        break;
                    }
                }
            }

            _monitorPopulate = true;
            try
            {
                _flwScreenTabs.Controls.Clear();
                for (var i = 0; i < physical.Length; i++)
                {
                    var m = physical[i];
                    // Tabs are numbered from 1 in list order, and each button's Tag keeps the
                    // agent index that is sent when it is clicked.
                    var btnText = (i + 1).ToString();
                    var b = new Button
                    {
                        Text = btnText,
                        Tag = m.Index,
                        Width = 42,
                        Height = 28,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };
                    ViewerTheme.StyleScreenTabStripButton(b, false);
                    b.Click += OnScreenTabButtonClick;
                    _flwScreenTabs.Controls.Add(b);
                    _tipScreenTabs.SetToolTip(b, $"{m.Label} ({m.Width}×{m.Height})");
                }

                var showSw = physical.Length >= 1;
                _flwScreenTabs.Visible = showSw;
                if (showSw)
                    SyncScreenTabsRowWidth();

                if (_flwScreenTabs.Controls.Count > 0)
                {
                    UpdateScreenTabVisual(desiredIndex);
                }
            }
            finally
            {
                _monitorPopulate = false;
            }

            // After a rebuild, the chosen tab's monitor is requested from the agent only once per
            // connection and only while connected.
            if (!_connected || _autoPrimaryDone || physical.Length < 1 || desiredIndex >= _flwScreenTabs.Controls.Count)
                return;

            if (_flwScreenTabs.Controls[desiredIndex] is not Button defBtn || defBtn.Tag is not int primaryIdx)
                return;
            _autoPrimaryDone = true;
            _selectedMonitorAgentIndex = primaryIdx;
            _client.SendSetCaptureScreenAsync(primaryIdx);
        }

        /// <summary>
        /// Restyles every tab, with only the tab at the given position marked as selected.
        /// </summary>
        private void UpdateScreenTabVisual(int selectedVisualIndex)
        {
            for (var j = 0; j < _flwScreenTabs.Controls.Count; j++)
            {
                if (_flwScreenTabs.Controls[j] is Button b)
                    ViewerTheme.StyleScreenTabStripButton(b, j == selectedVisualIndex);
            }
        }

        /// <summary>
        /// Clicks are ignored during a rebuild or after disconnect. A valid click stores the agent
        /// index from the Tag, highlights the tab and asks the agent to capture that monitor.
        /// </summary>
        private void OnScreenTabButtonClick(object? sender, EventArgs e)
        {
            if (_monitorPopulate || !_connected || sender is not Button b)
                return;

            var idx = _flwScreenTabs.Controls.IndexOf(b);
            if (idx < 0 || b.Tag is not int monIdx)
                return;

            _selectedMonitorAgentIndex = monIdx;
            UpdateScreenTabVisual(idx);
            _client.SendSetCaptureScreenAsync(monIdx);
        }

        /// <summary>
        /// The image is detached before it is disposed, so the control never paints a disposed
        /// bitmap.
        /// </summary>
        private void ClearPicture()
        {
            var old = _picture.Image;
            _picture.Image = null;
            old?.Dispose();
        }

        /// <summary>
        /// Swaps the new frame in and then disposes the old one. The remote size is taken from the
        /// frame, and both controls are repainted. The first frame while connected queues keyboard
        /// focus once. On failure the new bitmap is disposed.
        /// </summary>
        private void ApplyBitmapFrame(Bitmap fresh)
        {
            try
            {
                var old = _picture.Image;
                _picture.Image = fresh;
                old?.Dispose();
                _screenW = fresh.Width;
                _screenH = fresh.Height;
                _picture.Invalidate();
                _remotePanel.Invalidate();

                if (_connected && !_didAutoFocusRemote)
                {
                    _didAutoFocusRemote = true;
                    BeginInvoke(() => FocusRemoteForKeyboard());
                }
            }
            catch
            {
                fresh.Dispose();
                SetStatus("Kare çözülemedi.");
            }
        }

        /// <summary>
        /// Needs a created panel handle and a live session; it turns capture on, focuses the panel
        /// and switches the hint to its green active text.
        /// </summary>
        private void FocusRemoteForKeyboard()
        {
            if (!_connected || !_remotePanel.IsHandleCreated)
                return;
            _remoteKeyboardCapture = true;
            _remotePanel.Focus();
            _lblRemoteHint.Text =
                "Oturum açık — yazı ve kısayollar uzak bilgisayara gider. Bu şeride tıklayınca yerel yazma devreye girer.";
            _lblRemoteHint.ForeColor = Color.LightGreen;
        }

        private void OnRemotePanelChar(object? sender, KeyPressEventArgs e)
        {
            if (!ShouldSendKeysToRemote)
                return;

            // Ctrl+harf: yazma değil; physical Ctrl+KeyDown triggers Ctrl+C/Ctrl+V on host (do not double-send).
            // The same holds for every Ctrl or Alt combination KeyDown sent, AltGr (Ctrl+Alt) characters included.
            if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0)
                return;
            // Characters below 32, such as backspace, enter, escape and tab, arrive as virtual
            // keys from KeyDown, so sending them here too would repeat them.
            if (e.KeyChar < 32)
                return;
            // Surrogate çiftinin sadece biri (isHighSurrogate / isLowSurrogate) paketlenmesin; host tam çifti bekliyor.
            if (char.IsSurrogate(e.KeyChar))
                return;

            // Fire-and-forget, so typing does not wait for the hub; marking the event handled
            // keeps the character out of local controls.
            _ = _client.SendUnicodeTypeCharAsync(e.KeyChar);
            e.Handled = true;
        }

        /// <summary>
        /// Maps the frame's cursor name to a local cursor for both controls; any failure falls back
        /// to the default cursor.
        /// </summary>
        private void ApplyRemoteCursor(string css)
        {
            try
            {
                var c = RemoteCursorMapper.FromCss(css);
                _remotePanel.Cursor = c;
                _picture.Cursor = c;
            }
            catch
            {
                _remotePanel.Cursor = Cursors.Default;
                _picture.Cursor = Cursors.Default;
            }
        }

        private void ResetRemoteCursor()
        {
            _remotePanel.Cursor = Cursors.Default;
            _picture.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Offers a copy effect only for file drops while connected; anything else is refused.
        /// </summary>
        private void OnRemoteDragEnter(object? sender, DragEventArgs e)
        {
            if (!_connected || e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Filters the dropped paths with File.Exists, so folders and missing entries are skipped,
        /// and caps them at 25. Files are sent one after another with progress shown in the status
        /// strip, and the final status gives how many succeeded: dropping two files and a folder
        /// sends two.
        /// </summary>
        private async Task OnRemoteDragDropAsync(DragEventArgs e)
        {
            if (!_connected)
                return;
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] raw)
                return;
            var paths = raw
                .Where(File.Exists)
                .Take(MaxClipboardFiles)
                .ToArray();
            if (paths.Length == 0)
                return;
            try
            {
                var prog = new Progress<string>(s => BeginInvoke(() => SetStatus(s)));
                var ok = 0;
                for (var i = 0; i < paths.Length; i++)
                {
                    var path = paths[i];
                    var idx = i + 1;
                    var total = paths.Length;
                    var name = Path.GetFileName(path);
                    BeginInvoke(() => SetStatus($"Sürükle-bırak: {name} ({idx}/{total})"));
                    if (await _client.SendFileToAgentAsync(path, prog).ConfigureAwait(true))
                        ok++;
                }

                SetStatus(ok > 0 ? $"{ok} dosya uzak PC’ye gönderildi." : "Gönderilemedi.");
            }
            catch (Exception ex)
            {
                SetStatus("Sürükle-bırak: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the whole client area while there is no image; otherwise it returns the centred
        /// aspect-fit rectangle that OnPaint also draws into.
        /// </summary>
        private Rectangle GetImageDisplayRect()
        {
            var client = _picture.ClientRectangle;
            int iw = _picture.Image?.Width ?? 0, ih = _picture.Image?.Height ?? 0;
            if (iw < 1 || ih < 1)
                return client;
            return AspectFitInside(client, iw, ih);
        }

        /// <summary>Uzak görüntüyü panel içinde kırpmadan ortalar.</summary>
        private static Rectangle AspectFitInside(Rectangle client, int imgW, int imgH)
        {
            int cw = client.Width, ch = client.Height;
            if (cw < 1 || ch < 1)
                return client;

            // Scales by the smaller ratio so the whole image fits. A 1600×900 client with a
            // 1920×1200 image gives ratios 0.833 and 0.75, so s is 0.75, the image draws at
            // 1440×900, and left is 80 with top 0.
            double s = Math.Min(cw / (double)imgW, ch / (double)imgH);
            int dw = Math.Max(1, (int)Math.Round(imgW * s));
            int dh = Math.Max(1, (int)Math.Round(imgH * s));
            int left = client.X + (cw - dw) / 2;
            int top = client.Y + (ch - dh) / 2;
            return new Rectangle(left, top, dw, dh);
        }

        /// <summary>
        /// Maps pointer in <paramref name="clientInPicture"/> to agent screen pixels.
        /// </summary>
        private Point MapClientToRemote(Point clientInPicture)
        {
            var drawn = GetImageDisplayRect();
            if (drawn.Width < 1 || drawn.Height < 1)
                return Point.Empty;

            // Uses the frame's own size when there is one and the last reported remote size
            // otherwise, never less than 1.
            int iw = _picture.Image?.Width ?? 0, ih = _picture.Image?.Height ?? 0;
            if (iw < 1) iw = Math.Max(1, _screenW);
            if (ih < 1) ih = Math.Max(1, _screenH);

            // Continuing the fit example, a click at (800, 450) gives (800 − 80) × 1920 / 1440 =
            // 960 and 450 × 1200 / 900 = 600. Clicks in the black bars are clamped to the nearest
            // edge pixel.
            var rx = ((clientInPicture.X - drawn.Left) * (double)iw) / drawn.Width;
            var ry = ((clientInPicture.Y - drawn.Top) * (double)ih) / drawn.Height;

            var rxi = (int)Math.Round(rx);
            var ryi = (int)Math.Round(ry);
            return new Point(CompatMath.Clamp(rxi, 0, iw - 1), CompatMath.Clamp(ryi, 0, ih - 1));
        }

        /// <param name="sender"><see cref="RemoteDesktopForm._picture"/> or outer <see cref="RemoteKeyPanel"/> (coords relative to viewport).</param>
        private void OnRemotePointerDown(object? sender, MouseEventArgs e)
        {
            // Pressing the pointer also takes keyboard capture. The pointer is moved first and
            // then the button is pressed, so the press lands where the user clicked.
            if (!_connected)
                return;

            _remoteKeyboardCapture = true;
            _remotePanel.Focus();
            // The outer panel's coordinates go through screen coordinates so that they become
            // picture coordinates before mapping.
            var pt = sender == _picture ? e.Location : _picture.PointToClient(((Control)sender!).PointToScreen(e.Location));
            var p = MapClientToRemote(pt);
            _client.SendMouseMoveAsync(p.X, p.Y);
            _client.SendMouseButtonAsync(MouseButtonIndex(e), true);
        }

        /// <summary>
        /// Right maps to 2 and middle to 1; left and every other button, extra buttons included,
        /// map to 0.
        /// </summary>
        private static int MouseButtonIndex(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) return 2;
            if (e.Button == MouseButtons.Middle) return 1;
            return 0;
        }

        private void OnRemotePointerMove(object? sender, MouseEventArgs e)
        {
            if (!_connected)
                return;
            var now = Stopwatch.GetTimestamp();
            // Moves with no button held are limited to one every 15 ms, about 66 a second, so
            // moves 5 ms apart mostly get dropped; moves while dragging are never dropped.
            if (e.Button == MouseButtons.None && (now - _lastHoverMoveTicks) * 1000.0 / Stopwatch.Frequency < 15)
                return;
            _lastHoverMoveTicks = now;
            var pt = sender == _picture ? e.Location : _picture.PointToClient(((Control)sender!).PointToScreen(e.Location));
            var p = MapClientToRemote(pt);
            _client.SendMouseMoveAsync(p.X, p.Y);
        }

        private void OnRemotePointerUp(object? sender, MouseEventArgs e)
        {
            if (!_connected)
                return;
            // Moves to the release point before releasing, so a drag ends exactly where the
            // pointer stopped.
            var endPt = sender == _picture ? e.Location : _picture.PointToClient(((Control)sender!).PointToScreen(e.Location));
            var p2 = MapClientToRemote(endPt);
            _client.SendMouseMoveAsync(p2.X, p2.Y);
            _client.SendMouseButtonAsync(MouseButtonIndex(e), false);
        }

        private void OnRemotePointerWheel(object? sender, MouseEventArgs e)
        {
            if (!_connected)
                return;
            // Only the sign of the delta is kept, so each wheel event sends one notch of ±120
            // whatever its size, and a zero delta sends 0.
            var delta = Math.Sign(e.Delta) * 120;
            _client.SendMouseWheelAsync(delta);
        }

        private void RemoteDesktopForm_KeyDown(object? sender, KeyEventArgs e)
        {
            // Ctrl+V and Shift+Insert are caught and paste the local clipboard to the remote side
            // instead of sending the keystroke.
            if (_connected && ShouldSendKeysToRemote && e.Control && !e.Alt && e.KeyCode == Keys.V)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                _ = PasteFromClipboardToRemoteAsync();
                return;
            }

            if (_connected && ShouldSendKeysToRemote && e.KeyCode == Keys.Insert && e.Shift && !e.Control && !e.Alt)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                _ = PasteFromClipboardToRemoteAsync();
                return;
            }

            if (!_connected || !ShouldSendKeysToRemote)
                return;

            // Tab is handled first because otherwise it would move focus between local controls.
            if (e.KeyCode == Keys.Tab)
            {
                SendVkDown(Keys.Tab, e);
                return;
            }

            var k = e.KeyCode;
            if (k >= Keys.F1 && k <= Keys.F24)
            {
                SendVkDown(k, e);
                return;
            }

            // Keys that produce no character, or that must reach the remote side as key presses,
            // are sent as virtual keys; modifier keys are in this list, so Ctrl, Shift and Alt
            // themselves are sent down and up.
            bool special = k is Keys.Back or Keys.Return or Keys.ShiftKey or Keys.ControlKey or Keys.Menu
                or Keys.Escape or Keys.Prior or Keys.Next or Keys.End
                or Keys.Home or Keys.Left or Keys.Up or Keys.Right
                or Keys.Down or Keys.Insert or Keys.Delete
                or Keys.LWin or Keys.RWin;
            if (special)
            {
                SendVkDown(k, e);
                return;
            }
            // Keys with Ctrl or Alt are sent as virtual keys here, and OnRemotePanelChar skips the
            // matching character so the combination is not sent twice.
            if (e.Control || e.Alt)
            {
                SendVkDown(k, e);
            }

            // Normal letters / digits / symbols: we handle on Char only (no second path; prevents a, aa, aaa spam).
        }

        private void RemoteDesktopForm_KeyUp(object? sender, KeyEventArgs e)
        {
            if (!_connected) return;

            // A release is sent only for keys whose press was sent, so ordinary letters typed
            // through the character path never send key-up events.
            if (_vkHeld.Remove(e.KeyCode))
            {
                _client.SendKeyEventAsync((int)e.KeyCode, false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the dialog in the folder last used and remembers the folder of the chosen files.
        /// The selected files are sent one after another, and the result reports how many
        /// succeeded.
        /// </summary>
        private async Task SendFileAsync()
        {
            if (!_connected)
                return;

            _openFile.InitialDirectory = GetEffectiveSaveFolder();
            if (_openFile.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                var d = Path.GetDirectoryName(_openFile.FileName);
                if (!string.IsNullOrEmpty(d))
                    _lastSaveDirectory = d;
            }
            catch
            {
                /* ignored */
            }

            var paths = _openFile.FileNames;
            if (paths.Length == 0)
                return;

            try
            {
                var prog = new Progress<string>(s => BeginInvoke(() => SetStatus(s)));
                var ok = 0;
                for (var i = 0; i < paths.Length; i++)
                {
                    var idx = i + 1;
                    var total = paths.Length;
                    BeginInvoke(() => SetStatus($"Gönderiliyor… {idx} / {total}"));
                    if (await _client.SendFileToAgentAsync(paths[i], prog).ConfigureAwait(true))
                        ok++;
                }

                SetStatus(ok > 0 ? $"{ok} dosya gönderildi." : "Gönderilemedi.");
            }
            catch (Exception ex)
            {
                SetStatus("Dosya: " + ex.Message);
            }
        }

        /// <summary>
        /// Files on the clipboard take priority over text and are sent with the clipboard-file
        /// call, which reports a single result for all of them, up to 25 existing paths. When there
        /// are no files, non-empty text is sent instead.
        /// </summary>
        private async Task PasteFromClipboardToRemoteAsync()
        {
            if (!_connected)
                return;

            try
            {
                var dataObj = Clipboard.GetDataObject();
                if (dataObj == null)
                {
                    SetStatus("Pano boş.");
                    return;
                }

                if (dataObj.GetDataPresent(DataFormats.FileDrop))
                {
                    if (dataObj.GetData(DataFormats.FileDrop) is not string[] raw)
                    {
                        SetStatus("Pano dosyası okunamadı.");
                        return;
                    }

                    var paths = raw.Where(File.Exists).Take(MaxClipboardFiles).ToList();
                    if (paths.Count == 0)
                    {
                        SetStatus("Panoda geçerli dosya yok.");
                        return;
                    }

                    var prog = new Progress<string>(s => BeginInvoke(() => SetStatus(s)));
                    var okAll = await _client.SendClipboardFilesToAgentAsync(paths, prog).ConfigureAwait(true);
                    SetStatus(okAll ? "Pano dosyaları uzak PC’ye yazıldı." : "Pano dosyası gönderilemedi.");
                    return;
                }

                var text = Clipboard.GetText();
                if (string.IsNullOrEmpty(text))
                {
                    SetStatus("Panoda metin veya dosya yok.");
                    return;
                }

                await _client.SendClipboardTextToAgentAsync(text).ConfigureAwait(true);
                SetStatus("Pano metni uzak PC’ye gönderildi.");
            }
            catch (Exception ex)
            {
                SetStatus("Yapıştır: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends only clipboard text; an empty clipboard just updates the status.
        /// </summary>
        private async Task ClipboardToRemoteAsync()
        {
            if (!_connected)
                return;

            try
            {
                var text = Clipboard.GetText();
                if (string.IsNullOrEmpty(text))
                {
                    SetStatus("Pano boş.");
                    return;
                }

                await _client.SendClipboardTextToAgentAsync(text).ConfigureAwait(true);
                SetStatus("Pano metni uzak PC’ye gönderildi.");
            }
            catch (Exception ex)
            {
                SetStatus("Pano: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns the path unchanged if it is free, otherwise adds a number: if "report.pdf"
        /// exists it tries "report (1).pdf", "report (2).pdf" and so on up to 9999, then falls back
        /// to a 32-hex-digit GUID suffix.
        /// </summary>
        private static string GetUniqueDownloadPath(string path)
        {
            if (!File.Exists(path))
                return path;

            var dir  = Path.GetDirectoryName(path) ?? "";
            var nm   = Path.GetFileNameWithoutExtension(path);
            var ext  = Path.GetExtension(path);

            for (int i = 1; i < 10_000; i++)
            {
                var candidate = Path.Combine(dir, $"{nm} ({i}){ext}");
                if (!File.Exists(candidate))
                    return candidate;
            }

            return Path.Combine(dir, $"{nm}_{Guid.NewGuid():N}{ext}");
        }

        /// <summary>
        /// A chunk for an unknown id is ignored. Each chunk is decoded and stored under its
        /// sequence number, and a repeated number overwrites the earlier one. The last chunk joins
        /// all stored chunks in ascending order and removes the entry. A size that differs from the
        /// announced total only produces a warning, and the file is still saved.
        /// </summary>
        private void OnDownloadChunkImpl(string tid, int seq, string b64, bool last)
        {
            IncomingDownload item;
            lock (_downloadLock)
            {
                if (!_downloads.TryGetValue(tid, out item!)) return;
            }

            try
            {
                var bytes = Convert.FromBase64String(b64);
                lock (_downloadLock)
                    item.Chunks[seq] = bytes;

                if (!last)
                    return;
                byte[] all;
                lock (_downloadLock)
                {
                    var indices = item.Chunks.Keys.ToList();
                    // A transfer whose chunks are all gone is removed without saving anything.
                    if (indices.Count == 0)
                    {
                        _downloads.Remove(tid);
                        return;
                    }

                    using var ms = new MemoryStream();
                    foreach (var ix in indices)
                    {
                        var bytesPart = item.Chunks[ix];
                        ms.Write(bytesPart, 0, bytesPart.Length);
                    }

                    all = ms.ToArray();
                    _downloads.Remove(tid);
                }

                if (all.Length != item.Total)
                    SetStatus($"Uyarı: boyut {all.Length} / beklenen {item.Total}");

                if (_chkAutoSave.Checked)
                {
                    try
                    {
                        var dir = GetEffectiveSaveFolder();
                        Directory.CreateDirectory(dir);
                        // Path.GetFileName drops any folder part of the remote name, so the file
                        // is written inside the save folder.
                        var path = Path.Combine(dir, Path.GetFileName(item.Name));
                        path = GetUniqueDownloadPath(path);
                        File.WriteAllBytes(path, all);
                        _lastSaveDirectory = dir;
                        SetStatus("İndirildi: " + path);
                    }
                    catch (Exception ex)
                    {
                        SetStatus("Otomatik kayıt: " + ex.Message);
                    }
                }
                else
                {
                    // Without automatic saving the user picks a target; cancelling the dialog
                    // discards the downloaded bytes.
                    using var sfd = new SaveFileDialog
                    {
                        FileName         = item.Name,
                        Title            = "Uzak dosyayı kaydet",
                        InitialDirectory = GetEffectiveSaveFolder(),
                        RestoreDirectory = true,
                        Filter           = "Tüm dosyalar|*.*"
                    };

                    if (sfd.ShowDialog(this) == DialogResult.OK)
                    {
                        File.WriteAllBytes(sfd.FileName, all);
                        var d = Path.GetDirectoryName(sfd.FileName);
                        if (!string.IsNullOrEmpty(d))
                            _lastSaveDirectory = d;
                        SetStatus("Kaydedildi: " + Path.GetFileName(sfd.FileName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as bad Base64 or a write error, drops the transfer so a later
                // chunk for it is ignored.
                lock (_downloadLock)
                    _downloads.Remove(tid);

                SetStatus("İndirme hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// A PictureBox that keeps SizeMode Normal, so the base class does no scaling, and paints
        /// the frame itself with bicubic filtering into the owner's fit rectangle; painting and
        /// pointer mapping use the same rectangle.
        /// </summary>
        private sealed class HighQualityStretchPictureBox : PictureBox
        {
            private readonly RemoteDesktopForm _owner;

            public HighQualityStretchPictureBox(RemoteDesktopForm owner)
            {
                _owner = owner;
                SizeMode = PictureBoxSizeMode.Normal;
                SetStyle(
                    ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);
                DoubleBuffered = true;
                BackColor = Color.Black;
                TabStop = false;
            }

            /// <summary>
            /// The background is not painted separately, because OnPaint clears with the black back
            /// colour first; this also leaves the letterbox bars black.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                /* Letterbox üzeri örtüyü azalt — doğru kenar çıkarımı zaten fit rect ile. */
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(BackColor);
                if (Image == null)
                    return;

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // Smoothing is off because only a bitmap is drawn, and the high-quality
                // interpolation and pixel offset settings do the scaling work.
                g.SmoothingMode = SmoothingMode.None;
                var dst = _owner.GetImageDisplayRect();
                g.DrawImage(Image, dst);
            }
        }
    }
}
