// Stand-in for the program's server (not ours): the /remoteHub relay between hosts and viewers.
using JalteTix.AgentCore;
using JalteTix.Viewer;
using Microsoft.AspNetCore.SignalR;

namespace JalteTixServer;

public sealed class RemoteHub(Store store) : Hub
{
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan HostGrace = TimeSpan.FromSeconds(20);
    private const string Offline = "Cihaz şu an çevrimiçi değil.";

    private TokenUser? User => Context.Items.TryGetValue("user", out var u) ? u as TokenUser : null;

    public override Task OnConnectedAsync()
    {
        // The token is optional here; when valid it names the user for session rows.
        if (Context.GetHttpContext() is { } http && store.Authenticate(http) is { } user)
            Context.Items["user"] = user;
        return Task.CompletedTask;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var id = Context.ConnectionId;
        lock (store.Gate)
        {
            foreach (var p in store.Pending.Values.Where(p => p.ViewerConnectionId == id).ToList())
            {
                p.Timeout.Cancel();
                store.Pending.Remove(p.Id);
            }

            store.Approved.Remove(id);
        }

        await LeaveAsync(store, id);
        await HostGoneAsync(store, id);
        lock (store.Gate)
        {
            if (store.RowByConnection.Remove(id, out var row))
                row.EndedUtc ??= DateTime.UtcNow;
        }
    }

    // ---------------- viewer → hub ----------------

    public RemoteSessionPreviewResult PreviewRemoteSessionConnect(string sid)
    {
        sid = Store.Digits(sid);
        lock (store.Gate)
        {
            if (!store.HostsBySid.TryGetValue(sid, out var h))
                return new RemoteSessionPreviewResult { Online = false, Message = Offline };
            return new RemoteSessionPreviewResult
            {
                Online = true,
                AllowAccessPasswordPrompt = PasswordUsable(h),
            };
        }
    }

    public RemoteAccessVerifyResult VerifyRemoteAccessSecret(string sid, string? secret)
    {
        sid = Store.Digits(sid);
        lock (store.Gate)
        {
            if (!store.HostsBySid.TryGetValue(sid, out var h))
                return new RemoteAccessVerifyResult { Ok = false, Message = Offline };
            var why = SecretProblem(h, secret);
            return new RemoteAccessVerifyResult { Ok = why is null, Message = why };
        }
    }

    public async Task<RemoteAccessBeginResult> BeginRemoteAccessRequest(string sid, string? secret, string? viewerLabel, bool requestPermissionOnly)
    {
        sid = Store.Digits(sid);
        secret = string.IsNullOrEmpty(secret) ? null : secret;
        var label = Store.Clean(viewerLabel) ?? "Bilinmeyen temsilci";
        var me = Context.ConnectionId;
        PendingRequest p;
        string hostId;
        lock (store.Gate)
        {
            if (!store.HostsBySid.TryGetValue(sid, out var h))
                return new RemoteAccessBeginResult { Success = false, Message = Offline };
            if (secret is not null && !requestPermissionOnly && SecretProblem(h, secret) is { } why)
                return new RemoteAccessBeginResult { Success = false, Message = why };

            // One open request per viewer connection: a new one replaces the earlier.
            foreach (var old in store.Pending.Values.Where(x => x.ViewerConnectionId == me).ToList())
            {
                old.Timeout.Cancel();
                store.Pending.Remove(old.Id);
            }

            store.Approved.Remove(me);
            p = new PendingRequest { Id = Guid.NewGuid().ToString("N"), ViewerConnectionId = me, Sid = sid, ViewerLabel = label };
            store.Pending[p.Id] = p;
            hostId = h.ConnectionId;
        }

        _ = ApprovalTimeoutAsync(store, p);
        await Clients.Client(hostId).SendAsync("IncomingRemoteAccessRequest", p.Id, label, requestPermissionOnly ? null : secret);
        return new RemoteAccessBeginResult { Success = true };
    }

