/*
 * Runs the main window of a remote-desktop viewer that also shares this computer. The left card
 * shows the local session number, which an embedded AgentHost registers under. The right card
 * takes a partner number and opens outgoing sessions. The right-hand tree lists grouped machines
 * loaded from the server API. Signing in (AttachLeanApiAsync) creates a RemoteApiClient, a SignalR
 * directory hub, a 90-second directory poll and a 60-second token check, and resumes presence
 * heartbeats when the local share runs; TeardownLeanServerConnectionCore takes those pieces down
 * again. Outgoing paths first write the partner digits into _txtPartnerSession and then meet in
 * ConnectWithSecretAsync. Incoming access requests are either approved on a matching secret or
 * queued and shown one dialog at a time.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalteTix.AgentCore;
using JalteTix.Agent.Backend.Windows;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;

namespace JalteTix.Viewer;

/// <summary>
/// Controls are changed on the UI thread. Methods that may resume on a pool thread after
/// ConfigureAwait(false) check InvokeRequired and post their UI work back with BeginInvoke. The
/// fields shared with such continuations use Interlocked (_authSessionCheckGate) or a lock (the
/// approval queue).
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>Üst alan (sol sütun): ID + oturum ID + Bağlantı kur kartlarının yan yana durduğu bölge.</summary>
    private const int FixedSplitterPanel1Distance = 920;

    private const bool ShowManualPartnerSessionId = true;

    private const bool ShowLocalSessionIdUi = true;

    /// <summary>
    /// Outgoing session windows opened by ConnectWithSecretAsync. UnregisterRemoteSession removes a
    /// window from this list, and CloseAllRemoteSessions closes them all on logout and on closing.
    /// The count drives the status text in RefreshOpenSessionStatus.
    /// </summary>
    private readonly List<RemoteDesktopForm> _openRemoteForms = new();
    /// <summary>
    /// Set only while signed in to the server API, and null when signed out. Catalog buttons,
    /// directory refresh, presence heartbeats, the token check and the floating list all test it
    /// before acting.
    /// </summary>
    private RemoteApiClient? _apiClient;
    /// <summary>
    /// Polls the machine directory every 90 seconds while signed in, alongside the SignalR push
    /// from _machineDirectoryHub; stopped and disposed on teardown and on closing.
    /// </summary>
    private System.Windows.Forms.Timer? _machineDirectoryRefreshTimer;
    /// <summary>
    /// Ticks every 60 seconds and runs CheckAuthSessionOnTimerAsync to ask the server whether the
    /// JWT is still accepted; it is created on the UI thread at the end of AttachLeanApiAsync.
    /// </summary>
    private System.Windows.Forms.Timer? _sessionValidTimer;
    /// <summary>JWT geçerlilik denetimi: sunucudan maks. 1 yanıt beklenir; aksi halde periyodik tetik tekrarlanmaz.</summary>
    private int _authSessionCheckGate;
    /// <summary>
    /// True while a sign-in attach runs. UpdateSessionHeaderChrome then shows the signing-in label,
    /// and OpenLoginFromConnectionSettings refuses to start a second login.
    /// </summary>
    private bool _leanApiAttachInProgress;
    private readonly System.Windows.Forms.SplitContainer _splitMain = new();
    private readonly System.Windows.Forms.TreeView _treeMachines = new();
    private readonly System.Windows.Forms.TextBox _txtMachineSearch = new();
    private readonly System.Windows.Forms.Button _btnMachineListRefresh = new();
    private readonly System.Windows.Forms.Button _btnMachineListCollapse = new();
    private readonly System.Windows.Forms.Button _btnAddCustomer = new();
    private readonly System.Windows.Forms.Button _btnAssignMachine = new();
    private readonly System.Windows.Forms.Button _btnToggleMachineListWhenCollapsed = new();
    /// <summary>
    /// The node that toolbar and context-menu commands act on. MachineTreeMouseDown and
    /// MachineTreeAfterSelect keep it in step with either the selection or the right-clicked node.
    /// </summary>
    private TreeNode? _treeContextMenuNode;
    /// <summary>
    /// True while the splitter is pushed to the right edge; SplitMainOnResizeKeepCollapsed reads it
    /// to keep the list hidden when the window is resized.
    /// </summary>
    private bool _machineListCollapsed;
    /// <summary>
    /// Separate list window, shown beside this one when the list is collapsed while signed in. It
    /// is kept in sync through RegisterFloatingMachineList and PushFoldersToFloatingMachineList,
    /// and cleared when it is disposed.
    /// </summary>
    private ViewerMachineListForm? _floatingMachineList;
    private readonly Image _readyDotImage = ViewerTheme.CreateReadyStatusDot(12);
    private readonly TextBox _txtPartnerSession = new();
    private readonly Label _lblLocalIdBig = new();
    private readonly ToolTip _sessionToolTip = new() { ShowAlways = true };
    /// <summary>
    /// Normalised local session number. It is persisted through ViewerConnectionSettings and handed
    /// to the embedded host as its session ID. It is replaced by a random number when missing or
    /// short, by the «Yeni ID» button, or by the server's value in
    /// TrySyncLocalSessionFromApiForEmbeddedAsync.
    /// </summary>
    private string _localSessionDigits = "";
    private readonly Button _btnConnect = new();
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _footerBrand = new();
    private readonly ToolStripStatusLabel _footerVersion = new();
    private readonly ToolStripStatusLabel _statusReady = new();
    private readonly ToolStripStatusLabel _statusMessage = new();
    private readonly Panel _topBar = new();
    private readonly Panel _cardsWrap = new();
    private readonly Button _btnNewSessionId = new();
    private readonly Button _btnCopySessionId = new();
    private readonly Label _lblApiUser = new();
    /// <summary>
    /// Last parsed directory. Both the tree and the floating list are rebuilt from it, so typing in
    /// the search box filters without a server call.
    /// </summary>
    private List<MachineListFolderVm> _machineFolderCache = new();
    /// <summary>
    /// Lets one start or restart of the embedded share run at a time, because both paths stop and
    /// start the same AgentHost.
    /// </summary>
    private readonly SemaphoreSlim _embeddedStartGate = new(1, 1);
    /// <summary>
    /// Cancelled only in DisposeEmbeddedLocalShareHostSync. Its token goes to AgentHost.StartAsync,
    /// so closing the form also ends a running host.
    /// </summary>
    private readonly CancellationTokenSource _embeddedHostAppCts = new();
    /// <summary>
    /// Created once by EnsureEmbeddedShareHostCreated and reused across restarts. It shares this
    /// computer under _localSessionDigits.
    /// </summary>
    private AgentHost? _embeddedShareHost;
    /// <summary>
    /// Set after StartAsync succeeds. It is cleared before each start, on restart, on termination
    /// and on closing. Status texts and the capture-label timer depend on it.
    /// </summary>
    private bool _localShareHostRunning;
    private System.Windows.Forms.Timer? _localShareCaptureLabelTimer;
    /// <summary>
    /// Guards the approval queue and the processing flag below. Events can arrive from host threads
    /// while dialogs run on the UI thread.
    /// </summary>
    private readonly object _embeddedApprovalLock = new();
    /// <summary>
    /// Incoming access requests that are waiting for a yes/no dialog, in arrival order.
    /// </summary>
    private readonly Queue<(string RequestId, string ViewerLabel)> _embeddedApprovalQueue = new();
    /// <summary>
    /// True from the moment a request is taken off the queue until its answer has been sent. While
    /// it is set, ProcessEmbeddedApprovalQueue leaves further requests queued.
    /// </summary>
    private volatile bool _embeddedApprovalProcessing;
    /// <summary>
    /// Sends a heartbeat every 45 seconds. It exists only while signed in and while the local share
    /// has been started with presence.
    /// </summary>
    private System.Windows.Forms.Timer? _embeddedPresenceTimer;
    /// <summary>
    /// API client used by the heartbeats. StopEmbeddedPresence disposes it together with the timer.
    /// </summary>
    private AgentPresenceClient? _embeddedPresenceClient;
    /// <summary>
    /// SignalR connection that delivers MachineDirectoryChanged. It is null when signed out or when
    /// the connection could not be started.
    /// </summary>
    private HubConnection? _machineDirectoryHub;

    /// <summary>
    /// Win32 call that OpenHomeForNewConnection uses after Activate to ask for foreground focus.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Builds the layout in code: a top bar, two cards in the left split panel, the grouped tree in
    /// the right panel and a footer status strip. It then hooks two Shown handlers, one that sets
    /// the list state and one that starts the local share. Nothing here talks to the server.
    /// </summary>
    public MainForm()
    {
        Text = "RDESK — Uzaktan kontrol";
        Width = 1240;
        Height = 720;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(860, 560);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
        BackColor = ViewerTheme.AppCanvas;
        DoubleBuffered = true;
        RightToLeft = RightToLeft.No;
        LeanAppIcon.ApplyTo(this);
        // Settings must be loaded before the next line, because LoadOrCreateLocalSessionDigits
        // reads the saved digits from them.
        ViewerConnectionSettings.Load();
        _localSessionDigits = LoadOrCreateLocalSessionDigits();

        // --- ÜST ÇUBUK ---
        _topBar.Dock = DockStyle.Top;
        _topBar.Height = 48;
        _topBar.BackColor = ViewerTheme.TvBlue;
        _topBar.Padding = new Padding(16, 0, 12, 0);

        // Three columns: the brand on the left, the caption in a fixed 120-pixel middle column,
        // and the header buttons on the right. The two 50% columns share the remaining width
        // equally.
        var barLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = ViewerTheme.TvBlue,
        };
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        barLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        var brandFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            BackColor = ViewerTheme.TvBlue,
            Margin = new Padding(4, 6, 0, 0),
            Padding = Padding.Empty,
        };
        // When TryLoadLogoWhiteOnBrandScaled returns null, a bold text label is added to the brand
        // area instead of the picture box.
        var brandImg = ViewerBranding.TryLoadLogoWhiteOnBrandScaled(34);
        if (brandImg is not null)
        {
            // The box is at least 80 pixels wide and otherwise as wide as the scaled image, at a
            // fixed height of 34.
            var logo = new PictureBox
            {
                Image = brandImg,
                SizeMode = PictureBoxSizeMode.Zoom,
                Height = 34,
                Width = Math.Max(80, brandImg.Width),
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
            };
            brandFlow.Controls.Add(logo);
        }
        else
        {
            brandFlow.Controls.Add(new Label
            {
                Text = "RDESK",
                AutoSize = true,
                ForeColor = Color.White,
                Font = new Font(ViewerTheme.UiFontFamily, 14f, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 6, 0, 0),
                BackColor = Color.Transparent,
            });
        }

        var caption = new Label
        {
            Text = "Uzaktan kontrol",
            AutoSize = false,
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(255, 224, 210),
            Font = new Font(ViewerTheme.UiFontFamily, 9.5f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        // Opens ConnectionSettingsForm, which also carries login and logout through the callbacks
        // passed in OpenConnectionSettings.
        var settingsButton = new Button { Text = "Bağlantı ayarları" };
        if (ViewerIcons.TryMdl2HeaderWhite("E713") is { } btnIcon)
            settingsButton.Image = btnIcon;
        ViewerTheme.StyleCompactHeaderBarTextButton(settingsButton);
        _sessionToolTip.SetToolTip(settingsButton, "Sunucu, SolneTec grup, profil (giriş) ve erişim parolası");
        settingsButton.Click += (_, _) => OpenConnectionSettings();

        var loginFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            WrapContents = false,
            AutoSize = false,
            BackColor = ViewerTheme.TvBlue,
            Padding = new Padding(0, 0, 0, 0),
        };

        // The field's initializer instance is replaced here by a button with these properties. It
        // stays hidden until CollapseMachineListPanel shows it while signed in, and clicking it
        // re-expands the list.
        _btnToggleMachineListWhenCollapsed = new Button
        {
            Text = "Makine listesi",
            AutoSize = true,
            Visible = false,
        };
        if (ViewerIcons.TryMdl2HeaderWhite("E8C4") is { } expandIcon)
            _btnToggleMachineListWhenCollapsed.Image = expandIcon;
        ViewerTheme.StyleCompactHeaderBarTextButton(_btnToggleMachineListWhenCollapsed);
        _btnToggleMachineListWhenCollapsed.Click += (_, _) => ExpandMachineListPanel();
        _sessionToolTip.SetToolTip(_btnToggleMachineListWhenCollapsed, "Büyük ağaç listesini tekrar açar.");

        // The user label starts hidden. AttachLeanApiAsync fills and shows it, and
        // UpdateSessionHeaderChrome switches between the signing-in text and hidden.
        _lblApiUser.AutoSize = true;
        _lblApiUser.ForeColor = Color.White;
        _lblApiUser.Font = new Font(ViewerTheme.UiFontFamily, 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        _lblApiUser.Margin = new Padding(0, 12, 12, 0);
        _lblApiUser.Visible = false;
        _sessionToolTip.SetToolTip(_lblApiUser, "Oturum: giriş / çıkış «Bağlantı ayarları» → Profil");
        // Sağdan sola akış: ilk eklenen en sağda durur.
        loginFlow.Controls.Add(_btnToggleMachineListWhenCollapsed);
        loginFlow.Controls.Add(settingsButton);
        loginFlow.Controls.Add(_lblApiUser);

        barLayout.Controls.Add(brandFlow, 0, 0);
        barLayout.Controls.Add(caption, 1, 0);
        barLayout.Controls.Add(loginFlow, 2, 0);

        _topBar.Controls.Add(barLayout);

        // --- SOL KART ---
        var leftHeader = new Label
        {
            Text = "Uzaktan kontrole izin ver",
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 0, 10),
        };
        ViewerTheme.StyleCardSectionTitle(leftHeader);

        var leftHintLbl = new Label
        {
            Text = "Bu bölüm kapalıysa soldaki metinle bilgilendirme görünür.",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 72,
            ForeColor = ViewerTheme.TextMuted,
            Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(0, 0, 0, 8),
            Visible = false,
        };
        ViewerTheme.StyleSubtleCaption(leftHintLbl);

        var localIdTitle = new Label
        {
            Text = "ID'niz",
            Dock = DockStyle.Top,
            Height = 22,
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = ViewerTheme.TextMuted,
            Font = new Font(ViewerTheme.UiFontFamily, 8.25f, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0, 0, 0, 4),
        };

        // Shows the local number grouped by UpdateLocalIdDisplay; the dash is what it shows while
        // the number is empty.
        _lblLocalIdBig.Dock = DockStyle.Top;
        _lblLocalIdBig.Height = 48;
        _lblLocalIdBig.TextAlign = ContentAlignment.MiddleLeft;
        _lblLocalIdBig.ForeColor = ViewerTheme.TextDark;
        _lblLocalIdBig.Font = new Font(ViewerTheme.UiFontFamily, 20f, FontStyle.Bold, GraphicsUnit.Point);
        _lblLocalIdBig.Text = "—";
        _lblLocalIdBig.Margin = new Padding(0, 0, 0, 10);

        var localIdButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0),
            BackColor = Color.Transparent,
        };
        _btnNewSessionId.Text = "Yeni ID";
        _btnNewSessionId.AutoSize = true;
        ViewerTheme.StyleCompactSecondaryButton(_btnNewSessionId);
        _btnNewSessionId.Margin = new Padding(0, 0, 8, 0);
        // «Yeni ID» replaces the local number and restarts the local share with it; «Kopyala»
        // copies the spaced form to the clipboard.
        _btnNewSessionId.Click += (_, _) => GenerateNewLocalSessionId();
        _btnCopySessionId.Text = "Kopyala";
        _btnCopySessionId.AutoSize = true;
        ViewerTheme.StyleCompactSecondaryButton(_btnCopySessionId);
        _btnCopySessionId.Click += (_, _) => CopySessionIdToClipboard();
        localIdButtons.Controls.Add(_btnNewSessionId);
        localIdButtons.Controls.Add(_btnCopySessionId);

        var leftCardList = new Label
        {
            Text =
                "Bu uygulama aynı anda bu bilgisayarın (üstteki) oturum ID’siyle paylaşıma açık kalır; ayrı ajan açmanız gerekmez. "
                + "Uzak PC’lere sağdaki alandan veya listeden bağlanın; her bağlantı ayrı pencerede açılır.",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 48,
            TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(0, 12, 0, 0),
            Visible = true,
        };
        ViewerTheme.StyleSubtleCaption(leftCardList);

        // Gray strip holding the ID caption, the large number and the two buttons, at a fixed
        // 168-pixel height.
        var localIdStrip = new Panel
        {
            Dock = DockStyle.Top,
            Height = 168,
            BackColor = ViewerTheme.CardInnerGray,
            Padding = new Padding(14, 12, 14, 12),
            Visible = true,
        };
        localIdStrip.Controls.Add(localIdTitle);
        localIdStrip.Controls.Add(_lblLocalIdBig);
        localIdStrip.Controls.Add(localIdButtons);

        var leftInnerInset = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.CardWhite,
            Padding = new Padding(18, 18, 18, 18),
        };
        leftInnerInset.Controls.Add(leftHeader);
        leftInnerInset.Controls.Add(leftHintLbl);
        leftInnerInset.Controls.Add(localIdStrip);
        leftInnerInset.Controls.Add(leftCardList);

        var leftOuter = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 8, 0),
            Padding = new Padding(1),
            BackColor = ViewerTheme.BorderLight,
        };
        leftOuter.Controls.Add(leftInnerInset);

        // --- SAĞ KART ---
        var rightHeader = new Label
        {
            Text = "Uzaktaki bilgisayarı kontrol et",
            Dock = DockStyle.Top,
            Height = 28,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 0, 8),
        };
        ViewerTheme.StyleCardSectionTitle(rightHeader);

        var rightHintLbl = new Label
        {
            Text = "Partnerin paylaştığı oturum numarasını yazın",
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = ViewerTheme.TextMuted,
            Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 0, 8),
            Visible = true,
        };

        // The cue banner shows an example number while the field is empty.
        TextBoxCueBanner.Apply(_txtPartnerSession, "Örn. 591 277 070");
        ViewerTheme.StylePartnerIdHero(_txtPartnerSession);
        _txtPartnerSession.Margin = new Padding(0);

        // A 2-pixel blue padding around a white inner panel draws a thin coloured frame around the
        // partner field.
        var partnerThinFrame = new Panel
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = ViewerTheme.TvBlue,
            Padding = new Padding(2),
            Margin = new Padding(0, 0, 0, 14),
            Visible = true,
        };
        var partnerInnerWhite = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(6, 4, 6, 4),
        };
        _txtPartnerSession.Dock = DockStyle.Fill;
        partnerInnerWhite.Controls.Add(_txtPartnerSession);
        partnerThinFrame.Controls.Add(partnerInnerWhite);

        // Created hidden and added to the card; its text describes connecting through the tree
        // only.
        var rightHeadHintLbl = new Label
        {
            Text = "Uzak oturumu soldaki «Gruplar» listesinden seçin: çift tıklayın veya sağ tık → Bağlan. «Bağlantı kur» yalnızca listeden seçilmiş oturumla çalışır.",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 72,
            ForeColor = ViewerTheme.TextMuted,
            Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(0, 0, 0, 12),
            Visible = false,
        };

        _btnConnect.Text = "Bağlantı kur";
        ViewerTheme.StyleConnectProminentButton(_btnConnect);
        _btnConnect.Dock = DockStyle.Bottom;
        _btnConnect.Height = 52;
        _btnConnect.Margin = new Padding(0, 16, 0, 0);
        // The bitmap is copied because the using block disposes the one returned by
        // ForBluePrimaryButton; the button keeps the copy.
        using (var cBmp = ViewerIcons.ForBluePrimaryButton(ViewerIcons.ToolbarConnect))
        {
            _btnConnect.Image = new Bitmap(cBmp);
        }

        _btnConnect.TextImageRelation = TextImageRelation.ImageBeforeText;
        _btnConnect.ImageAlign = ContentAlignment.MiddleLeft;
        _btnConnect.TextAlign = ContentAlignment.MiddleCenter;
        // Clicking runs the preview-then-connect flow in ConnectWithPasswordDialogAsync.
        _btnConnect.Click += async (_, _) => await ConnectWithPasswordDialogAsync();

        AcceptButton = _btnConnect;
        // Enter in the partner field starts the same flow, but only while the connect button is
        // enabled.
        _txtPartnerSession.KeyDown += PartnerSessionIdTextBox_KeyDown;

        var rightInner = new Panel { Dock = DockStyle.Fill, BackColor = ViewerTheme.CardWhite, Padding = new Padding(0, 0, 0, 0) };
        rightInner.Controls.Add(rightHeader);
        rightInner.Controls.Add(rightHintLbl);
        rightInner.Controls.Add(partnerThinFrame);
        rightInner.Controls.Add(rightHeadHintLbl);
        var rightInset = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.CardWhite,
            Padding = new Padding(18),
        };
        // The Fill panel is added before the bottom-docked button, so the button takes the bottom
        // edge and the header, field and hint fill what is left above it.
        rightInset.Controls.Add(rightInner);
        rightInset.Controls.Add(_btnConnect);

        var rightOuter = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 0, 0, 0),
            Padding = new Padding(1),
            BackColor = ViewerTheme.BorderLight,
        };
        rightOuter.Controls.Add(rightInset);

        // Two equal columns hold the left and right cards.
        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        split.Controls.Add(leftOuter, 0, 0);
        split.Controls.Add(rightOuter, 1, 0);

        _cardsWrap.Dock = DockStyle.Fill;
        _cardsWrap.Padding = new Padding(0);
        _cardsWrap.BackColor = Color.Transparent;
        _cardsWrap.Controls.Add(split);

        var stage = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ViewerTheme.AppCanvas,
            Padding = new Padding(16, 16, 16, 12),
        };
        stage.Controls.Add(_cardsWrap);

        _splitMain.Dock = DockStyle.Fill;
        // Vertical orientation puts the two panels side by side: the cards on the left, the group
        // list on the right.
        _splitMain.Orientation = Orientation.Vertical;
        _splitMain.SplitterWidth = 5;
        // Minimum sizes of 0 let the splitter reach the right edge when the list collapses, and
        // let a narrow window squeeze the list to nothing.
        _splitMain.Panel1MinSize = 0;
        _splitMain.Panel2MinSize = 0;
        // FixedPanel.Panel1: pencere daralınca sol panelin genişliği sabit kalır, sağ Panel2 daralır.
        _splitMain.FixedPanel = FixedPanel.Panel1;
        _splitMain.BackColor = ViewerTheme.BorderLight;
        _splitMain.RightToLeft = RightToLeft.No;
        // While the list is collapsed, resizing keeps the splitter at the right edge.
        _splitMain.Resize += SplitMainOnResizeKeepCollapsed;
        var rightBand = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(6, 8, 8, 8),
            BackColor = Color.White,
            RightToLeft = RightToLeft.No,
        };
        var machinesTitle = new Label
        {
            Text = "Gruplar",
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = ViewerTheme.TvBlue,
            Font = ViewerTheme.CreateGroupsPanelTitleFont(),
            Margin = new Padding(0, 0, 0, 8),
            RightToLeft = RightToLeft.No,
        };
        _txtMachineSearch.Dock = DockStyle.Top;
        _txtMachineSearch.Height = 28;
        _txtMachineSearch.Margin = new Padding(0, 0, 0, 8);
        _txtMachineSearch.RightToLeft = RightToLeft.No;
        TextBoxCueBanner.Apply(_txtMachineSearch, "Ara…");
        ViewerTheme.StyleTextBox(_txtMachineSearch);
        _txtMachineSearch.Font = ViewerTheme.CreateGroupsPanelTreeFont();
        // Each change of the search text rebuilds the tree from _machineFolderCache only.
        _txtMachineSearch.TextChanged += (_, _) => RebuildMachineTreeFromCache();
        // Fixed 72-pixel height with wrapping, so the four buttons can take two rows in a narrow
        // panel.
        var machinesToolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.White,
            RightToLeft = RightToLeft.No,
        };
        _btnMachineListRefresh.Text = "Yenile";
        _btnMachineListRefresh.AutoSize = true;
        _btnMachineListRefresh.Margin = new Padding(0, 0, 6, 3);
        _btnMachineListRefresh.Cursor = Cursors.Hand;
        ViewerTheme.StyleCompactSecondaryButton(_btnMachineListRefresh);
        ViewerIcons.SetButtonMdl2(_btnMachineListRefresh, "E72C", false);
        _btnMachineListRefresh.Click += async (_, _) => await RefreshMachineDirectoryAsync();
        _btnMachineListCollapse.Text = "Daralt";
        _btnMachineListCollapse.AutoSize = true;
        _btnMachineListCollapse.Margin = new Padding(0, 0, 6, 3);
        _btnMachineListCollapse.Cursor = Cursors.Hand;
        ViewerTheme.StyleCompactSecondaryButton(_btnMachineListCollapse);
        ViewerIcons.SetButtonMdl2(_btnMachineListCollapse, "E0E1", false);
        _btnMachineListCollapse.Click += (_, _) =>
        {
            CollapseMachineListPanel();
            // Signed in, the list goes on in its own window flush against this one.
            if (_apiClient is null)
                return;
            // An existing window that has not been disposed is reused; otherwise a new
            // ViewerMachineListForm is created with this form passed in. The window is then shown
            // and placed next to this one.
            var list = _floatingMachineList is { IsDisposed: false } f ? f : new ViewerMachineListForm(this);
            list.Show();
            list.AlignNextToOwner();
        };
        // Moving or resizing the main window moves a visible list window along with it.
        Move += (_, _) => _floatingMachineList?.AlignNextToOwnerIfVisible();
        Resize += (_, _) => _floatingMachineList?.AlignNextToOwnerIfVisible();
        _btnAddCustomer.Text = "Grup ekle";
        _btnAddCustomer.AutoSize = true;
        _btnAddCustomer.Margin = new Padding(0, 0, 6, 3);
        _btnAddCustomer.Cursor = Cursors.Hand;
        // Starts disabled; ApplyLeanCatalogButtonsState enables it while signed in, and teardown
        // disables it again.
        _btnAddCustomer.Enabled = false;
        ViewerTheme.StyleCompactSecondaryButton(_btnAddCustomer);
        ViewerIcons.SetButtonMdl2(_btnAddCustomer, "E109", false);
        _btnAddCustomer.Click += async (_, _) => await ShowAddCustomerDialogAsync();
        _btnAssignMachine.Text = "Gruba ata";
        _btnAssignMachine.AutoSize = true;
        _btnAssignMachine.Margin = new Padding(0, 0, 6, 3);
        _btnAssignMachine.Cursor = Cursors.Hand;
        // Starts disabled for the same reason; clicking it opens the assign dialog for the
        // selected machine.
        _btnAssignMachine.Enabled = false;
        ViewerTheme.StyleCompactSecondaryButton(_btnAssignMachine);
        ViewerIcons.SetButtonMdl2(_btnAssignMachine, "E7C1", false);
        // The context node follows the selection, and a right-click selects its node too, so the
        // toolbar acts on the selected machine.
        _btnAssignMachine.Click += async (_, _) => await ShowAssignMachineDialogAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode);
        machinesToolbar.Controls.Add(_btnMachineListRefresh);
        machinesToolbar.Controls.Add(_btnMachineListCollapse);
        machinesToolbar.Controls.Add(_btnAddCustomer);
        machinesToolbar.Controls.Add(_btnAssignMachine);
        // 14×14 images with 32-bit colour; index meanings are set by the order of the Add calls
        // below.
        var machinesStatusImages = new ImageList
        {
            ImageSize = new Size(14, 14),
            ColorDepth = ColorDepth.Depth32Bit,
        };
        // The images are added in the order online, offline, then blank. Tree leaves rely on index
        // 0 for online and 1 for offline; folders use the blank 2, since a node without an image
        // would show the tree's default, index 0.
        using (var onBmp = ViewerIcons.CreateMachineListStatusIcon(12, true))
            machinesStatusImages.Images.Add(new Bitmap(onBmp));
        using (var offBmp = ViewerIcons.CreateMachineListStatusIcon(12, false))
            machinesStatusImages.Images.Add(new Bitmap(offBmp));
        machinesStatusImages.Images.Add(new Bitmap(14, 14));
        _treeMachines.Dock = DockStyle.Fill;
        _treeMachines.BorderStyle = BorderStyle.FixedSingle;
        // HideSelection off keeps the selected machine highlighted while focus is in the partner
        // field or the toolbar.
        _treeMachines.HideSelection = false;
        _treeMachines.FullRowSelect = true;
        _treeMachines.ShowLines = true;
        _treeMachines.ShowPlusMinus = true;
        _treeMachines.ImageList = machinesStatusImages;
        _treeMachines.BackColor = Color.White;
        _treeMachines.Font = ViewerTheme.CreateGroupsPanelTreeFont();
        _treeMachines.RightToLeft = RightToLeft.No;
        _treeMachines.AfterSelect += MachineTreeAfterSelect;
        // A double-click sends a permission request; it does not open the password dialog.
        _treeMachines.NodeMouseDoubleClick += async (_, e) => await MachineTreeDoubleClickAsync(e);
        _treeMachines.MouseDown += MachineTreeMouseDown;
        // Items are told apart by their Tag strings. MachineTreeContextOpening matches those
        // strings to enable, disable and relabel the items before the menu appears.
        var contextMenu = new ContextMenuStrip { ShowImageMargin = false };
        var miRequest = new ToolStripMenuItem("İstek gönder") { Tag = "connect_request" };
        miRequest.Click += async (_, _) => await RequestFromContextMenuAsync();
        var miConnectSecure = new ToolStripMenuItem("Şifreli bağlan") { Tag = "connect_secure" };
        miConnectSecure.Click += async (_, _) => await ConnectSecureFromContextMenuAsync();
        var miAssign = new ToolStripMenuItem("Gruba ata") { Tag = "assign" };
        miAssign.Click += async (_, _) => await ShowAssignMachineDialogAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode);
        var miFriendlyName = new ToolStripMenuItem("Görünen ad…") { Tag = "friendlyName" };
        miFriendlyName.Click += async (_, _) => await ShowSetMachineFriendlyNameDialogAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode);
        contextMenu.Items.Add(miRequest);
        contextMenu.Items.Add(miConnectSecure);
        contextMenu.Items.Add(miFriendlyName);
        contextMenu.Items.Add(miAssign);
        contextMenu.Opening += MachineTreeContextOpening;
        _treeMachines.ContextMenuStrip = contextMenu;
        // Docking is applied starting from the last-added control. The title takes the top edge,
        // then the search box, then the toolbar, and the tree, added first, fills the rest.
        rightBand.Controls.Add(_treeMachines);
        rightBand.Controls.Add(machinesToolbar);
        rightBand.Controls.Add(_txtMachineSearch);
        rightBand.Controls.Add(machinesTitle);

        _splitMain.Panel1.Controls.Add(stage);
        _splitMain.Panel2.Controls.Add(rightBand);
        // İlk gösterimde sağ liste oturum durumuna göre açılır veya daraltılır.
        Shown += (_, _) =>
        {
            try
            {
                // Posting with BeginInvoke defers the work until after Shown, when the split
                // container has its handle and final width. Before that, the splitter methods
                // return without doing anything.
                BeginInvoke(new Action(ApplyRightTreeForCurrentSession));
            }
            catch
            {
            }
        };
        // The brand item keeps its natural width; the message item further down springs to fill
        // the strip.
        _footerBrand.Spring = false;
        _footerBrand.Margin = new Padding(4, 0, 12, 0);
        // The footer shows the logo image when it can be loaded, and the text brand otherwise.
        var brandLogoFooter = ViewerBranding.TryLoadLogoScaled(22);
        if (brandLogoFooter is not null)
        {
            _footerBrand.Image = brandLogoFooter;
            _footerBrand.ImageScaling = ToolStripItemImageScaling.None;
            _footerBrand.DisplayStyle = ToolStripItemDisplayStyle.Image;
            _footerBrand.Text = "";
        }
        else
        {
            _footerBrand.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _footerBrand.Text = "RDESK";
            _footerBrand.ForeColor = ViewerTheme.TextMuted;
        }

        var buildVersion = ViewerBranding.GetAssemblyVersionDisplay();
        _footerVersion.Spring = false;
        // Without a version string the label stays empty instead of showing a bare "v".
        _footerVersion.Text = string.IsNullOrEmpty(buildVersion) ? "" : "v" + buildVersion;
        _footerVersion.ForeColor = ViewerTheme.TextMuted;
        _footerVersion.Font = new Font(ViewerTheme.UiFontFamily, 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _footerVersion.Margin = new Padding(0, 0, 8, 0);
        _footerVersion.AutoSize = true;
        _footerVersion.ToolTipText = "Sürüm " + buildVersion;

        _statusReady.Spring = false;
        _statusReady.Margin = new Padding(0, 0, 8, 0);
        _statusReady.Image = _readyDotImage;
        _statusReady.ImageAlign = ContentAlignment.MiddleLeft;
        _statusReady.Text = "Bağlantı için hazır (güvenli bağlantı)";
        _statusReady.ForeColor = ViewerTheme.ReadyGreen;
        _statusReady.Font = new Font(ViewerTheme.UiFontFamily, 9f, FontStyle.Regular, GraphicsUnit.Point);
        // A fixed 340-pixel width stops the ready text from shifting the message; _statusMessage,
        // with Spring, takes the rest of the strip.
        _statusReady.AutoSize = false;
        _statusReady.Width = 340;

        _statusMessage.Spring = true;
        _statusMessage.TextAlign = ContentAlignment.MiddleLeft;
        _statusMessage.ForeColor = ViewerTheme.TextDark;

        _status.Items.Add(_footerBrand);
        _status.Items.Add(_footerVersion);
        _status.Items.Add(_statusReady);
        _status.Items.Add(_statusMessage);
        _status.Dock = DockStyle.Bottom;
        _status.BackColor = ViewerTheme.FooterBar;
        _status.SizingGrip = false;
        _status.ShowItemToolTips = true;
        _status.Padding = new Padding(12, 4, 12, 4);

        // Given this Add order, the status strip is docked at the bottom first and the top bar at
        // the top, and the split container fills what remains between them.
        Controls.Add(_splitMain);
        Controls.Add(_topBar);
        Controls.Add(_status);
        FormClosing += OnMainFormFormClosing;

        UpdateLocalIdDisplay();
        // Saving here persists a number that was just generated, so the next start shows the same
        // ID.
        ViewerConnectionSettings.SaveLocalSessionDigits(_localSessionDigits);
        ApplyIdleReadyStatus();
        // Second Shown handler; it removes itself and starts the embedded local share once.
        Shown += OnFirstShownStartEmbeddedLocalShare;
    }

    /// <summary>
    /// Keeps the saved number when it normalises to six or more characters. A missing value, an
    /// empty one or a shorter one is replaced by a new random nine-digit number, which the
    /// constructor then saves.
    /// </summary>
    private static string LoadOrCreateLocalSessionDigits()
    {
        var saved = ViewerConnectionSettings.LocalSessionDigits;
        if (!string.IsNullOrWhiteSpace(saved))
        {
            var normalized = ViewerHubClient.NormalizeSessionId(saved);
            if (normalized.Length >= 6)
                return normalized;
        }
        return NewRandomSessionDigits();
    }

    /// <summary>
    /// Draws a uniform nine-digit number from the system's cryptographic random generator.
    /// Rejection sampling avoids the bias a plain modulo would give.
    /// </summary>
    private static string NewRandomSessionDigits()
    {
        const uint min = 100000000u;
        const uint range = 999999999u - min;
        // limit is the largest multiple of range that fits in a uint. Here range = 899,999,999 and
        // uint.MaxValue = 4,294,967,295, so limit = 4 × 899,999,999 = 3,599,999,996. Draws at or
        // above it (about 16% of them) are redrawn, so each remainder of v % range is equally
        // likely.
        var limit = uint.MaxValue - uint.MaxValue % range;
        var buf = new byte[4];
        uint v;
        using (var rng = RandomNumberGenerator.Create())
        {
            do
            {
                rng.GetBytes(buf);
                v = BitConverter.ToUInt32(buf, 0);
            } while (v >= limit);
        }

        // min plus a remainder of at most 899,999,998 gives 100,000,000..999,999,998, so the
        // result always has nine digits.
        return (min + v % range).ToString();
    }

    /// <summary>
    /// Raises the attach flag and redraws the header, so it shows the signing-in label.
    /// InitialSessionChromeNoSavedToken below clears the flag and redraws the header as signed out.
    /// </summary>
    internal void PrepAutoLoginFromSavedCredentials()
    {
        _leanApiAttachInProgress = true;
        UpdateSessionHeaderChrome();
    }

    internal void InitialSessionChromeNoSavedToken()
    {
        _leanApiAttachInProgress = false;
        UpdateSessionHeaderChrome();
    }

    /// <summary>
    /// Defers sign-in until the form is shown. The handler removes itself on the first Shown, so it
    /// runs once, and starts RunAttachLeanApiSafeAsync without awaiting it. An empty token or base
    /// URL leaves the form signed out.
    /// </summary>
    public void BeginLeanApiAfterFirstShown(string jwtToken, string apiBaseUrl, string displayEmail)
    {
        if (string.IsNullOrWhiteSpace(jwtToken) || string.IsNullOrWhiteSpace(apiBaseUrl))
            return;
        EventHandler? onShown = null;
        onShown = (_, _) =>
        {
            Shown -= onShown;
            _ = RunAttachLeanApiSafeAsync(jwtToken, apiBaseUrl, displayEmail);
        };
        Shown += onShown;
    }

    /// <summary>
    /// Wraps AttachLeanApiAsync so a failed sign-in cannot crash the form. The flag is raised for
    /// the header, any exception is swallowed, and the finally clears the flag and re-applies the
    /// header and list state. The finally posts to the UI thread when needed, because the awaited
    /// call uses ConfigureAwait(false) and may return on a pool thread.
    /// </summary>
    private async Task RunAttachLeanApiSafeAsync(string jwtToken, string apiBaseUrl, string displayEmail)
    {
        _leanApiAttachInProgress = true;
        if (InvokeRequired)
            BeginInvoke(new Action(UpdateSessionHeaderChrome));
        else
            UpdateSessionHeaderChrome();
        try
        {
            await AttachLeanApiAsync(jwtToken, apiBaseUrl, displayEmail).ConfigureAwait(false);
        }
        catch
        {
            // Sessiz: otomatik oturum sunucuya ulaşılmadığında veya HTML/401 dönünce form ve süreç çökmesin.
        }
        finally
        {
            _leanApiAttachInProgress = false;
            if (InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    UpdateSessionHeaderChrome();
                    ApplyRightTreeForCurrentSession();
                }));
            else
            {
                UpdateSessionHeaderChrome();
                ApplyRightTreeForCurrentSession();
            }
        }
    }

    /// <summary>
    /// Replaces any earlier server session. It drops the old token timer and client, builds a new
    /// RemoteApiClient, fills the header, enables the catalog buttons, starts the poll timer and
    /// directory hub, loads the tree, resumes presence and runs the first token check. The refresh
    /// needs _apiClient set first, and presence resume needs both _apiClient and a running host.
    /// </summary>
    private async Task AttachLeanApiAsync(string jwtToken, string apiBaseUrl, string displayEmail)
    {
        if (string.IsNullOrWhiteSpace(jwtToken) || string.IsNullOrWhiteSpace(apiBaseUrl))
            return;
        _sessionValidTimer?.Stop();
        _sessionValidTimer?.Dispose();
        _sessionValidTimer = null;

        _apiClient?.Dispose();
        _apiClient = new RemoteApiClient(apiBaseUrl.TrimEnd('/'), jwtToken);
        if (InvokeRequired)
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                    return;
                var u = (displayEmail ?? "").Trim();
                var comp = (RemoteApiClient.TryGetCompanyLegalNameFromJwt(jwtToken) ?? "").Trim();
                if (comp.Length == 0)
                    _lblApiUser.Text = u;
                else if (u.Length == 0)
                    _lblApiUser.Text = comp;
                else
                    _lblApiUser.Text = u + "  ·  " + comp;
                _lblApiUser.Visible = true;
            }));
        else
        {
            var u = (displayEmail ?? "").Trim();
            var comp = (RemoteApiClient.TryGetCompanyLegalNameFromJwt(jwtToken) ?? "").Trim();
            if (comp.Length == 0)
                _lblApiUser.Text = u;
            else if (u.Length == 0)
                _lblApiUser.Text = comp;
            else
                _lblApiUser.Text = u + "  ·  " + comp;
            _lblApiUser.Visible = true;
        }

        if (InvokeRequired)
            BeginInvoke(new Action(ApplyLeanCatalogButtonsState));
        else
            ApplyLeanCatalogButtonsState();

        _machineDirectoryRefreshTimer?.Stop();
        _machineDirectoryRefreshTimer?.Dispose();
        // Created before this method's first await, so on the thread that called in; any earlier
        // poll timer is disposed first.
        _machineDirectoryRefreshTimer = new System.Windows.Forms.Timer { Interval = 90_000 };
        // Each tick starts a refresh without awaiting it; RefreshMachineDirectoryAsync swallows
        // its own errors.
        _machineDirectoryRefreshTimer.Tick += (_, _) => _ = RefreshMachineDirectoryAsync().ConfigureAwait(false);
        _machineDirectoryRefreshTimer.Start();
        // The hub is connected before the first load, so a change made while the initial tree is
        // fetched still raises MachineDirectoryChanged and a further refresh.
        await StartMachineDirectoryHubAsync(apiBaseUrl.TrimEnd('/'), jwtToken).ConfigureAwait(false);
        await RefreshMachineDirectoryAsync().ConfigureAwait(false);
        if (InvokeRequired)
            BeginInvoke(new Action(() =>
            {
                // Presence heartbeats need the JWT, so a local share started before sign-in begins
                // reporting only from here.
                TryResumeEmbeddedPresenceAfterLogin();
                UpdateSessionHeaderChrome();
            }));
        else
        {
            TryResumeEmbeddedPresenceAfterLogin();
            UpdateSessionHeaderChrome();
        }
        // The first token check runs now instead of waiting a minute for the timer.
        _ = CheckAuthSessionOnTimerAsync();
        // The awaits above may have left the UI thread, and a WinForms timer only ticks on the
        // thread that started it, so the timer is started there.
        BeginInvoke(new Action(() =>
        {
            _sessionValidTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _sessionValidTimer.Tick += (_, _) => _ = CheckAuthSessionOnTimerAsync().ConfigureAwait(false);
            _sessionValidTimer.Start();
        }));
    }

    /// <summary>
    /// Clears the field before disposing, so code reading _machineDirectoryHub meanwhile sees null.
    /// Dispose errors are ignored.
    /// </summary>
    private async Task StopMachineDirectoryHubAsync()
    {
        var h = _machineDirectoryHub;
        _machineDirectoryHub = null;
        if (h is not null)
        {
            try
            {
                await h.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Each call first disposes any previous connection. The access token is the JWT captured at
    /// call time, so a new sign-in needs a new connection. All three transports are allowed, so the
    /// client can fall back from WebSockets to Server-Sent Events or long polling.
    /// </summary>
    private async Task StartMachineDirectoryHubAsync(string apiBaseUrl, string jwt)
    {
        await StopMachineDirectoryHubAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(jwt))
            return;
        var hubUrl = apiBaseUrl.TrimEnd('/') + "/machineDirectoryHub";
        var conn = new HubConnectionBuilder()
            .WithUrl(hubUrl, o =>
            {
                o.AccessTokenProvider = () => Task.FromResult<string?>(jwt);
                // The factory returns a fresh handler for each connection: the connection disposes
                // its handler when it stops, and a reconnect with a disposed one never gets through.
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
            })
            .WithAutomaticReconnect(new ViewerSignalRReconnectPolicy())
            .Build();
        // After an automatic reconnect the list is reloaded, because notifications sent while the
        // connection was down were not received.
        conn.Reconnected += _ =>
        {
            if (!IsDisposed)
            {
                try
                {
                    // The handler runs on a SignalR thread. BeginInvoke runs the refresh on the UI
                    // thread without awaiting the returned task, and a BeginInvoke that fails once
                    // the handle is gone is ignored.
                    BeginInvoke(new Func<Task?>(() => RefreshMachineDirectoryAsync()));
                }
                catch
                {
                }
            }

            return Task.CompletedTask;
        };
        // The server's change notice carries no data; the client reacts by reloading the whole
        // tree.
        conn.On("MachineDirectoryChanged", () =>
        {
            if (IsDisposed)
                return;
            try
            {
                BeginInvoke(new Func<Task?>(() => RefreshMachineDirectoryAsync()));
            }
            catch
            {
            }
        });
        // The field is set only after a successful start. On failure the connection is disposed
        // and the 90-second poll keeps the list current.
        try
        {
            await conn.StartAsync().ConfigureAwait(false);
            _machineDirectoryHub = conn;
        }
        catch
        {
            try
            {
                await conn.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Removes a session window from the list; List.Remove does nothing for a form that is not in
    /// it. The status then reflects the remaining count.
    /// </summary>
    internal void UnregisterRemoteSession(RemoteDesktopForm form)
    {
        _openRemoteForms.Remove(form);
        RefreshOpenSessionStatus();
    }

    /// <summary>
    /// Ana pencereyi gösterir, küçültülmüşse normale döndürür ve öne getirir.
    /// </summary>
    internal void OpenHomeForNewConnection()
    {
        // Shows and restores the window and activates it. Toggling TopMost on and off lifts it
        // above other windows without leaving it topmost, and SetForegroundWindow then asks for
        // foreground focus. Focus ends in the partner field, ready for a new number.
        void Act()
        {
            if (IsDisposed)
                return;
            Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
            try
            {
                TopMost = true;
                TopMost = false;
            }
            catch
            {
            }

            Focus();
            _txtPartnerSession?.Focus();
            SetForegroundWindow(Handle);
        }

        if (IsDisposed)
            return;
        // Runs Act directly on the UI thread, or posts it there when called from another thread.
        if (InvokeRequired)
            { BeginInvoke(new Action(Act)); }
        else
            Act();
    }

    /// <summary>
    /// Appends the host's capture pipeline label while the local share runs. For example, "1 uzak
    /// oturum açık…" with label "X" becomes "1 uzak oturum açık… · Ekran: X". An empty text gives
    /// just "Ekran: X", and an empty label shows as "—".
    /// </summary>
    private void SetStatusMessageWithLocalCaptureLabel(string text)
    {
        if (_localShareHostRunning
            && _embeddedShareHost is { } liveHost)
        {
            var captureLabel = liveHost.CapturePipelineLabel;
            if (string.IsNullOrEmpty(captureLabel))
                captureLabel = "—";
            text = string.IsNullOrEmpty(text)
                ? $"Ekran: {captureLabel}"
                : $"{text} · Ekran: {captureLabel}";
        }

        if (_statusMessage is not null && !_statusMessage.IsDisposed)
            _statusMessage.Text = text;
    }

    /// <summary>Tanılama: son yakalama motoru ekranda (yerel paylaşım çalışırken).</summary>
    private void StartLocalShareCaptureLabelTimer()
    {
        // The timer is created on first use. StopLocalShareCaptureLabelTimer disposes it and
        // clears the field, so the next start creates a fresh one.
        if (IsDisposed)
            return;
        if (_localShareCaptureLabelTimer is null)
        {
            _localShareCaptureLabelTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _localShareCaptureLabelTimer.Tick += OnLocalShareCaptureLabelTick;
        }

        _localShareCaptureLabelTimer.Start();
    }

    private void StopLocalShareCaptureLabelTimer()
    {
        if (_localShareCaptureLabelTimer is not { } t)
            return;
        t.Stop();
        t.Tick -= OnLocalShareCaptureLabelTick;
        t.Dispose();
        _localShareCaptureLabelTimer = null;
    }

    private void OnLocalShareCaptureLabelTick(object? sender, EventArgs e)
    {
        // On the first tick after the share stops or the form is disposed, the timer stops itself.
        if (IsDisposed || !_localShareHostRunning || _embeddedShareHost is null)
        {
            StopLocalShareCaptureLabelTimer();
            return;
        }

        // A busy or error text hides the ready indicator and stays until the next idle status.
        if (!_statusReady.Available)
            return;

        // Rewriting the idle or session text re-reads CapturePipelineLabel, so the "Ekran:" suffix
        // is refreshed every 500 ms.
        if (_openRemoteForms.Count == 0)
            ApplyIdleReadyStatus();
        else
            RefreshOpenSessionStatus();
    }

    /// <summary>
    /// Shows the ready dot together with either the local-share hint or an empty message. Both go
    /// through the capture-label suffix while sharing.
    /// </summary>
    private void ApplyIdleReadyStatus()
    {
        _statusReady.Visible = true;
        var localHint = _localShareHostRunning
            ? "Yerel paylaşım: sunucuya ID ile kayıtlı — soldaki oturum numarası bu bilgisayarı paylaşır (ayrı ajan yok)."
            : "";
        SetStatusMessageWithLocalCaptureLabel(localHint);
    }

    /// <summary>
    /// Falls back to the idle text when no windows are open. Otherwise it shows the count, for
    /// example "3 uzak oturum açık — …", and appends the local-share note while the host runs.
    /// </summary>
    private void RefreshOpenSessionStatus()
    {
        int n = _openRemoteForms.Count;
        if (n == 0)
        {
            ApplyIdleReadyStatus();
            return;
        }

        _statusReady.Visible = true;
        var baseMsg = n == 1
            ? "1 uzak oturum açık — yeni bağlantı da kurabilirsiniz."
            : $"{n} uzak oturum açık — yeni bağlantı da kurabilirsiniz.";
        var text = _localShareHostRunning
            ? baseMsg + " Yerel paylaşım da açık (solda ID)."
            : baseMsg;
        SetStatusMessageWithLocalCaptureLabel(text);
    }

    /// <summary>
    /// Hiding the ready dot marks the message as a busy or error text. OnLocalShareCaptureLabelTick
    /// then leaves it alone until an idle or session status shows the dot again.
    /// </summary>
    private void SetBusyStatus(string message)
    {
        _statusReady.Visible = false;
        _statusMessage.Text = message;
    }

    /// <summary>
    /// Same busy rule as SetBusyStatus, with a fixed "connecting" text.
    /// </summary>
    private void SetConnectingStatus()
    {
        _statusReady.Visible = false;
        _statusMessage.Text = "Bağlanıyor…";
    }

    /// <summary>
    /// An empty number shows a dash; otherwise the digits are grouped by
    /// ViewerSessionFormatter.FormatSpaced.
    /// </summary>
    private void UpdateLocalIdDisplay()
    {
        _lblLocalIdBig.Text = _localSessionDigits.Length == 0
            ? "—"
            : ViewerSessionFormatter.FormatSpaced(_localSessionDigits);
    }

    /// <summary>
    /// Persists the new number and restarts the embedded share so the host registers under it. The
    /// restart is not awaited and queues behind _embeddedStartGate.
    /// </summary>
    private void GenerateNewLocalSessionId()
    {
        _localSessionDigits = NewRandomSessionDigits();
        UpdateLocalIdDisplay();
        ViewerConnectionSettings.SaveLocalSessionDigits(_localSessionDigits);
        SetBusyStatus("Yeni ID uygulandı — bu bilgisayar aynı rakamlarla paylaşıma kaydolur.");
        _ = RestartEmbeddedLocalShareAfterNewIdAsync();
    }

    /// <summary>
    /// Copies the spaced form of the number. Clipboard.SetText can throw when another process holds
    /// the clipboard, and that error is shown in the status.
    /// </summary>
    private void CopySessionIdToClipboard()
    {
        var digits = ViewerHubClient.NormalizeSessionId(_localSessionDigits);
        if (digits.Length == 0)
        {
            SetBusyStatus("Önce Yeni ID’ye basın.");
            return;
        }

        try
        {
            Clipboard.SetText(ViewerSessionFormatter.FormatSpaced(digits));
            SetBusyStatus("Oturum ID panoya kopyalandı.");
        }
        catch (Exception ex)
        {
            SetBusyStatus("Panoya kopyalanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Enter is swallowed here and starts the connect flow only while the button is enabled. A
    /// connect in progress, which disables the button, is therefore not started twice from the
    /// keyboard.
    /// </summary>
    private void PartnerSessionIdTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode is not Keys.Return)
            return;
        e.SuppressKeyPress = true;
        e.Handled = true;
        if (_btnConnect.Enabled)
            _ = ConnectWithPasswordDialogAsync();
    }

    /// <summary>
    /// Passes the attach state, the sign-in state, the last e-mail and the company from the current
    /// JWT, plus two callbacks: login (OpenLoginFromConnectionSettings) and logout
    /// (EndLeanServerSession). Both callbacks close the dialog with OK themselves, so the code
    /// after ShowDialog also runs after a login or logout.
    /// </summary>
    private void OpenConnectionSettings()
    {
        var email = (ViewerConnectionSettings.LastEmail ?? "").Trim();
        var company = _apiClient is not null
            ? RemoteApiClient.TryGetCompanyLegalNameFromJwt(_apiClient.JwtToken)
            : null;
        using var dlg = new ConnectionSettingsForm(
            _leanApiAttachInProgress,
            _apiClient is not null,
            email.Length > 0 ? email : null,
            company,
            f => OpenLoginFromConnectionSettings(f),
            f => EndLeanServerSession(f));
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        ConnectionSettingsForm.TakePendingAppRestart();
        // The local access password and AllowAccessPasswordForIncoming are read only at
        // StartAsync, so a policy change needs a host restart to take effect.
        if (dlg.HostedAccessPasswordPolicyChanged)
            _ = RestartEmbeddedLocalShareAfterNewIdAsync();
    }

    /// <summary>
    /// Asks the hub first whether the partner is online and allows a password prompt. If not, it
    /// goes straight to a permission request. If so, it shows ViewerConnectDialog, whose verifier
    /// checks the typed secret with the hub before the dialog closes, and then connects with that
    /// secret or by request only, as the user chose.
    /// </summary>
    private async Task ConnectWithPasswordDialogAsync()
    {
        var partnerSid = ViewerHubClient.NormalizeSessionId(_txtPartnerSession.Text);
        // Connecting to this computer's own number is refused with a warning before any server
        // call.
        if (partnerSid.Length > 0 && _localSessionDigits.Length > 0
            && partnerSid == ViewerHubClient.NormalizeSessionId(_localSessionDigits))
        {
            MessageBox.Show(
                this,
                "Kendi oturum numaranıza bağlanamazsınız. Uzak bilgisayarın numarasını girin.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Fewer than six characters after normalisation only sets a status hint.
        if (partnerSid.Length < 6)
        {
            SetBusyStatus("Karşı oturum ID girin.");
            return;
        }

        // An empty saved hub URL falls back to LeanDeploymentDefaults.DefaultServerBaseUrl; an
        // empty result from NormalizeHubUrl means the address is unusable.
        var urlRaw = (ViewerConnectionSettings.DefaultHubUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(urlRaw))
            urlRaw = LeanDeploymentDefaults.DefaultServerBaseUrl;
        var hub = ViewerHubClient.NormalizeHubUrl(urlRaw);
        if (hub.Length == 0)
        {
            SetBusyStatus("Sunucu adresi girin (üst çubuk: Bağlantı ayarları).");
            return;
        }

        SetBusyStatus("Bağlantı bilgisi alınıyor…");
        // The button is disabled during the preview so a second click or Enter cannot start a
        // parallel preview. It is re-enabled only while the form is visible.
        _btnConnect.Enabled = false;
        bool needPrompt;
        try
        {
            var preview = await ViewerHubClient.PreviewRemoteSessionConnectAsync(
                    hub,
                    partnerSid,
                     MachineIdentity.GetOrCreateStableKey("Viewer"),
                    _apiClient?.JwtToken)
                .ConfigureAwait(true);
            // A null preview or an offline partner also sends the flow down the request-only path.
            needPrompt = preview is { Online: true, AllowAccessPasswordPrompt: true };
        }
        finally
        {
            if (Visible)
                _btnConnect.Enabled = true;
        }

        if (!needPrompt)
        {
            await ConnectWithSecretAsync(null, requestPermissionOnly: true).ConfigureAwait(true);
            return;
        }

        // Replaces the "fetching connection info" text with the idle or open-session status before
        // the modal dialog appears.
        ApplyIdleReadyStatus();
        RefreshOpenSessionStatus();
        using var dlg = new ViewerConnectDialog(
            showAccessPasswordField: true,
            verifyBeforeConnectWithPassword: async t => await ViewerHubClient.VerifyRemoteAccessSecretAsync(
                    hub,
                    partnerSid,
                    t,
                     MachineIdentity.GetOrCreateStableKey("Viewer"),
                    _apiClient?.JwtToken)
                .ConfigureAwait(true));
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            ApplyIdleReadyStatus();
            RefreshOpenSessionStatus();
            return;
        }

        // With RequestPermissionOnly, any typed secret is dropped and a null secret is passed.
        await ConnectWithSecretAsync(
                dlg.RequestPermissionOnly ? null : dlg.EnteredSecret,
                requestPermissionOnly: dlg.RequestPermissionOnly)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Shared end point of the outgoing paths. It reads the partner number from the text box, not
    /// from a parameter, so callers fill the box first. On success the connected ViewerHubClient
    /// passes to a new RemoteDesktopForm; on rejection or an exception it is disposed here.
    /// </summary>
    private async Task ConnectWithSecretAsync(string? connectionSecret, bool requestPermissionOnly = false)
    {
        var urlRaw = (ViewerConnectionSettings.DefaultHubUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(urlRaw))
            urlRaw = LeanDeploymentDefaults.DefaultServerBaseUrl;
        var hub = ViewerHubClient.NormalizeHubUrl(urlRaw);
        if (hub.Length == 0)
        {
            SetBusyStatus("Sunucu adresi girin (üst çubuk: Bağlantı ayarları).");
            return;
        }

        var sid = ViewerHubClient.NormalizeSessionId(_txtPartnerSession.Text);
        if (sid.Length == 0)
        {
            SetBusyStatus("Karşı oturum ID girin.");
            return;
        }

        // A null secret becomes an empty string, and surrounding spaces are removed.
        var sec = (connectionSecret ?? "").Trim();
        _btnConnect.Enabled = false;
        SetConnectingStatus();
        var client = new ViewerHubClient();
        try
        {
            var jwtForConnect = _apiClient?.JwtToken;
            // Sends the viewer label, this computer's stable "Viewer" key, the JWT when signed in,
            // and the request-only flag.
            var ok = await client
                .ConnectAsync(hub, sid, sec, ViewerConnectionSettings.GetViewerLabelForConnection(),
                    MachineIdentity.GetOrCreateStableKey("Viewer"), jwtForConnect, requestPermissionOnly)
                .ConfigureAwait(true);
            // A false result means the hub refused; the client is disposed and no window opens.
            if (!ok)
            {
                await client.DisposeAsync().ConfigureAwait(true);
                SetBusyStatus("Reddedildi (gizli anahtar veya sunucu).");
                return;
            }

            // asked records whether a non-empty JWT existed at connect time. It is passed to the
            // window together with the API base derived from the hub URL.
            var asked = _apiClient is not null && !string.IsNullOrWhiteSpace(_apiClient.JwtToken);
            var apiBase = ViewerHubClient.HubUrlToApiBase(hub);
            var form = new RemoteDesktopForm(
                this,
                client,
                sid,
                client.RegisteredViewerDisplayName,
                asked,
                apiBase,
                jwtForConnect);
            // The window is tracked before it is shown, so the status count includes it at once.
            _openRemoteForms.Add(form);
            form.Show();
            RefreshOpenSessionStatus();
        }
        catch (Exception ex)
        {
            await client.DisposeAsync().ConfigureAwait(true);
            SetBusyStatus("Hata: " + ex.Message);
        }
        finally
        {
            if (Visible)
                _btnConnect.Enabled = true;
        }
    }

    /// <summary>
    /// Works on a snapshot so the list may change while windows close; the list is cleared
    /// afterwards either way.
    /// </summary>
    private void CloseAllRemoteSessions()
    {
        foreach (var f in _openRemoteForms.ToArray())
        {
            if (!f.IsDisposed)
                f.Close();
        }

        _openRemoteForms.Clear();
    }

    /// <summary>Sunucu oturumu varsa makine listesi açılır, yoksa daraltılır.</summary>
    private void ApplyRightTreeForCurrentSession()
    {
        // This method can be posted with BeginInvoke while the form is closing, hence the disposed
        // checks.
        if (IsDisposed || _splitMain.IsDisposed)
            return;
        if (_apiClient is not null)
        {
            // Makine listesi oturum açıkken her zaman hazır olsun; «Daralt» ile isteyen küçültür.
            ExpandMachineListPanel();
            return;
        }

        CollapseMachineListPanel();
    }

    /// <summary>
    /// Sets the left panel width to FixedSplitterPanel1Distance, capped at client width minus
    /// splitter width. It does nothing before the handle exists, and exceptions from setting the
    /// distance are ignored.
    /// </summary>
    private void ApplyFixedSplitterDistance()
    {
        if (_splitMain.IsDisposed || !_splitMain.IsHandleCreated)
            return;
        try
        {
            var rw = _splitMain.ClientRectangle.Width;
            var sw = _splitMain.SplitterWidth;
            // A container no wider than its splitter has no room to place it.
            if (rw <= sw)
                return;
            var max = rw - sw;
            _splitMain.SplitterDistance = CompatMath.Clamp(FixedSplitterPanel1Distance, 0, max);
        }
        catch
        {
        }
    }

    /// <summary>Liste daraltılmışken boyut değişince ayırıcı sağ kenarda tutulur.</summary>
    private void SplitMainOnResizeKeepCollapsed(object? sender, EventArgs e)
    {
        // Because Panel1 is the fixed panel, a wider window would otherwise widen Panel2 and
        // reveal the list. Pushing the distance to width minus splitter keeps the list at zero
        // width; at 1400 pixels with a 5-pixel splitter the distance becomes 1395.
        if (!_machineListCollapsed || _splitMain.IsDisposed || !_splitMain.IsHandleCreated)
            return;
        try
        {
            var rw = _splitMain.ClientRectangle.Width;
            var sw = _splitMain.SplitterWidth;
            if (rw <= sw) return;
            _splitMain.SplitterDistance = rw - sw;
        }
        catch
        {
        }
    }

    private void CollapseMachineListPanel()
    {
        // The flag is set before the splitter moves, so a later resize keeps the list collapsed
        // even when the handle does not exist yet.
        _machineListCollapsed = true;
        try
        {
            if (!_splitMain.IsDisposed && _splitMain.IsHandleCreated)
            {
                var rw = _splitMain.ClientRectangle.Width;
                var sw = _splitMain.SplitterWidth;
                if (rw > sw)
                    _splitMain.SplitterDistance = rw - sw;
            }
        }
        catch
        {
        }

        // The header toggle for re-expanding appears only while signed in.
        _btnToggleMachineListWhenCollapsed.Visible = _apiClient is not null;
    }

    /// <summary>
    /// Clears the collapsed flag, hides the header toggle and restores the fixed splitter distance.
    /// </summary>
    private void ExpandMachineListPanel()
    {
        _machineListCollapsed = false;
        _btnToggleMachineListWhenCollapsed.Visible = false;
        ApplyFixedSplitterDistance();
    }

    /// <summary>Bağlantı ayarlarından giriş penceresini açar; giriş başarılıysa sunucu oturumu başlatılır.</summary>
    private void OpenLoginFromConnectionSettings(Form f)
    {
        // Does nothing while an attach is running or when already signed in.
        if (_leanApiAttachInProgress)
            return;

        if (_apiClient is not null)
            return;

        using var login = new ViewerLoginForm();
        if (login.ShowDialog(f) != DialogResult.OK)
            return;
        // A login dialog that returns OK without a token or base URL does nothing further.
        if (string.IsNullOrWhiteSpace(login.JwtToken)
            || string.IsNullOrWhiteSpace(login.ApiBaseUrl))
        {
            return;
        }

        // Closing the settings dialog with OK lets OpenConnectionSettings carry on. The attach
        // reads the token, API base and e-mail back from ViewerConnectionSettings rather than from
        // the login form's properties.
        f.DialogResult = DialogResult.OK;
        f.Close();
        _ = RunAttachLeanApiSafeAsync(
            ViewerConnectionSettings.SavedJwtToken.Trim(),
            ViewerConnectionSettings.SavedApiBaseUrl.TrimEnd('/'),
            ViewerConnectionSettings.LastEmail ?? "");
    }

    /// <summary>Üst çubuktaki oturum etiketini ve ipucunu günceller.</summary>
    private void UpdateSessionHeaderChrome()
    {
        if (IsDisposed || _lblApiUser.IsDisposed)
            return;
        // Attaching: shows the placeholder label and a connecting tooltip.
        if (_leanApiAttachInProgress) {
            _lblApiUser.Text = "Oturum açılıyor…";
            _lblApiUser.Visible = true;
            _sessionToolTip.SetToolTip(_lblApiUser, "Sunucu hesabı bağlanıyor…");
            return;
        }

        // Signed in: keeps the user text set by AttachLeanApiAsync and only sets the tooltip when
        // real text is present.
        if (_apiClient is not null)
        {
            if (!string.IsNullOrWhiteSpace(_lblApiUser.Text) && _lblApiUser.Text != "Oturum açılıyor…")
                _sessionToolTip.SetToolTip(_lblApiUser, "Giriş/çıkış: Bağlantı ayarları → Profil");
            return;
        }

        // Signed out: clears a leftover placeholder and hides the label.
        if (_lblApiUser.Text == "Oturum açılıyor…")
            _lblApiUser.Text = "";
        _sessionToolTip.SetToolTip(_lblApiUser, "Oturum: giriş / çıkış «Bağlantı ayarları» → Profil");
        _lblApiUser.Visible = false;
    }

    /// <summary>
    /// Asks for confirmation before tearing the session down. The owner is the settings dialog when
    /// one is given, so the question appears over it. The current header text, which may include
    /// the company name, goes into the log line.
    /// </summary>
    private void EndLeanServerSession(Form? closeChildDialog = null)
    {
        if (_apiClient is null)
            return;
        var priorEmail = _lblApiUser.Text ?? "";
        // The path is built only to be quoted in the confirmation text.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteTix",
            "viewer-session.log");
        var owner = closeChildDialog ?? this;
        if (MessageBox.Show(
                owner,
                "Oturumu sonlandırmak, sunucu tarafındaki hesabınızın bu uygulamadaki oturumunu siler. Grup / makine listesi ve buna bağlı yönetim ekranları kapanır; açık kalan uzak pencereler de kapanır. " +
                "Sunucu adresi ve (varsa) kayıtlı e-posta, bir sonraki «Giriş» için yerelde kalabilir. " +
                "Yalnız ID ile uzak bilgisayara veya kendi paylaşım numaranızla bağlanmaya devam edebilirsiniz.\n\n" +
                "Oturum sonlandırma olayı aşağıdaki dosyaya satır olarak yazılır:\n" + logPath + "\n\n" +
                "Devam edilsin mi?",
                "Oturumu kapat",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        TeardownLeanServerConnectionCore(
            "Oturum sonlandırıldı. Üst çubuk kullanıcı alanı: " + priorEmail,
            closeChildDialog);
    }

    /// <summary>Otomatik doğrulama: hub reddi, kullanıcı pasif, firma iptal — JWT geçersiz veya yönetici durumu değişti.</summary>
    private void LogoutDueToServerRevocation()
    {
        // Runs on the UI thread from CheckAuthSessionOnTimerAsync after the server reports the
        // token revoked or denied. A second call after sign-out returns here, because _apiClient
        // is already null.
        if (_apiClient is null)
            return;
        MessageBox.Show(
            this,
            "Hesabınız veya firma kaydınız sunucu tarafında etkin değil; oturum kapatıldı. Bunun bir hata olduğunu düşünüyorsanız yöneticinizle iletişime geçin.",
            "Oturum sonlandı",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        TeardownLeanServerConnectionCore(
            "Oturum sunucu tarafından geçersiz (hesap veya firma etkin değil).",
            null);
    }

    /// <summary>
    /// Takes down the server session in a fixed order: log, close remote windows, forget the saved
    /// JWT, disable catalog buttons, stop both timers, dispose the hub and the client, stop
    /// presence, then empty the tree and header. A child dialog passed in is closed with OK at the
    /// end.
    /// </summary>
    private void TeardownLeanServerConnectionCore(string logLine, Form? closeChildDialog)
    {
        ViewerSessionLog.Append(logLine);
        CloseAllRemoteSessions();
        // Clearing the saved token means the next start has no token to sign in with
        // automatically.
        ViewerConnectionSettings.SaveJwtToken(null);
        _btnAddCustomer.Enabled = false;
        _btnAssignMachine.Enabled = false;
        _sessionValidTimer?.Stop();
        _sessionValidTimer?.Dispose();
        _sessionValidTimer = null;
        _machineDirectoryRefreshTimer?.Stop();
        _machineDirectoryRefreshTimer?.Dispose();
        _machineDirectoryRefreshTimer = null;
        // Blocks until the hub connection is disposed, so no MachineDirectoryChanged refresh runs
        // after _apiClient is gone.
        StopMachineDirectoryHubAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        _apiClient?.Dispose();
        _apiClient = null;
        // Called after _apiClient is null; it stops presence heartbeats, which need the JWT.
        OnApiClientCleared();
        if (!_lblApiUser.IsDisposed)
        {
            _lblApiUser.Text = "";
            _lblApiUser.Visible = false;
        }

        // Clearing the cache and rebuilding leaves the tree and the floating list empty.
        _machineFolderCache.Clear();
        if (_treeMachines is not null && !_treeMachines.IsDisposed)
            RebuildMachineTreeFromCache();
        PushFoldersToFloatingMachineList();
        ApplyLeanCatalogButtonsState();
        if (InvokeRequired)
            BeginInvoke(new Action(() =>
            {
                UpdateSessionHeaderChrome();
                ApplyRightTreeForCurrentSession();
            }));
        else
        {
            UpdateSessionHeaderChrome();
            ApplyRightTreeForCurrentSession();
        }

        // Closing the settings dialog with OK returns control to OpenConnectionSettings.
        if (closeChildDialog is not null && closeChildDialog.IsHandleCreated && !closeChildDialog.IsDisposed)
        {
            closeChildDialog.DialogResult = DialogResult.OK;
            closeChildDialog.Close();
        }
    }

    /// <summary>
    /// At most one check runs at a time. Only RevokedOrDenied leads to logout; other states and any
    /// exception keep the session.
    /// </summary>
    private async Task CheckAuthSessionOnTimerAsync()
    {
        if (Interlocked.CompareExchange(ref _authSessionCheckGate, 1, 0) != 0)
            return;
        // The client is read once, so a teardown during the await does not swap it out from under
        // the check.
        var client = _apiClient;
        if (client is null || IsDisposed)
        {
            Interlocked.Exchange(ref _authSessionCheckGate, 0);
            return;
        }

        // On revocation the gate stays closed until the posted logout finishes. Timer ticks in
        // between return at once instead of queuing a second logout.
        var clearGateInFinally = true;
        try
        {
            var s = await client.CheckAuthSessionAsync().ConfigureAwait(false);
            if (s != RemoteAuthSessionState.RevokedOrDenied)
                return;
            if (IsDisposed)
                return;
            clearGateInFinally = false;
            if (InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        LogoutDueToServerRevocation();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _authSessionCheckGate, 0);
                    }
                }));
            else
            {
                try
                {
                    LogoutDueToServerRevocation();
                }
                finally
                {
                    Interlocked.Exchange(ref _authSessionCheckGate, 0);
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (clearGateInFinally)
                Interlocked.Exchange(ref _authSessionCheckGate, 0);
        }
    }

    /// <summary>
    /// Loads the caller's tree from the API and parses it into folders. The cache swap, tree
    /// rebuild and floating-list update run on the UI thread. Any error is swallowed and the
    /// previous list stays.
    /// </summary>
    private async Task RefreshMachineDirectoryAsync()
    {
        if (_apiClient is null || IsDisposed)
            return;
        try
        {
            // The returned document is disposed when the try block ends; it is parsed into folders
            // before that.
            using var tree = await _apiClient.GetMyTreeAsync().ConfigureAwait(false);
            if (tree is null)
                return;
            var folders = ViewerMyTreeParser.ParseMachineFolders(tree);
            if (InvokeRequired)
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed)
                        return;
                    // The cache is replaced, the tree is rebuilt with the current search text, and
                    // the floating list gets the same folders.
                    _machineFolderCache = folders.ToList();
                    RebuildMachineTreeFromCache();
                    PushFoldersToFloatingMachineList();
                }));
            else
            {
                if (IsDisposed)
                    return;
                _machineFolderCache = folders.ToList();
                RebuildMachineTreeFromCache();
                PushFoldersToFloatingMachineList();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears and rebuilds the tree from the cache, so expansion and selection start fresh each
    /// time. BeginUpdate and EndUpdate keep the control from repainting once per node.
    /// </summary>
    private void RebuildMachineTreeFromCache()
    {
        if (_treeMachines.IsDisposed)
            return;
        var rawSearch = (_txtMachineSearch.Text ?? "").Trim();
        _treeMachines.BeginUpdate();
        _treeMachines.Nodes.Clear();
        foreach (var fold in _machineFolderCache)
        {
            // If the folder caption matches the search, all of its machines are shown. Otherwise
            // only machines whose label or digits match are shown. For example, "ofis" shows a
            // whole "Ofis" folder but only matching machines from a folder "Ev"; "591" finds
            // machines by number.
            var categoryMatches = rawSearch.Length == 0 || fold.Caption.IndexOf(rawSearch, StringComparison.CurrentCultureIgnoreCase) >= 0;
            var machinesInCategoryWhenFilterMatched = fold.Machines
                .Where(m => rawSearch.Length == 0 || m.DisplayLabel.IndexOf(rawSearch, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || m.NormalizedDigits.IndexOf(rawSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            var list = categoryMatches ? fold.Machines.ToList() : machinesInCategoryWhenFilterMatched;
            // Folders left without machines are omitted.
            if (list.Count == 0)
                continue;
            var tn = _treeMachines.Nodes.Add(fold.Caption);
            // Folder nodes use the blank image 2 so they do not show the online dot.
            tn.ImageIndex = tn.SelectedImageIndex = 2;
            foreach (var m in list)
            {
                var leaf = tn.Nodes.Add(m.DisplayLabel);
                // Online machines get image 0 and offline ones image 1, for both normal and
                // selected states.
                var imageIndex = m.Online ? 0 : 1;
                leaf.ImageIndex = imageIndex;
                leaf.SelectedImageIndex = imageIndex;
                // The tag carries the server ID, the normalised digits and the names that the
                // connect, assign and rename commands need. Folder nodes have no tag.
                leaf.Tag = new MachineTreeNodeTag(m.Id, m.NormalizedDigits, m.DisplayLabel, m.FriendlyName);
            }

            // Only the folder IsMyConnectionsFolder recognises is expanded after a rebuild.
            if (ViewerMyTreeParser.IsMyConnectionsFolder(fold.Caption))
                tn.Expand();
        }

        _treeMachines.EndUpdate();
    }

    /// <summary>
    /// Selecting a machine with a known number (six or more digits) copies it, spaced, into the
    /// partner field, so «Bağlantı kur» connects to it.
    /// </summary>
    private void MachineTreeAfterSelect(object? sender, TreeViewEventArgs e)
    {
        _treeContextMenuNode = e.Node;
        if (e.Node?.Tag is not MachineTreeNodeTag tag || tag.NormalizedDigits.Length < 6)
            return;
        _txtPartnerSession.Text = ViewerSessionFormatter.FormatSpaced(tag.NormalizedDigits);
    }

    private async Task MachineTreeDoubleClickAsync(TreeNodeMouseClickEventArgs e)
    {
        // A double-click sends a permission request for the double-clicked node.
        await RequestFromTreeNodeAsync(e.Node).ConfigureAwait(true);
    }

    private void MachineTreeMouseDown(object? sender, MouseEventArgs e)
    {
        // The context node goes back to the selection on every press, and AfterSelect moves it
        // along with the selection. A right-click sets it to the node under the pointer.
        _treeContextMenuNode = _treeMachines.SelectedNode;
        if (e.Button is not MouseButtons.Right)
            return;
        var node = _treeMachines.GetNodeAt(e.X, e.Y);
        _treeContextMenuNode = node;
        if (node is not null)
            _treeMachines.SelectedNode = node;
    }

    /// <summary>
    /// A non-machine node, such as a folder, cancels the menu. For machines, the two connect items
    /// are enabled and relabelled according to whether the machine has a number of six or more
    /// digits. Assign and rename need a server ID above 0.
    /// </summary>
    private void MachineTreeContextOpening(object? sender, CancelEventArgs e)
    {
        if (_treeContextMenuNode?.Tag is not MachineTreeNodeTag tag)
        {
            e.Cancel = true;
            return;
        }

        if (sender is not ContextMenuStrip cms)
            return;
        foreach (ToolStripItem raw in cms.Items)
        {
            if (raw is not ToolStripMenuItem item)
                continue;
            if (item.Tag is "connect_request" or "connect_secure")
            {
                item.Enabled = tag.NormalizedDigits.Length >= 6;
                if (tag.NormalizedDigits.Length < 6)
                    item.Text = item.Tag is "connect_secure" ? "Şifreli bağlan (oturum no yok)" : "İstek gönder (oturum no yok)";
                else
                    item.Text = item.Tag is "connect_secure" ? "Şifreli bağlan" : "İstek gönder";
            }
            else if (item.Tag is "assign")
                item.Enabled = tag.MachineId > 0;
            else if (item.Tag is "friendlyName")
                item.Enabled = tag.MachineId > 0;
        }
    }

    private async Task RequestFromContextMenuAsync()
    {
        await RequestFromTreeNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode).ConfigureAwait(true);
    }

    private async Task ConnectSecureFromContextMenuAsync()
    {
        await ConnectSecureFromTreeNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes the machine's number into the partner field, because ConnectWithSecretAsync reads it
    /// from there, and then sends a request-only connection. A machine without a number only gets a
    /// status hint.
    /// </summary>
    private async Task RequestFromTreeNodeAsync(TreeNode? node)
    {
        if (node?.Tag is not MachineTreeNodeTag tag)
            return;
        if (tag.NormalizedDigits.Length < 6)
        {
            SetBusyStatus("'" + tag.LabelForStatus + "' için kayıtlı oturum numarası yok (ajan heartbeat ile sunucuya yazmalı).");
            return;
        }

        _txtPartnerSession.Text = ViewerSessionFormatter.FormatSpaced(tag.NormalizedDigits);
        await ConnectWithSecretAsync(null, requestPermissionOnly: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Same checks as RequestFromTreeNodeAsync, but it continues into the password dialog.
    /// </summary>
    private async Task ConnectSecureFromTreeNodeAsync(TreeNode? node)
    {
        if (node?.Tag is not MachineTreeNodeTag tag)
            return;
        if (tag.NormalizedDigits.Length < 6)
        {
            SetBusyStatus("'" + tag.LabelForStatus + "' için kayıtlı oturum numarası yok (ajan heartbeat ile sunucuya yazmalı).");
            return;
        }

        _txtPartnerSession.Text = ViewerSessionFormatter.FormatSpaced(tag.NormalizedDigits);
        await ConnectWithSecretRequiredDialogAsync().ConfigureAwait(true);
    }

    /// <summary>Erişim parolası penceresini doğrudan açar; «İstek gönder» bu yolu kullanmaz.</summary>
    private async Task ConnectWithSecretRequiredDialogAsync()
    {
        // Unlike ConnectWithPasswordDialogAsync, it skips the online preview and opens the dialog
        // directly. The verifier still checks the secret with the hub before the dialog closes.
        var partnerSid = ViewerHubClient.NormalizeSessionId(_txtPartnerSession.Text);
        if (partnerSid.Length < 6)
        {
            SetBusyStatus("Karşı oturum ID girin.");
            return;
        }

        var urlRaw = (ViewerConnectionSettings.DefaultHubUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(urlRaw))
            urlRaw = LeanDeploymentDefaults.DefaultServerBaseUrl;
        var hub = ViewerHubClient.NormalizeHubUrl(urlRaw);
        if (hub.Length == 0)
        {
            SetBusyStatus("Sunucu adresi girin (üst çubuk: Bağlantı ayarları).");
            return;
        }

        using var dlg = new ViewerConnectDialog(
            showAccessPasswordField: true,
            verifyBeforeConnectWithPassword: async t => await ViewerHubClient.VerifyRemoteAccessSecretAsync(
                    hub,
                    partnerSid,
                    t,
                     MachineIdentity.GetOrCreateStableKey("Viewer"),
                    _apiClient?.JwtToken)
                .ConfigureAwait(true));
        // Cancelling the dialog returns without connecting.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        await ConnectWithSecretAsync(
                dlg.RequestPermissionOnly ? null : dlg.EnteredSecret,
                requestPermissionOnly: dlg.RequestPermissionOnly)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Detaches the Disposed handler from a different earlier list window, then tracks the new one
    /// and fills it from the cache.
    /// </summary>
    internal void RegisterFloatingMachineList(ViewerMachineListForm form)
    {
        if (_floatingMachineList is not null && !_floatingMachineList.IsDisposed
                                         && !ReferenceEquals(
                                             _floatingMachineList,
                                             form))
            _floatingMachineList.Disposed -= OnFloatingMachineListDisposed;

        _floatingMachineList = form;
        form.Disposed += OnFloatingMachineListDisposed;
        form.ApplyFolders(_machineFolderCache);
    }

    /// <summary>
    /// Clears the field only when the disposed window is the current one, so a late event from an
    /// older window changes nothing.
    /// </summary>
    private void OnFloatingMachineListDisposed(object? sender, EventArgs e)
    {
        if (sender is not ViewerMachineListForm f)
            return;
        if (_floatingMachineList is not null && ReferenceEquals(
                _floatingMachineList,
                f))
        {
            f.Disposed -= OnFloatingMachineListDisposed;
            _floatingMachineList = null;
        }
    }

    /// <summary>
    /// Does nothing when no list window is open.
    /// </summary>
    private void PushFoldersToFloatingMachineList()
    {
        if (_floatingMachineList is null || _floatingMachineList.IsDisposed)
            return;
        _floatingMachineList.ApplyFolders(_machineFolderCache);
    }

    internal Task RefreshMachineDirectoryFromListAsync() => RefreshMachineDirectoryAsync();

    internal void NotifyMachineListHidden()
    {
    }

    /// <summary>
    /// Marshals to the UI thread by re-posting itself. Numbers shorter than six digits are ignored.
    /// </summary>
    internal void SetPartnerSessionDigitsFromList(string normalizedDigits)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetPartnerSessionDigitsFromList(normalizedDigits)));
            return;
        }

        if (normalizedDigits.Length >= 6)
            _txtPartnerSession.Text = ViewerSessionFormatter.FormatSpaced(normalizedDigits);
    }

    /// <summary>
    /// Re-posts itself to the UI thread when called from elsewhere.
    /// </summary>
    internal void SetBusyStatusFromList(string message)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetBusyStatusFromList(message)));
            return;
        }

        SetBusyStatus(message);
    }

    /// <summary>
    /// From another thread, the dialog flow is started on the UI thread and the returned task
    /// completes through the TaskCompletionSource when that flow ends or throws.
    /// </summary>
    internal async Task RunConnectFromListAsync()
    {
        if (InvokeRequired)
        {
            var tcs = new TaskCompletionSource<object?>();
            BeginInvoke(new Action(() => StartConnectFromListCore(tcs)));
            await tcs.Task.ConfigureAwait(true);
            return;
        }

        await ConnectWithPasswordDialogAsync().ConfigureAwait(true);
    }

    /// <summary>Doğrudan istek gönderir; karşı makinede izin penceresi açılır.</summary>
    internal async Task RunConnectRequestFromListAsync()
    {
        // Off the UI thread, the task completes as soon as the connect has been started, not when
        // it finishes; exceptions inside ConnectWithSecretAsync do not reach the caller on that
        // path.
        if (InvokeRequired)
        {
            var tcs = new TaskCompletionSource<object?>();
            BeginInvoke(new Action(() =>
            {
                try
                {
                    _ = ConnectWithSecretAsync(null, requestPermissionOnly: true);
                    tcs.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
            await tcs.Task.ConfigureAwait(true);
            return;
        }

        await ConnectWithSecretAsync(null, requestPermissionOnly: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Same marshalling as RunConnectFromListAsync, for the password-only dialog.
    /// </summary>
    internal async Task RunConnectSecureFromListAsync()
    {
        if (InvokeRequired)
        {
            var tcs = new TaskCompletionSource<object?>();
            BeginInvoke(new Action(() => StartConnectSecureFromListCore(tcs)));
            await tcs.Task.ConfigureAwait(true);
            return;
        }

        await ConnectWithSecretRequiredDialogAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// async void so it can be posted with BeginInvoke; exceptions are passed to the
    /// TaskCompletionSource instead of escaping.
    /// </summary>
    private async void StartConnectSecureFromListCore(TaskCompletionSource<object?> tcs)
    {
        try
        {
            await ConnectWithSecretRequiredDialogAsync().ConfigureAwait(true);
            tcs.TrySetResult(null);
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Same pattern as StartConnectSecureFromListCore, for the preview-then-connect flow.
    /// </summary>
    private async void StartConnectFromListCore(TaskCompletionSource<object?> tcs)
    {
        try
        {
            await ConnectWithPasswordDialogAsync().ConfigureAwait(true);
            tcs.TrySetResult(null);
        }
        catch (Exception ex)
        {
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Enables the group buttons exactly while _apiClient exists; disposed buttons are skipped.
    /// </summary>
    private void ApplyLeanCatalogButtonsState()
    {
        var logged = _apiClient is not null;
        if (!IsDisposed && _btnAddCustomer is { IsDisposed: false })
            _btnAddCustomer.Enabled = logged;
        if (!IsDisposed && _btnAssignMachine is { IsDisposed: false })
            _btnAssignMachine.Enabled = logged;
    }

    /// <summary>
    /// Creates a group on the server from the dialog's name and code, then reloads the tree. An
    /// empty name is rejected locally before any request is sent.
    /// </summary>
    private async Task ShowAddCustomerDialogAsync()
    {
        if (_apiClient is null || IsDisposed)
            return;
        using var dlg = new ViewerAddCustomerForm();
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        if (dlg.CustomerName.Length == 0)
        {
            MessageBox.Show(this, "Grup adı gerekli.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var (ok, err) = await _apiClient.TryCreateCustomerAsync(dlg.CustomerName, dlg.CustomerCode).ConfigureAwait(true);
        if (!ok)
        {
            // Shows the server's message when there is one, otherwise a generic text.
            MessageBox.Show(this, err ?? "Grup eklenemedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await RefreshMachineDirectoryAsync().ConfigureAwait(true);
        SetBusyStatus("Grup eklendi; liste güncellendi.");
    }

    /// <summary>
    /// Loads the group catalog to fill the picker. A catalog error, an empty catalog or a pick of 0
    /// or less stops before any change; otherwise the machine is assigned and the tree reloaded.
    /// </summary>
    private async Task ShowAssignMachineDialogAsync(TreeNode? node)
    {
        if (_apiClient is null || IsDisposed)
            return;
        if (node?.Tag is not MachineTreeNodeTag tag || tag.MachineId <= 0)
        {
            MessageBox.Show(this, "Önce listeden bir makine satırı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only the group list and the error of the catalog result are used; the first element is
        // discarded.
        var (_, customers, catalogErr) = await _apiClient.TryGetCatalogAsync().ConfigureAwait(true);
        if (catalogErr is not null)
        {
            MessageBox.Show(this, catalogErr, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (customers.Count == 0)
        {
            MessageBox.Show(this, "Önce en az bir grup ekleyin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new ViewerAssignMachineForm(tag.LabelForStatus, customers);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        var pick = dlg.SelectedCustomerId;
        if (pick <= 0)
        {
            MessageBox.Show(this, "Lütfen bir grup seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var (assignOk, assignErr) = await _apiClient.TryAssignMachineCustomerAsync(tag.MachineId, pick).ConfigureAwait(true);
        if (!assignOk)
        {
            MessageBox.Show(this, assignErr ?? "Atama yapılamadı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await RefreshMachineDirectoryAsync().ConfigureAwait(true);
        SetBusyStatus("Makine gruba atandı.");
    }

    /// <summary>
    /// Sends the dialog's name for the machine and reloads the tree. An empty input is sent as
    /// null, which the status message reports as removing the custom name.
    /// </summary>
    private async Task ShowSetMachineFriendlyNameDialogAsync(TreeNode? node)
    {
        if (_apiClient is null || IsDisposed)
            return;
        if (node?.Tag is not MachineTreeNodeTag tag || tag.MachineId <= 0)
        {
            MessageBox.Show(this, "Önce listeden bir makine satırı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new ViewerMachineFriendlyNameForm(tag.LabelForStatus, tag.FriendlyName);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        var name = dlg.FriendlyNameInput;
        var (ok, err) = await _apiClient.TrySetMachineFriendlyNameAsync(tag.MachineId, name.Length > 0 ? name : null).ConfigureAwait(true);
        if (!ok)
        {
            MessageBox.Show(this, err ?? "Görünen ad güncellenemedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await RefreshMachineDirectoryAsync().ConfigureAwait(true);
        SetBusyStatus(name.Length > 0 ? "Görünen ad güncellendi." : "Özel görünen ad kaldırıldı.");
    }

    /// <summary>
    /// Internal entry points that give the same dialogs to other forms in the assembly.
    /// </summary>
    internal Task ShowAddCustomerDialogAndRefreshAsync() => ShowAddCustomerDialogAsync();

    internal Task ShowAssignMachineDialogForTreeNodeAsync(TreeNode? node) => ShowAssignMachineDialogAsync(node);

    internal Task ShowSetMachineFriendlyNameForTreeNodeAsync(TreeNode? node) =>
        ShowSetMachineFriendlyNameDialogAsync(node);

    private void OnFirstShownStartEmbeddedLocalShare(object? sender, EventArgs e)
    {
        // Removes itself so the share starts only on the first Shown; the start is not awaited.
        Shown -= OnFirstShownStartEmbeddedLocalShare;
        _ = StartEmbeddedLocalShareInitialAsync();
    }

    private void EmbeddedLog(string s)
    {
    }

    /// <summary>
    /// Builds the host once with a Windows desktop backend that schedules UI work on this form. The
    /// four event handlers stay attached for the host's lifetime.
    /// </summary>
    private void EnsureEmbeddedShareHostCreated()
    {
        if (_embeddedShareHost is not null)
            return;
        _embeddedShareHost = new AgentHost(
            EmbeddedLog,
            new WindowsDesktopBackend(new WinFormsUiScheduler(this), EmbeddedLog));
        // Terminated is always posted with BeginInvoke; the other three handlers check
        // InvokeRequired themselves.
        _embeddedShareHost.Terminated += (_, _) => BeginInvoke(new Action(OnEmbeddedHostTerminated));
        _embeddedShareHost.IncomingRemoteAccessRequest += OnEmbeddedIncomingAccessRequest;
        _embeddedShareHost.ViewerConnectedToast += OnEmbeddedViewerConnectedToast;
        _embeddedShareHost.ViewerDisconnectedToast += OnEmbeddedViewerDisconnectedToast;
    }

    /// <summary>
    /// Marks the share as down, stops the capture-label timer and presence, and shows a warning
    /// with the ready dot visible.
    /// </summary>
    private void OnEmbeddedHostTerminated()
    {
        if (IsDisposed)
            return;
        _localShareHostRunning = false;
        StopLocalShareCaptureLabelTimer();
        StopEmbeddedPresence();
        if (_statusMessage is not null && !_statusMessage.IsDisposed)
            _statusMessage.Text = "Yerel paylaşım kesildi — ayarları veya ağı kontrol edin.";
        if (_statusReady is not null && !_statusReady.IsDisposed)
            _statusReady.Visible = true;
    }

    /// <summary>
    /// For example, label "PC-1" with count 2 gives "PC-1 bağlandı (toplam 2)."; count 1 gives
    /// "PC-1 bağlandı."; an empty label gives a generic text.
    /// </summary>
    private void OnEmbeddedViewerConnectedToast(string label, int count)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => OnEmbeddedViewerConnectedToast(label, count)));
            }
            catch
            {
                // ignore
            }

            return;
        }

        var safe = (label ?? "").Trim();
        if (_statusMessage is not null && !_statusMessage.IsDisposed)
        {
            var msg = safe.Length == 0
                ? "Ek görüntüleyici bağlandı."
                : count > 1
                    ? $"{safe} bağlandı (toplam {count})."
                    : safe + " bağlandı.";
            SetStatusMessageWithLocalCaptureLabel(msg);
        }

        if (_statusReady is not null && !_statusReady.IsDisposed)
            _statusReady.Visible = true;
    }

    /// <summary>
    /// For example, label "PC-1" with 1 remaining gives "PC-1 ayrıldı · kalan: 1"; with 0 remaining
    /// it gives "PC-1 ayrıldı; kimse yok."
    /// </summary>
    private void OnEmbeddedViewerDisconnectedToast(string label, int remaining)
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => OnEmbeddedViewerDisconnectedToast(label, remaining)));
            }
            catch
            {
                // ignore
            }

            return;
        }

        var safe = (label ?? "").Trim();
        if (_statusMessage is not null && !_statusMessage.IsDisposed)
        {
            var msg = remaining > 0
                ? safe.Length == 0
                    ? "Bir görüntüleyici ayrıldı."
                    : $"{safe} ayrıldı · kalan: {remaining}"
                : safe.Length == 0
                    ? "Görüntüleyici ayrıldı."
                    : safe + " ayrıldı; kimse yok.";
            SetStatusMessageWithLocalCaptureLabel(msg);
        }

        if (_statusReady is not null && !_statusReady.IsDisposed)
            _statusReady.Visible = true;
    }

    /// <summary>
    /// Handles an access request from the embedded host on the UI thread. A request carrying a
    /// secret that matches the host's ConnectionSecret is answered yes at once; any other request
    /// is queued for the yes/no dialog. An empty request ID is ignored.
    /// </summary>
    private void OnEmbeddedIncomingAccessRequest(string requestId, string viewerLabel, string? viewerSecret = null)
    {
        if (IsDisposed || string.IsNullOrWhiteSpace(requestId))
            return;
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => OnEmbeddedIncomingAccessRequest(
                    requestId,
                    viewerLabel,
                    viewerSecret)));
            }
            catch
            {
                // ignore
            }

            return;
        }

        if (_embeddedShareHost is { } host)
        {
            var providedSecret = (viewerSecret ?? "").Trim();
            // Both secrets must be non-empty and equal in an ordinal comparison, with the provided
            // one trimmed.
            if (providedSecret.Length > 0 && host.ConnectionSecret.Length > 0
                                            && string.Equals(providedSecret, host.ConnectionSecret, StringComparison.Ordinal))
            {
                _ = host.RespondRemoteAccessRequestAsync(requestId, true);
                return;
            }
        }

        // The label is trimmed before queuing; ProcessEmbeddedApprovalQueue shows a dialog only if
        // none is pending.
        lock (_embeddedApprovalLock)
            _embeddedApprovalQueue.Enqueue((requestId, (viewerLabel ?? "").Trim()));
        ProcessEmbeddedApprovalQueue();
    }

    /// <summary>
    /// Tek anlık modal; paralel birkaç MessageBox çağrısından kaçınmak için ardışık sıra kullanır.
    /// </summary>
    private void ProcessEmbeddedApprovalQueue()
    {
        (string RequestId, string ViewerLabel) item;
        // Takes one request under the lock and sets the processing flag, so events arriving
        // meanwhile stay queued. The flag is cleared only after FinishEmbeddedApprovalAsync has
        // sent the answer.
        lock (_embeddedApprovalLock)
        {
            if (_embeddedApprovalProcessing || _embeddedApprovalQueue.Count == 0)
                return;
            _embeddedApprovalProcessing = true;
            item = _embeddedApprovalQueue.Dequeue();
        }

        // If the message box throws, accepted stays false and the request is declined.
        var accepted = false;
        try
        {
            var who = string.IsNullOrEmpty(item.ViewerLabel) ? "Bilinmeyen" : item.ViewerLabel;
            accepted = MessageBox.Show(
                   this,
                   who + " bu bilgisayara bağlanmak istiyor. İzin verilsin mi?",
                   "Bağlantı isteği",
                   MessageBoxButtons.YesNo,
                   MessageBoxIcon.Question)
               == DialogResult.Yes;
        }
        catch
        {
            // ignore
        }

        // The answer is sent without blocking the UI; the next request is shown from its finally.
        _ = FinishEmbeddedApprovalAsync(item.RequestId, accepted);
    }

    /// <summary>
    /// Sends the answer to the host and then releases the processing flag. ConfigureAwait(false)
    /// may leave the UI thread, so the next ProcessEmbeddedApprovalQueue call is posted back with
    /// BeginInvoke.
    /// </summary>
    private async Task FinishEmbeddedApprovalAsync(string requestId, bool accepted)
    {
        try
        {
            if (_embeddedShareHost is not null)
                await _embeddedShareHost.RespondRemoteAccessRequestAsync(requestId, accepted).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Clearing the flag and then processing again shows the next queued request, keeping
            // to one dialog at a time.
            lock (_embeddedApprovalLock)
                _embeddedApprovalProcessing = false;
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new Action(ProcessEmbeddedApprovalQueue));
                else
                    ProcessEmbeddedApprovalQueue();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Resolves the hub URL for the local share, falling back to the default server. With silent
    /// set, a resolve error does not touch the status.
    /// </summary>
    private bool TryResolveHubForEmbeddedShare(out string hub, bool silent)
    {
        hub = "";
        var urlRaw = (ViewerConnectionSettings.DefaultHubUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(urlRaw))
            urlRaw = LeanDeploymentDefaults.DefaultServerBaseUrl;

        if (!HubUrlHelper.TryResolve(urlRaw, out hub, out var err))
        {
            if (!silent)
                SetBusyStatus(err);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sunucu oturumu açıksa, bu makinenin ajan kaydındaki oturum ID'si yerel paylaşım için kullanılır (ayrı iki ID oluşmasın).
    /// </summary>
    private async Task TrySyncLocalSessionFromApiForEmbeddedAsync()
    {
        // Looks up the number the server holds for this machine's stable "Agent" key, the same key
        // the host and heartbeats use, so the local share and the server record agree. Anything
        // shorter than six digits, or an error, leaves the local number unchanged.
        if (_apiClient is null)
            return;
        var jwt = _apiClient.JwtToken;
        if (string.IsNullOrWhiteSpace(jwt))
            return;
        if (!TryResolveHubForEmbeddedShare(out var hub, true))
            return;
        var apiBase = ViewerHubClient.HubUrlToApiBase(hub);
        if (apiBase.Length == 0)
            return;
        var stable = MachineIdentity.GetOrCreateStableKey("Agent");
        try
        {
            using var client = new AgentPresenceClient(apiBase, jwt.Trim());
            var dig = await client.TryGetConnectionSessionDigitsAsync(stable).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(dig) || dig.Length < 6)
                return;
            var norm = ViewerHubClient.NormalizeSessionId(dig.Trim());
            if (norm.Length < 6)
                return;
            _localSessionDigits = norm;
            UpdateLocalIdDisplay();
            ViewerConnectionSettings.SaveLocalSessionDigits(_localSessionDigits);
        }
        catch
        {
        }
    }

    private async Task StartEmbeddedLocalShareInitialAsync()
    {
        // Waits for the gate, then 450 ms, then takes the server's number when signed in. On the
        // first Shown the sign-in may still be running, and TryResumeEmbeddedPresenceAfterLogin
        // then adds presence later.
        await _embeddedStartGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await Task.Delay(450).ConfigureAwait(true);
            if (IsDisposed)
                return;
            await TrySyncLocalSessionFromApiForEmbeddedAsync().ConfigureAwait(true);
            if (IsDisposed)
                return;
            // A local number still shorter than six digits is replaced and saved before the host
            // starts.
            if (_localSessionDigits.Length < 6)
            {
                _localSessionDigits = NewRandomSessionDigits();
                UpdateLocalIdDisplay();
                ViewerConnectionSettings.SaveLocalSessionDigits(_localSessionDigits);
            }
            await TryStartEmbeddedLocalShareCoreAsync(silent: true).ConfigureAwait(true);
        }
        finally
        {
            _embeddedStartGate.Release();
        }
    }

    /// <summary>
    /// Stops a running host, clears the running state and starts it again with the current number
    /// and password settings. It shares the gate with the initial start, so the two never overlap.
    /// </summary>
    private async Task RestartEmbeddedLocalShareAfterNewIdAsync()
    {
        await _embeddedStartGate.WaitAsync().ConfigureAwait(true);
        try
        {
            await Task.Delay(80).ConfigureAwait(true);
            if (IsDisposed)
                return;
            if (_embeddedShareHost is { IsRunning: true })
            {
                // Presence is stopped before the host; TryStartEmbeddedLocalShareCoreAsync starts
                // it again after a successful start.
                StopEmbeddedPresence();
                await _embeddedShareHost.StopAsync().ConfigureAwait(true);
            }

            _localShareHostRunning = false;
            StopLocalShareCaptureLabelTimer();
            await TryStartEmbeddedLocalShareCoreAsync(silent: true).ConfigureAwait(true);
        }
        finally
        {
            _embeddedStartGate.Release();
        }
    }

    /// <summary>
    /// Can be called repeatedly: null fields are skipped and both end up null.
    /// </summary>
    private void StopEmbeddedPresence()
    {
        _embeddedPresenceTimer?.Stop();
        _embeddedPresenceTimer?.Dispose();
        _embeddedPresenceTimer = null;
        _embeddedPresenceClient?.Dispose();
        _embeddedPresenceClient = null;
    }

    /// <summary>Sunucu oturumu kapandığında varlık bildirimi durdurulur.</summary>
    internal void OnApiClientCleared()
    {
        // Posts itself to the UI thread when needed, because the presence timer is a WinForms
        // timer.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(OnApiClientCleared));
            return;
        }

        StopEmbeddedPresence();
    }

    /// <summary>Girişten sonra yerel paylaşım çalışıyorsa varlık bildirimi yeniden başlatılır.</summary>
    internal void TryResumeEmbeddedPresenceAfterLogin()
    {
        // Posts to the UI thread when needed. Presence resumes only when signed in, the host is
        // running and the hub resolves.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(TryResumeEmbeddedPresenceAfterLogin));
            return;
        }

        if (_apiClient is null || _embeddedShareHost is not { IsRunning: true })
            return;
        if (!TryResolveHubForEmbeddedShare(out var hub, true))
            return;

        StartEmbeddedPresenceIfPossible(hub);
    }

    /// <summary>
    /// Replaces any presence pair with a new client for the API base derived from the hub. It sends
    /// a heartbeat at once and then every 45 seconds. Without a JWT or a usable API base, presence
    /// stays off.
    /// </summary>
    private void StartEmbeddedPresenceIfPossible(string resolvedHub)
    {
        StopEmbeddedPresence();
        if (_apiClient is null)
            return;
        var jwt = _apiClient.JwtToken;
        if (string.IsNullOrWhiteSpace(jwt))
            return;
        var apiBase = ViewerHubClient.HubUrlToApiBase(resolvedHub);
        if (apiBase.Length == 0)
            return;
        try
        {
            _embeddedPresenceClient = new AgentPresenceClient(apiBase, jwt.Trim());
        }
        catch
        {
            return;
        }

        _embeddedPresenceTimer = new System.Windows.Forms.Timer { Interval = 45_000 };
        // Each tick awaits one heartbeat; errors are swallowed in SendEmbeddedPresenceTickAsync.
        _embeddedPresenceTimer.Tick += async (_, _) => await SendEmbeddedPresenceTickAsync().ConfigureAwait(false);
        _embeddedPresenceTimer.Start();
        _ = SendEmbeddedPresenceTickAsync().ConfigureAwait(false);
    }

    private async Task SendEmbeddedPresenceTickAsync()
    {
        // Skips the beat when presence is off, the host is not running or the form is disposed.
        if (_embeddedPresenceClient is null || _embeddedShareHost is not { IsRunning: true } || IsDisposed)
            return;
        try
        {
            // A DefaultCustomerId above 0 is sent; 0 or less goes as null.
            int? cust = ViewerConnectionSettings.DefaultCustomerId is > 0
                ? ViewerConnectionSettings.DefaultCustomerId
                : null;
            var stable = MachineIdentity.GetOrCreateStableKey("Agent");
            var dig = ViewerHubClient.NormalizeSessionId(_localSessionDigits);
            // Reports the stable "Agent" key and the current normalised number, so a new ID
            // reaches the server on the next beat.
            await _embeddedPresenceClient.SendHeartbeatAsync(cust, stable, dig)
                       .ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts, or restarts, the embedded host with the resolved hub, the local number, the local
    /// access password and the stream defaults. With silent set, failures go to the status text;
    /// otherwise an error box is shown.
    /// </summary>
    private async Task TryStartEmbeddedLocalShareCoreAsync(bool silent)
    {
        if (IsDisposed)
            return;
        if (!TryResolveHubForEmbeddedShare(out var hub, silent))
        {
            if (silent)
            {
                _localShareHostRunning = false;
                StopLocalShareCaptureLabelTimer();
                if (!IsDisposed)
                    _statusMessage.Text = "Yerel paylaşım için sunucu adresi yok — «Bağlantı ayarları» veya aşağıdaki hub alanını doldurun.";
            }

            return;
        }

        var sessionDigits = ViewerHubClient.NormalizeSessionId(_localSessionDigits);
        if (sessionDigits.Length < 6)
        {
            if (!silent)
                SetBusyStatus("Geçersiz yerel oturum ID (en az 6 hane gerekir).");
            return;
        }

        EnsureEmbeddedShareHostCreated();
        if (_embeddedShareHost is null)
            return;

        // Capture region for display index 0.
        var region = DisplayChoice.GetCaptureRegion(0);
        var stable = MachineIdentity.GetOrCreateStableKey("Agent");
        var ct = _embeddedHostAppCts.Token;
        // The share counts as down while it starts, so status texts and the label timer ignore it
        // until StartAsync succeeds.
        _localShareHostRunning = false;
        StopLocalShareCaptureLabelTimer();

        try
        {
            if (_embeddedShareHost.IsRunning)
            {
                StopEmbeddedPresence();
                await _embeddedShareHost.StopAsync().ConfigureAwait(true);
            }

            // An empty local access password is passed as null.
            var localPwd = (ViewerConnectionSettings.LocalHostAccessPassword ?? "").Trim();
            await _embeddedShareHost.StartAsync(
                    hub,
                    sessionDigits,
                    localPwd.Length == 0 ? null : localPwd,
                    RemoteDesktopStreamDefaults.EmbeddedShareDefaultFps,
                    RemoteDesktopStreamDefaults.EmbeddedShareMaxStreamWidth,
                    region,
                    ct,
                    stable,
                    ViewerConnectionSettings.AllowAccessPasswordForIncoming)
                .ConfigureAwait(true);
            // Only after a successful start are the running flag, the status texts, the label
            // timer and presence set up.
            _localShareHostRunning = true;
            if (!IsDisposed)
            {
                ApplyIdleReadyStatus();
                RefreshOpenSessionStatus();
                StartLocalShareCaptureLabelTimer();
            }

            StartEmbeddedPresenceIfPossible(hub);
        }
        catch (Exception ex)
        {
            // On failure the running flag stays false.
            StopLocalShareCaptureLabelTimer();
            if (!IsDisposed)
            {
                if (!silent)
                    MessageBox.Show(this, ex.Message, "Yerel paylaşım", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    _statusMessage.Text = "Yerel paylaşım başlayamadı: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Cancels the host token first, stops the label timer and presence, and then blocks until a
    /// running host has stopped. Errors from the cancel and the stop are ignored.
    /// </summary>
    private void DisposeEmbeddedLocalShareHostSync()
    {
        try
        {
            _embeddedHostAppCts.Cancel();
        }
        catch
        {
            // ignore
        }

        StopLocalShareCaptureLabelTimer();
        StopEmbeddedPresence();
        try
        {
            if (_embeddedShareHost is { IsRunning: true })
                _embeddedShareHost.StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore
        }

        _localShareHostRunning = false;
    }

    /// <summary>
    /// Shuts down in order: local share and its timers, the token and directory timers, the
    /// directory hub (waited for synchronously), the API client, and finally the open remote
    /// windows.
    /// </summary>
    private void OnMainFormFormClosing(object? sender, FormClosingEventArgs e)
    {
        StopLocalShareCaptureLabelTimer();
        DisposeEmbeddedLocalShareHostSync();
        _sessionValidTimer?.Stop();
        _sessionValidTimer?.Dispose();
        _machineDirectoryRefreshTimer?.Stop();
        _machineDirectoryRefreshTimer?.Dispose();
        StopMachineDirectoryHubAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        _apiClient?.Dispose();
        CloseAllRemoteSessions();
    }
}
