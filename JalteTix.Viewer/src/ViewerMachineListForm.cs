/*
 * Shows machines grouped into folders in a searchable tree inside a floating tool window, and
 * passes every action (refresh, add group, assign, friendly name, connect request, secure connect)
 * to the owning MainForm. The owner pushes data through ApplyFolders, which caches the list and
 * rebuilds the tree on the UI thread. Typing in the search box rebuilds the tree from that cache
 * without reloading. Selecting a machine whose session number has six or more digits hands those
 * digits to the owner. The context menu acts on _treeContextMenuNode, which the selection and
 * mouse handlers keep in step, and a user close only hides the window and notifies the owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Sol kolonu ana pencerenin dışında, ayrı bir pencerede gösterir.</summary>
internal sealed class ViewerMachineListForm : Form
{
    /// <summary>
    /// Receives every action from this window. It is also set as the WinForms Owner below, so this
    /// window stays above the main window and minimises with it.
    /// </summary>
    private readonly MainForm _owner;
    private readonly TreeView _treeMachines = new();
    private readonly TextBox _txtSearch = new();
    /// <summary>
    /// The last list given to ApplyFolders. RebuildTree filters this copy, so searching never needs
    /// a fresh load from the owner.
    /// </summary>
    private List<MachineListFolderVm> _folderCache = new();

    /// <summary>
    /// The node the context menu items act on. It is null after a right click on empty space, and
    /// ContextOpening then cancels the menu.
    /// </summary>
    private TreeNode? _treeContextMenuNode;

    public ViewerMachineListForm(MainForm owner)
    {
        _owner = owner;
        Owner = owner;
        Text = "Gruplar ve makineler";
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // Manual placement, because AlignNextToOwner sets the location itself.
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(240, 320);
        Size = new Size(300, 560);
        BackColor = Color.White;
        Font = owner.Font;
        AutoScaleMode = AutoScaleMode.Dpi;

        var outerPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = Color.White };
        var lblGroups = new Label
        {
            Text = "Gruplar",
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = ViewerTheme.TvBlue,
            Font = ViewerTheme.CreateGroupsPanelTitleFont(),
            Margin = new Padding(0, 0, 0, 8)
        };

        _txtSearch.Dock = DockStyle.Top;
        _txtSearch.Height = 28;
        _txtSearch.Margin = new Padding(0, 0, 0, 8);
        TextBoxCueBanner.Apply(_txtSearch, "Ara…");
        ViewerTheme.StyleTextBox(_txtSearch);
        _txtSearch.Font = ViewerTheme.CreateGroupsPanelTreeFont();
        // Each keystroke clears and rebuilds the whole tree from the cache, which drops the
        // current selection and expansion.
        _txtSearch.TextChanged += (_, _) => RebuildTree();

        var toolRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.White
        };

        var btnRefresh = new Button
        {
            Text = "Yenile",
            AutoSize = true,
            Margin = new Padding(0, 0, 6, 3),
            Cursor = Cursors.Hand
        };
        ViewerTheme.StyleCompactSecondaryButton(btnRefresh);
        ViewerIcons.SetButtonMdl2(btnRefresh, "E72C", whiteOnBrand: false);
        btnRefresh.Click += async (_, _) => await _owner.RefreshMachineDirectoryFromListAsync().ConfigureAwait(true);

        var btnHide = new Button
        {
            Text = "Gizle",
            AutoSize = true,
            Margin = new Padding(0, 0, 6, 3),
            Cursor = Cursors.Hand
        };
        ViewerTheme.StyleCompactSecondaryButton(btnHide);
        ViewerIcons.SetButtonMdl2(btnHide, "E72B", whiteOnBrand: false);
        btnHide.Click += (_, _) => HideAndNotifyOwner();

        var btnAddGroup = new Button
        {
            Text = "Grup ekle",
            AutoSize = true,
            Margin = new Padding(0, 0, 6, 3),
            Cursor = Cursors.Hand
        };
        ViewerTheme.StyleCompactSecondaryButton(btnAddGroup);
        ViewerIcons.SetButtonMdl2(btnAddGroup, "E109", whiteOnBrand: false);
        btnAddGroup.Click += async (_, _) => await _owner.ShowAddCustomerDialogAndRefreshAsync().ConfigureAwait(true);

        var btnAssignGroup = new Button
        {
            Text = "Gruba ata",
            AutoSize = true,
            Margin = new Padding(0, 0, 6, 3),
            Cursor = Cursors.Hand
        };
        ViewerTheme.StyleCompactSecondaryButton(btnAssignGroup);
        ViewerIcons.SetButtonMdl2(btnAssignGroup, "E7C1", whiteOnBrand: false);
        // Unlike the menu items, this button always uses the current selection, not the context
        // node.
        btnAssignGroup.Click += async (_, _) =>
            await _owner.ShowAssignMachineDialogForTreeNodeAsync(_treeMachines.SelectedNode).ConfigureAwait(true);

        toolRow.Controls.Add(btnRefresh);
        toolRow.Controls.Add(btnHide);
        toolRow.Controls.Add(btnAddGroup);
        toolRow.Controls.Add(btnAssignGroup);

        // Image indices follow insertion order: 0 is online, 1 is offline and 2 is a blank image
        // for folders. RebuildTree uses these numbers directly.
        var stateImages = new ImageList
        {
            ImageSize = new Size(14, 14),
            ColorDepth = ColorDepth.Depth32Bit
        };
        // The 12 px status icons are copied into new Bitmaps before the using block disposes the
        // source. The list then shows them at 14 by 14.
        using (var imgOn = ViewerIcons.CreateMachineListStatusIcon(12, true))
            stateImages.Images.Add(new Bitmap(imgOn));
        using (var imgOff = ViewerIcons.CreateMachineListStatusIcon(12, false))
            stateImages.Images.Add(new Bitmap(imgOff));
        // Folders take this blank one: a node without an image would show the tree's default,
        // index 0.
        stateImages.Images.Add(new Bitmap(14, 14));

        _treeMachines.Dock = DockStyle.Fill;
        _treeMachines.BorderStyle = BorderStyle.FixedSingle;
        _treeMachines.HideSelection = false;
        _treeMachines.FullRowSelect = true;
        _treeMachines.ShowLines = true;
        _treeMachines.ShowPlusMinus = true;
        _treeMachines.ImageList = stateImages;
        _treeMachines.Font = ViewerTheme.CreateGroupsPanelTreeFont();
        _treeMachines.BackColor = Color.White;
        _treeMachines.AfterSelect += TreeAfterSelect;
        // A double click sends a connect request for that node. Folder nodes have no tag, so
        // RequestFromNodeAsync ignores them.
        _treeMachines.NodeMouseDoubleClick += async (_, e) => await RequestFromNodeAsync(e.Node).ConfigureAwait(true);
        _treeMachines.MouseDown += TreeMouseDown;

        var ctx = new ContextMenuStrip { ShowImageMargin = false };
        // The string tags are the keys ContextOpening uses to enable and relabel each item.
        var miRequest = new ToolStripMenuItem("İstek gönder") { Tag = "connect_request" };
        // Menu items act on the context node, falling back to the selection when it is null.
        miRequest.Click += async (_, _) => await RequestFromNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode)
            .ConfigureAwait(true);
        var miSecure = new ToolStripMenuItem("Şifreli bağlan") { Tag = "connect_secure" };
        miSecure.Click += async (_, _) => await SecureFromNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode)
            .ConfigureAwait(true);
        var miAssign = new ToolStripMenuItem("Gruba ata") { Tag = "assign" };
        miAssign.Click += async (_, _) =>
            await _owner.ShowAssignMachineDialogForTreeNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode)
                .ConfigureAwait(true);
        var miFriendly = new ToolStripMenuItem("Görünen ad…") { Tag = "friendlyName" };
        miFriendly.Click += async (_, _) =>
            await _owner.ShowSetMachineFriendlyNameForTreeNodeAsync(_treeContextMenuNode ?? _treeMachines.SelectedNode)
                .ConfigureAwait(true);
        ctx.Items.Add(miRequest);
        ctx.Items.Add(miSecure);
        ctx.Items.Add(miFriendly);
        ctx.Items.Add(miAssign);
        ctx.Opening += ContextOpening;
        _treeMachines.ContextMenuStrip = ctx;

        // Docking runs from the last added control backwards. The label therefore lands at the
        // very top, then the search box, then the button row, and the tree fills the rest.
        outerPad.Controls.Add(_treeMachines);
        outerPad.Controls.Add(toolRow);
        outerPad.Controls.Add(_txtSearch);
        outerPad.Controls.Add(lblGroups);
        Controls.Add(outerPad);

        // Registers this window with the owner, which calls ApplyFolders and the align methods on
        // it.
        owner.RegisterFloatingMachineList(this);
        LeanAppIcon.ApplyTo(this);
    }

    public void ApplyFolders(IReadOnlyList<MachineListFolderVm> folders)
    {
        // The list is copied and stored before the disposal check, so later changes to the
        // caller's list do not reach the cache.
        _folderCache = folders.ToList();
        if (IsDisposed)
            return;
        // A call from a worker thread is queued onto the UI thread with BeginInvoke instead of
        // touching the tree directly.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(RebuildTree));
            return;
        }

        RebuildTree();
    }

    /// <summary>Sol kolon: ana pencerenin sağ kenarına <b>hemen bitişik</b>. Manuel taşınırsa ayrı kalabilir.</summary>
    public void AlignNextToOwner()
    {
        // Skips alignment while the owner is disposed or has no window handle yet.
        if (_owner.IsDisposed || !_owner.IsHandleCreated)
            return;

        try
        {
            // For example, an owner at Left 100 with Width 800 puts this window at x 900 with the
            // same top. Its height copies the owner's but never drops below the 320 minimum.
            int x = _owner.Left + _owner.Width;
            Location = new Point(x, _owner.Top);
            Height = Math.Max(MinimumSize.Height, _owner.Height);
        }
        catch
        {
            // ignore
        }
    }

    public void AlignNextToOwnerIfVisible()
    {
        if (Visible && !IsDisposed)
            AlignNextToOwner();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is cancelled and turned into a hide. Other close reasons, such
        // as the owner closing, proceed normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideAndNotifyOwner();
        }

        base.OnFormClosing(e);
    }

    private void HideAndNotifyOwner()
    {
        Hide();
        _owner.NotifyMachineListHidden();
    }

    private void RebuildTree()
    {
        if (_treeMachines.IsDisposed)
            return;

        // The query is trimmed, and an empty query shows every non-empty folder in full.
        string q = (_txtSearch.Text ?? "").Trim();

        // BeginUpdate and EndUpdate stop the tree repainting for every node added in between.
        _treeMachines.BeginUpdate();
        _treeMachines.Nodes.Clear();

        foreach (var folder in _folderCache)
        {
            // When the folder caption matches the query, all of its machines are shown, even those
            // that do not match themselves.
            bool captionMatch = q.Length == 0 ||
                                folder.Caption.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

            // A machine matches on its label (case-insensitive, current culture) or on a substring
            // of its digits. For example, the query "345" matches the digits "123456".
            var machinesFiltered = folder.Machines
                .Where(m => q.Length == 0
                            || m.DisplayLabel.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                            || (m.NormalizedDigits.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            List<MachineListRowVm> forFolder = captionMatch ? folder.Machines.ToList() : machinesFiltered;
            // Folders with nothing to show are left out, and this includes empty folders when
            // there is no query.
            if (forFolder.Count == 0)
                continue;

            var parent = _treeMachines.Nodes.Add(folder.Caption);
            // Folders use the blank image 2, so they do not fall back to the online icon at index
            // 0.
            parent.ImageIndex = parent.SelectedImageIndex = 2;
            foreach (var m in forFolder)
            {
                var cn = parent.Nodes.Add(m.DisplayLabel);
                int imgIdx = m.Online ? 0 : 1;
                cn.ImageIndex = imgIdx;
                cn.SelectedImageIndex = imgIdx;
                // The tag carries the id, digits and labels that the menu, the selection handler
                // and the connect methods read.
                cn.Tag = new MachineTreeNodeTag(m.Id, m.NormalizedDigits, m.DisplayLabel, m.FriendlyName);
            }

            // Only the folder that IsMyConnectionsFolder accepts is expanded, and this happens on
            // every rebuild. Other folders start collapsed each time.
            if (ViewerMyTreeParser.IsMyConnectionsFolder(folder.Caption))
                parent.Expand();
        }

        _treeMachines.EndUpdate();
    }

    private void TreeAfterSelect(object? sender, TreeViewEventArgs e)
    {
        // The menu follows the selection, also one made with the keyboard.
        _treeContextMenuNode = e.Node;
        // The session digits go to the owner only when there are at least six of them. Shorter or
        // empty values are ignored.
        if (e.Node?.Tag is MachineTreeNodeTag { NormalizedDigits.Length: >= 6 } tag)
            _owner.SetPartnerSessionDigitsFromList(tag.NormalizedDigits);
    }

    private async Task RequestFromNodeAsync(TreeNode? node)
    {
        if (node?.Tag is not MachineTreeNodeTag tag)
            return;

        // This uses the same six-digit threshold as ContextOpening. Below it, the owner shows a
        // status message and no request is sent.
        if (tag.NormalizedDigits.Length < 6)
        {
            _owner.SetBusyStatusFromList(
                $"'{tag.LabelForStatus}' için kayıtlı oturum numarası yok (ajan heartbeat ile sunucuya yazmalı).");
            return;
        }

        // The digits are handed to the owner first, and then the owner's request runs.
        _owner.SetPartnerSessionDigitsFromList(tag.NormalizedDigits);
        await _owner.RunConnectRequestFromListAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Matches RequestFromNodeAsync step for step, but ends in the owner's secure connect.
    /// </summary>
    private async Task SecureFromNodeAsync(TreeNode? node)
    {
        if (node?.Tag is not MachineTreeNodeTag tag)
            return;

        if (tag.NormalizedDigits.Length < 6)
        {
            _owner.SetBusyStatusFromList(
                $"'{tag.LabelForStatus}' için kayıtlı oturum numarası yok (ajan heartbeat ile sunucuya yazmalı).");
            return;
        }

        _owner.SetPartnerSessionDigitsFromList(tag.NormalizedDigits);
        await _owner.RunConnectSecureFromListAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The context node goes back to the selection on every click, so a left click never leaves a
    /// stale target for the menu.
    /// </summary>
    private void TreeMouseDown(object? sender, MouseEventArgs e)
    {
        // The menu target starts as the current selection on any click. A right click then moves
        // it to the node under the cursor, or to null over empty space.
        _treeContextMenuNode = _treeMachines.SelectedNode;
        if (e.Button != MouseButtons.Right)
            return;
        var node = _treeMachines.GetNodeAt(e.X, e.Y);
        _treeContextMenuNode = node;
        if (node != null)
            _treeMachines.SelectedNode = node;
    }

    private void ContextOpening(object? sender, CancelEventArgs e)
    {
        // Folder nodes and empty space carry no MachineTreeNodeTag, so the menu does not open for
        // them.
        if (_treeContextMenuNode?.Tag is not MachineTreeNodeTag tag)
        {
            e.Cancel = true;
            return;
        }

        if (sender is not ContextMenuStrip strip)
            return;

        foreach (ToolStripItem item in strip.Items)
        {
            if (item is not ToolStripMenuItem mi)
                continue;
            if (mi.Tag is not string key)
                continue;

            // The labels are reset on every opening because the same items serve every node. A
            // machine without a session number gets the disabled "(oturum no yok)" text.
            if (key is "connect_request" or "connect_secure")
            {
                mi.Enabled = tag.NormalizedDigits.Length >= 6;
                if (tag.NormalizedDigits.Length < 6)
                    mi.Text = key == "connect_secure"
                        ? "Şifreli bağlan (oturum no yok)"
                        : "İstek gönder (oturum no yok)";
                else
                    mi.Text = key == "connect_secure" ? "Şifreli bağlan" : "İstek gönder";
            }
            else if (key == "assign")
                mi.Enabled = tag.MachineId > 0;
            else if (key == "friendlyName")
                mi.Enabled = tag.MachineId > 0;
        }
    }
}

/// <summary>
/// One tree folder: a caption and its machine rows. Both default to empty values.
/// </summary>
internal sealed class MachineListFolderVm
{
    public string Caption { get; init; } = "";
    public IReadOnlyList<MachineListRowVm> Machines { get; init; } = Array.Empty<MachineListRowVm>();
}

internal sealed class MachineListRowVm
{
    /// <summary>
    /// A value above zero enables the assign and friendly-name menu items.
    /// </summary>
    public long Id { get; init; }
    public string DisplayLabel { get; init; } = "";
    /// <summary>
    /// Searched with a case-insensitive substring match. Six or more characters count as a usable
    /// session number for connecting.
    /// </summary>
    public string NormalizedDigits { get; init; } = "";

    /// <summary>Sunucu bildirimine göre oturum ajanı açık mı (heartbeat).</summary>
    public bool Online { get; init; }

    public string? FriendlyName { get; init; }
}