    public async Task<bool> FinalizeRemoteAccess(string sid, string? secret)
    {
        sid = Store.Digits(sid);
        var me = Context.ConnectionId;
        var user = User;
        var minutes = store.MaxSessionMinutes;
        lock (store.Gate)
        {
            if (!store.Approved.TryGetValue(me, out var a) || a.Sid != sid || !store.HostsBySid.ContainsKey(sid))
                return false;
        }

        await LeaveAsync(store, me); // a connection sits in one session at a time

        ViewerConn v;
        string hostId;
        List<string> all;
        SessionRow? row = null;
        var hasCustomer = false;
        lock (store.Gate)
        {
            if (!store.Approved.Remove(me, out var a) || a.Sid != sid || !store.HostsBySid.TryGetValue(sid, out var h))
                return false;
            v = new ViewerConn { ConnectionId = me, Sid = sid, Label = a.Label };
            store.Viewers[me] = v;
            hostId = h.ConnectionId;
            all = store.ViewerIdsOf(sid);
            if (user is not null)
            {
                if (store.RowByConnection.TryGetValue(me, out var earlier))
                    earlier.EndedUtc ??= DateTime.UtcNow;
                row = store.AddSession(user, sid);
                store.RowByConnection[me] = row;
                hasCustomer = store.CustomerOf(store.MachineForSid(user.CompanyId, sid)) is not null;
            }
            else if (minutes > 0)
            {
                v.TimeLimit = new CancellationTokenSource();
            }
        }

        await Clients.Client(hostId).SendAsync("ViewerJoined", v.Label, all.Count);
        await Clients.Clients(all).SendAsync("SessionPresence", true, all.Count);
        if (row is not null)
        {
            await Clients.Caller.SendAsync("ConnectionSessionLogged", row.Id, hasCustomer);
            await store.NotifyDirectoryAsync([user!.CompanyId]);
        }
        else if (v.TimeLimit is not null)
        {
            await Clients.Caller.SendAsync("AnonymousSessionTimeLimitStarted", minutes);
            _ = TimeLimitAsync(store, v, minutes);
        }

        return true;
    }

    public Task MouseMove(string sid, string? secret, int x, int y) => ToHost("MouseMove", x, y);
    public Task MouseButton(string sid, string? secret, int button, bool isDown) => ToHost("MouseButton", button, isDown);
    public Task MouseWheel(string sid, string? secret, int delta) => ToHost("MouseWheel", delta);
    public Task KeyEvent(string sid, string? secret, int virtualKey, bool isDown) => ToHost("KeyEvent", virtualKey, isDown);
    public Task UnicodeTypeChar(string sid, string? secret, int codePoint) => ToHost("UnicodeTypeChar", codePoint);
    public Task KeyboardClearModifiers(string sid, string? secret) => ToHost("KeyboardClearModifiers");
    public Task ClipboardTextToAgent(string sid, string? secret, string text) => ToHost("ClipboardText", text);
    public Task SetCaptureScreen(string sid, string? secret, int monitorIndex) => ToHost("SetCaptureScreen", monitorIndex);
    public Task RequestMonitorList(string sid, string? secret) => ToHost("RequestMonitorList");
    public Task<bool> SetLocalPhysicalInputBlocked(string sid, string? secret, bool blocked) => ToHost("SetLocalPhysicalInputBlocked", blocked);

    public Task<bool> BeginUploadToAgent(string sid, string? secret, string transferId, string fileName, long length, int uploadMode) =>
        ToHost("BeginUpload", transferId, fileName, length, uploadMode);

    public Task UploadChunkToAgent(string sid, string? secret, string transferId, int seq, string base64, bool last) =>
        ToHost("UploadChunk", transferId, seq, base64, last);

    public Task BeginClipboardFileBatch(string sid, string? secret) => ToHost("BeginClipboardFileBatch");
    public Task CompleteClipboardFileBatch(string sid, string? secret) => ToHost("CompleteClipboardFileBatch");

    public void SubmitConnectionSessionEnd(string? note)
    {
        lock (store.Gate)
        {
            if (!store.RowByConnection.TryGetValue(Context.ConnectionId, out var row))
                return;
            row.EndedUtc ??= DateTime.UtcNow;
            row.Note = Store.Clean(note) ?? row.Note;
        }
    }

    // ---------------- host → hub ----------------

    public async Task<bool> RegisterHost(string sid, string? accessPassword, bool allowAccessPassword, string? stableMachineKey, string? hostLabel)
    {
        sid = Store.Digits(sid);
        var me = Context.ConnectionId;
        if (sid.Length == 0)
            return false;
        bool moved;
        lock (store.Gate)
        {
            if (store.HostsBySid.TryGetValue(sid, out var holder) && holder.ConnectionId != me)
                return false;
            moved = store.HostsByConnection.TryGetValue(me, out var prev) && prev.Sid != sid;
        }

        if (moved)
            await HostGoneAsync(store, me);

        bool fresh;
        List<ViewerConn> waiting;
        List<int> companies;
        lock (store.Gate)
        {
            if (store.HostsBySid.TryGetValue(sid, out var holder) && holder.ConnectionId != me)
                return false;
            fresh = holder is null;
            var h = new HostConn
            {
                ConnectionId = me,
                Sid = sid,
                Password = string.IsNullOrEmpty(accessPassword) ? null : accessPassword,
                AllowPassword = allowAccessPassword,
                StableKey = Store.Clean(stableMachineKey),
                Label = Store.Clean(hostLabel),
                CompanyId = User?.CompanyId,
            };
            store.HostsBySid[sid] = h;
            store.HostsByConnection[me] = h;
            if (store.Grace.Remove(sid, out var grace))
                grace.Cancel();
            waiting = fresh ? store.Viewers.Values.Where(v => v.Sid == sid).ToList() : [];
            companies = store.CompaniesWithKey(h.StableKey);
            if (h.CompanyId is { } own)
                companies.Add(own);
        }

        // Viewers kept through the grace period are announced to the new host connection.
        for (var i = 0; i < waiting.Count; i++)
            await Clients.Caller.SendAsync("ViewerJoined", waiting[i].Label, i + 1);
        if (waiting.Count > 0)
            await Clients.Clients(waiting.Select(v => v.ConnectionId).ToList()).SendAsync("SessionPresence", true, waiting.Count);
        if (fresh)
            await store.NotifyDirectoryAsync(companies);
        return true;
    }

    public async Task RespondRemoteAccessRequest(string requestId, bool accepted)
    {
        PendingRequest? p;
        lock (store.Gate)
        {
            if (!store.Pending.TryGetValue(requestId ?? "", out p)
                || !store.HostsBySid.TryGetValue(p.Sid, out var h) || h.ConnectionId != Context.ConnectionId)
                return;
            store.Pending.Remove(p.Id);
            p.Timeout.Cancel();
            if (accepted)
                store.Approved[p.ViewerConnectionId] = (p.Sid, p.ViewerLabel);
        }

        await Clients.Client(p.ViewerConnectionId).SendAsync(accepted ? "RemoteAccessApproved" : "RemoteAccessRejected");
    }

    public Task HostScreenSize(int w, int h) => ToViewers("ScreenSize", w, h);
    public Task HostMonitorList(MonitorListItem[] list) => ToViewers("MonitorList", new object?[] { list });
    public Task HostScreenFrame(byte[] jpeg, string cursorCss) => ToViewers("ScreenFrame", jpeg, cursorCss);
    public Task HostClipboardText(string text) => ToViewers("RemoteClipboardText", text);
    public Task HostDownloadBegin(string transferId, string name, long total) => ToViewers("ReceiveDownloadBegin", transferId, name, total);
    public Task HostDownloadChunk(string transferId, int seq, string base64, bool last) => ToViewers("ReceiveDownloadChunk", transferId, seq, base64, last);
    public Task HostPhysicalInputBlockNotApplied(string message) => ToViewers("LocalPhysicalInputBlockNotApplied", message);

    public async Task TerminateSessionByHost()
    {
        List<ViewerConn> gone;
        lock (store.Gate)
        {
            if (!store.HostsByConnection.TryGetValue(Context.ConnectionId, out var h))
                return;
            gone = store.Viewers.Values.Where(v => v.Sid == h.Sid).ToList();
            foreach (var v in gone)
                RemoveViewer(store, v);
        }

        if (gone.Count == 0)
            return;
        await Clients.Clients(gone.Select(v => v.ConnectionId).ToList()).SendAsync("TerminateSessionByHost");
        for (var i = 0; i < gone.Count; i++)
            await Clients.Caller.SendAsync("ViewerLeft", gone[i].Label, gone.Count - i - 1);
    }

    // ---------------- shared ----------------

    private static bool PasswordUsable(HostConn h) => h.AllowPassword && !string.IsNullOrEmpty(h.Password);

    private static string? SecretProblem(HostConn h, string? secret)
    {
        if (!PasswordUsable(h))
            return "Bu cihaz parola ile erişime kapalı.";
        return secret == h.Password ? null : "Parola hatalı.";
    }

    /// <summary>Sends to the host of the caller's session; false when the caller is not a joined viewer or no host is there.</summary>
    private async Task<bool> ToHost(string method, params object?[] args)
    {
        string? hostId = null;
        lock (store.Gate)
        {
            if (store.Viewers.TryGetValue(Context.ConnectionId, out var v) && store.HostsBySid.TryGetValue(v.Sid, out var h))
                hostId = h.ConnectionId;
        }

        if (hostId is null)
            return false;
        await Clients.Client(hostId).SendCoreAsync(method, args);
        return true;
    }

    /// <summary>Sends to the viewers joined to the caller's (host's) session.</summary>
    private async Task ToViewers(string method, params object?[] args)
    {
        List<string> viewers;
        lock (store.Gate)
        {
            if (!store.HostsByConnection.TryGetValue(Context.ConnectionId, out var h))
                return;
            viewers = store.ViewerIdsOf(h.Sid);
        }

        if (viewers.Count > 0)
            await Clients.Clients(viewers).SendCoreAsync(method, args);
    }

    /// <summary>Takes a viewer out of its session and closes its row's time; Gate must be held.</summary>
    private static void RemoveViewer(Store store, ViewerConn v)
    {
        store.Viewers.Remove(v.ConnectionId);
        v.TimeLimit?.Cancel();
        if (store.RowByConnection.TryGetValue(v.ConnectionId, out var row))
            row.EndedUtc ??= DateTime.UtcNow;
    }

    /// <summary>A joined viewer leaves: the host gets ViewerLeft, the others SessionPresence.</summary>
    private static async Task LeaveAsync(Store store, string connectionId)
    {
        ViewerConn? v;
        string? hostId;
        List<string> others;
        lock (store.Gate)
        {
            if (!store.Viewers.TryGetValue(connectionId, out v))
                return;
            RemoveViewer(store, v);
            others = store.ViewerIdsOf(v.Sid);
            hostId = store.HostsBySid.TryGetValue(v.Sid, out var h) ? h.ConnectionId : null;
        }

        if (hostId is not null)
            await store.Remote.Clients.Client(hostId).SendAsync("ViewerLeft", v.Label, others.Count);
        if (others.Count > 0)
            await store.Remote.Clients.Clients(others).SendAsync("SessionPresence", hostId is not null, others.Count);
    }

    /// <summary>A host connection drops or moves to another sid: viewers wait, and after the grace period get HostDisconnected.</summary>
    private static async Task HostGoneAsync(Store store, string connectionId)
    {
        HostConn? h;
        List<string> viewers;
        List<int> companies;
        var grace = new CancellationTokenSource();
        lock (store.Gate)
        {
            if (!store.HostsByConnection.Remove(connectionId, out h))
                return;
            if (store.HostsBySid.TryGetValue(h.Sid, out var cur) && cur == h)
                store.HostsBySid.Remove(h.Sid);
            viewers = store.ViewerIdsOf(h.Sid);
            if (store.Grace.Remove(h.Sid, out var earlier))
                earlier.Cancel();
            store.Grace[h.Sid] = grace;
            companies = store.CompaniesWithKey(h.StableKey);
            if (h.CompanyId is { } own)
                companies.Add(own);
        }

        _ = HostGraceAsync(store, h.Sid, grace);
        if (viewers.Count > 0)
            await store.Remote.Clients.Clients(viewers).SendAsync("WaitingForHost");
        await store.NotifyDirectoryAsync(companies);
    }

    private static async Task HostGraceAsync(Store store, string sid, CancellationTokenSource grace)
    {
        try
        {
            await Task.Delay(HostGrace, grace.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        List<string> gone;
        lock (store.Gate)
        {
            if (!store.Grace.TryGetValue(sid, out var cur) || cur != grace)
                return;
            store.Grace.Remove(sid);
            if (store.HostsBySid.ContainsKey(sid))
                return;
            var viewers = store.Viewers.Values.Where(v => v.Sid == sid).ToList();
            foreach (var v in viewers)
                RemoveViewer(store, v);
            gone = viewers.Select(v => v.ConnectionId).ToList();
        }

        if (gone.Count > 0)
            await store.Remote.Clients.Clients(gone).SendAsync("HostDisconnected");
    }

    private static async Task ApprovalTimeoutAsync(Store store, PendingRequest p)
    {
        try
        {
            await Task.Delay(ApprovalTimeout, p.Timeout.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (store.Gate)
        {
            if (!store.Pending.TryGetValue(p.Id, out var cur) || cur != p)
                return;
            store.Pending.Remove(p.Id);
        }

        await store.Remote.Clients.Client(p.ViewerConnectionId).SendAsync("RemoteAccessTimedOut");
    }

    private static async Task TimeLimitAsync(Store store, ViewerConn v, int minutes)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(minutes), v.TimeLimit!.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (store.Gate)
        {
            if (!store.Viewers.TryGetValue(v.ConnectionId, out var cur) || cur != v)
                return;
        }

        await store.Remote.Clients.Client(v.ConnectionId).SendAsync("SessionTimeLimitExpired", minutes);
        await LeaveAsync(store, v.ConnectionId);
    }
}
