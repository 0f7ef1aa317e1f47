/*
 * Connects a remote-desktop viewer to a SignalR hub over MessagePack and relays the session both
 * ways. Two static helpers each open a short-lived connection to pre-check a session ID or verify
 * a password, and treat any failure as "go ahead". ConnectAsync builds a long-lived connection,
 * maps hub callbacks to public events, runs the approval handshake, finalizes access and only then
 * stores the connection. Input, clipboard, monitor and chunked Base64 file-upload calls go through
 * that stored connection and send the session ID and secret each time. After an automatic
 * reconnect the handshake runs again; if it fails, the connection is stopped so the Closed event
 * reaches the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using JalteTix.AgentCore;

namespace JalteTix.Viewer;

/// <summary>
/// Holds one live hub connection at a time; each ConnectAsync call disposes the previous one first,
/// and the shared fields below describe whichever connection was set up last.
/// </summary>
public sealed class ViewerHubClient : IAsyncDisposable
{
    /// <summary>
    /// Upload ceiling of 200 MiB (209,715,200 bytes); larger files are refused before any hub call
    /// is made.
    /// </summary>
    public const long MaxFileBytes = 200L * 1024 * 1024;
    /// <summary>
    /// Each upload chunk holds 256 KiB of raw bytes, which becomes a 349,528-character Base64
    /// string, so a file at the size limit is sent in 800 chunks.
    /// </summary>
    public const int FileChunkSize = 256 * 1024;

    /// <summary>
    /// Set only after the handshake and FinalizeRemoteAccess both succeed, so every sender below
    /// sees null until the session is fully joined.
    /// </summary>
    private HubConnection? _connection;
    private string _sessionId = "";
    private string _secret = "";
    private string _viewerDisplayName = "";
    private string _viewerStableMachineKey = "";
    /// <summary>
    /// Set by DisposeAsync so the Closed handler stays silent when the close is intentional;
    /// ConnectAsync clears it again after tearing down the old connection.
    /// </summary>
    private bool _disposeRequested;
    private string? _accessToken;
    /// <summary>
    /// When true, no password is sent and joining depends only on the host's approval.
    /// </summary>
    private bool _requestPermissionOnly;
    /// <summary>
    /// Filled by the RemoteAccessApproved, RemoteAccessRejected and RemoteAccessTimedOut callbacks;
    /// a fresh instance is created for each handshake, including the one after a reconnect.
    /// </summary>
    private TaskCompletionSource<bool>? _remoteAccessApprovalWait;

    /// <summary>
    /// True only while a stored connection reports Connected; it stays false during reconnect
    /// attempts and before the first handshake has finished.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>Son kurulan canlı bağlantının normalize MID’i; yerel kayıt adlandırması için kullanılır.</summary>
    public string ConnectedSessionId => _sessionId;

    /// <summary>Temsilci servise gönderilen görünür görünüm adı (MID ile birlikte özetlenir).</summary>
    public string RegisteredViewerDisplayName => _viewerDisplayName;

    public event Action? WaitingForHost;
    public event Action<int, int>? ScreenSize;
    public event Action<MonitorListItem[]>? MonitorListReceived;
    /// <summary>
    /// Raised with the image bytes and a string taken from the hub; nulls from the hub become an
    /// empty array and "default".
    /// </summary>
    public event Action<byte[], string>? ScreenFrame;
    public event Action<string>? RemoteClipboardText;
    public event Action? HostDisconnected;
    /// <summary>Mechanical disconnect: the client loses its Hub connection and auto-reconnect starts.</summary>
    public event Action<Exception?>? HubReconnecting;
    /// <summary>Mechanical disconnect if auto-reconnect also fails, or the connection is closed for another reason.</summary>
    public event Action<Exception?>? HubConnectionClosed;
    /// <summary>
    /// Download arguments are the transfer ID, file name and total size; chunks then arrive with a
    /// sequence number, Base64 data and a last-chunk flag, and are forwarded without any checks.
    /// </summary>
    public event Action<string, string, long>? DownloadBegin;
    public event Action<string, int, string, bool>? DownloadChunk;
    public event Action? Reconnected;
    public event Action<bool, int>? SessionPresence;
    public event Action? SessionTerminatedByHost;
    public event Action<int>? SessionTimeLimitExpired;
    public event Action<int>? AnonymousSessionTimeLimitStarted;
    public event Action<string>? LocalPhysicalInputBlockNotApplied;
    /// <summary>Oturum sonu kayıt sinyali geldi; true=müşteri kaydına bağlı, false=anonim.</summary>
    public event Action<long, bool>? ConnectionSessionLogged;

    /// <summary>
    /// The hub receives null instead of an empty secret, which is how permission-only sessions and
    /// blank passwords are sent.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>Kararlı makine anahtarını Hub URL’sine sorgu parametresi olarak ekler; boş veya 128 karakterden uzunsa URL değişmez.</summary>
    private static string AppendStableQueryToHubUrl(string hubUrl, string queryName, string? stableKey)
    {
        var sk = (stableKey ?? "").Trim();
        if (sk.Length is 0 or > 128)
            return hubUrl;
        var sep = hubUrl.IndexOf('?') is >= 0 ? '&' : '?';
        return hubUrl + sep + queryName + "=" + Uri.EscapeDataString(sk);
    }

    /// <summary>
    /// Kullanıcının yazdığı adresi Hub URL’sine çevirir: "host" veya ".../remoteHub".
    /// Şema yoksa http:// varsayılır.
    /// </summary>
    public static string NormalizeHubUrl(string input)
    {
        var s = input.Trim();
        if (s.Length == 0)
            return s;
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "http://" + s;
        // Trailing slashes are trimmed first so that "host/remoteHub/" is recognized and does not
        // end up as ".../remoteHub/remoteHub".
        s = s.TrimEnd('/');
        if (!s.EndsWith("/remoteHub", StringComparison.OrdinalIgnoreCase))
            s += "/remoteHub";
        return s;
    }

    /// <summary>Ağ ayarlarındaki URL (http://host veya .../remoteHub) → kök http(s)://host. Boş → boş.</summary>
    public static string HubUrlToApiBase(string? hubOrBaseInput)
    {
        var s = (hubOrBaseInput ?? "").Trim();
        if (s.Length == 0)
            return "";
        s = NormalizeHubUrl(s).TrimEnd('/');
        if (s.EndsWith("/remoteHub", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(0, s.Length - "/remoteHub".Length);
        return s;
    }

    /// <summary>
    /// Keeps digits only, so "123 456-789" becomes "123456789"; a null input gives an empty string.
    /// </summary>
    public static string NormalizeSessionId(string raw) =>
        new((raw ?? "").Where(char.IsDigit).ToArray());

    /// <summary>MID için anlık çevrimiçi ön kontrol; ağ veya bilinmeyen hatada çevrimiçi varsayılır ve parola istenir.</summary>
    public static async Task<RemoteSessionPreviewResult> PreviewRemoteSessionConnectAsync(
        string hubUrl,
        string sessionIdRaw,
        string viewerStableMachineKey,
        string? accessToken,
        CancellationToken ct = default)
    {
        // IDs shorter than six digits are turned away locally, with no network call.
        var norm = NormalizeSessionId(sessionIdRaw);
        if (norm.Length < 6)
            return new RemoteSessionPreviewResult { Online = false, AllowAccessPasswordPrompt = false, Message = "Geçerli bir oturum ID girin." };

        // A blank token is dropped, so no Authorization header is sent at all.
        var token = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken.Trim();
        var connUrl = AppendStableQueryToHubUrl(hubUrl.Trim(), "vsk", viewerStableMachineKey);
        await using var conn = new HubConnectionBuilder()
            .WithUrl(connUrl, o =>
            {
                if (token is { Length: > 0 })
                    o.AccessTokenProvider = () => Task.FromResult<string?>(token);
                // Each connection gets its own handler, for the same reason as in ConnectAsync.
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                o.ApplicationMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.TransportMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
            })
            .AddMessagePackProtocol()
            .Build();

        try
        {
            using var op = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect and the invoke share one 22-second budget that is linked to the caller's
            // token.
            op.CancelAfter(TimeSpan.FromSeconds(22));

            await conn.StartAsync(op.Token).ConfigureAwait(false);
            return await conn.InvokeAsync<RemoteSessionPreviewResult>(
                    "PreviewRemoteSessionConnect",
                    norm,
                    op.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including a timeout or cancellation, reports the session as online and
            // allows the password prompt, so the real connect attempt makes the final decision.
            return new RemoteSessionPreviewResult
            {
                Online = true, AllowAccessPasswordPrompt = true, Message = null
            };
        }
    }

    /// <summary>
    /// MID yazıldığında en güncel Hub’a yalnızca parolayı doğrular (hostun Devam onayı gönderilmez).
    /// Ağ veya bilinmeyen hata: true (gerçek bağlantı yolu son kapıdır).
    /// </summary>
    public static async Task<RemoteAccessVerifyResult> VerifyRemoteAccessSecretAsync(
        string hubUrl,
        string sessionIdRaw,
        string? viewerAccessSecret,
        string? viewerStableMachineKey,
        string? accessToken,
        CancellationToken ct = default)
    {
        // Same six-digit check as the preview; this is the only result here that can be a refusal
        // without any network call.
        var norm = NormalizeSessionId(sessionIdRaw);
        if (norm.Length < 6)
            return new RemoteAccessVerifyResult { Ok = false, Message = "Geçerli bir oturum ID girin." };

        var token = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken.Trim();
        var connUrl = AppendStableQueryToHubUrl(hubUrl.Trim(), "vsk", viewerStableMachineKey);
        await using var conn = new HubConnectionBuilder()
            .WithUrl(connUrl, o =>
            {
                if (token is { Length: > 0 })
                    o.AccessTokenProvider = () => Task.FromResult<string?>(token);
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                o.ApplicationMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.TransportMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
            })
            .AddMessagePackProtocol()
            .Build();

        try
        {
            using var op = CancellationTokenSource.CreateLinkedTokenSource(ct);
            op.CancelAfter(TimeSpan.FromSeconds(22));
            await conn.StartAsync(op.Token).ConfigureAwait(false);
            return await conn.InvokeAsync<RemoteAccessVerifyResult>(
                    "VerifyRemoteAccessSecret",
                    norm,
                    viewerAccessSecret,
                    op.Token)
                .ConfigureAwait(false);
        }
        catch
        {
            // Failures count as a passed check; ConnectAsync and FinalizeRemoteAccess still check
            // the password again.
            return new RemoteAccessVerifyResult { Ok = true, Message = null };
        }
    }

    /// <summary>Kullanıcı ve makine adından en çok 56 karakterlik görünüm adı.</summary>
    public static string RecommendedViewerDisplayName()
    {
        try
        {
            // Reading the user or machine name can throw, which is why the fallback name below
            // exists.
            var u = Environment.UserName;
            var m = Environment.MachineName;
            var s = u + " @ " + m;
            // Example: a 70-character "user @ machine" string is cut to its first 56 characters,
            // the same limit ConnectAsync applies.
            return s.Length > 56 ? s.Substring(0, 56) : s;
        }
        catch
        {
            return "LEAN Viewer";
        }
    }

    public Task<bool> ConnectAsync(string hubUrl, string sessionId, string secret, CancellationToken ct = default)
        => ConnectAsync(hubUrl, sessionId, secret, viewerDisplayName: null, viewerStableMachineKey: null, accessToken: null, requestPermissionOnly: false, ct);

    public Task<bool> ConnectAsync(string hubUrl, string sessionId, string secret, string? viewerDisplayName, CancellationToken ct = default)
        => ConnectAsync(hubUrl, sessionId, secret, viewerDisplayName, viewerStableMachineKey: null, accessToken: null, requestPermissionOnly: false, ct);

    public Task<bool> ConnectAsync(string hubUrl, string sessionId, string secret, string? viewerDisplayName, string? viewerStableMachineKey, CancellationToken ct = default)
        => ConnectAsync(hubUrl, sessionId, secret, viewerDisplayName, viewerStableMachineKey, accessToken: null, requestPermissionOnly: false, ct);

    /// <summary>Hub bağlantısı için isteğe bağlı erişim belirteci (Bearer). Paroladan bağımsız.</summary>
    public Task<bool> ConnectAsync(string hubUrl, string sessionId, string secret, string? viewerDisplayName, string? viewerStableMachineKey, string? accessToken, CancellationToken ct = default)
        => ConnectAsync(hubUrl, sessionId, secret, viewerDisplayName, viewerStableMachineKey, accessToken, requestPermissionOnly: false, ct);

    /// <summary>requestPermissionOnly=true ise parola gönderilmez; bağlantı hostun onayına bağlıdır.</summary>
    public async Task<bool> ConnectAsync(
        string hubUrl,
        string sessionId,
        string secret,
        string? viewerDisplayName,
        string? viewerStableMachineKey,
        string? accessToken,
        bool requestPermissionOnly,
        CancellationToken ct = default)
    {
        // Tears down any earlier connection; this also sets _disposeRequested, so the old
        // connection's Closed event does not reach HubConnectionClosed.
        await DisposeAsync().ConfigureAwait(false);
        // Cleared only after the old connection has been disposed, so that a later unplanned close
        // of the new connection is reported.
        _disposeRequested = false;
        _requestPermissionOnly = requestPermissionOnly;

        _sessionId = NormalizeSessionId(sessionId);
        // In permission-only mode the secret is blanked even when the caller passed one, so
        // neither the handshake nor later calls carry a password.
        _secret = requestPermissionOnly ? "" : (secret?.Trim() ?? "");
        var nm = string.IsNullOrWhiteSpace(viewerDisplayName) ? RecommendedViewerDisplayName() : viewerDisplayName.Trim();
        // Names are trimmed and capped at 56 characters; a blank name falls back to the user and
        // machine name.
        _viewerDisplayName = nm.Length > 56 ? nm.Substring(0, 56) : nm;
        _viewerStableMachineKey = (viewerStableMachineKey ?? "").Trim();
        _accessToken = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken.Trim();

        // The stable key goes in the query string on every connect, negotiate and reconnect
        // request.
        var connViewerUrl = AppendStableQueryToHubUrl(hubUrl.Trim(), "vsk", _viewerStableMachineKey);
        var conn = new HubConnectionBuilder()
            .WithUrl(connViewerUrl, o =>
            {
                // The provider lambda reads the field when it runs, not the local copy, so
                // requests made after the token field changes see the new value.
                var tok = _accessToken;
                if (tok is { Length: > 0 })
                    o.AccessTokenProvider = () => Task.FromResult<string?>(_accessToken);
                // A fresh handler per connection: the connection disposes its handler when it
                // stops, and a reconnect with a disposed one never gets through.
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                o.ApplicationMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.TransportMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
            })
            .WithAutomaticReconnect(new ViewerSignalRReconnectPolicy())
            .AddMessagePackProtocol()
            .Build();

        // The connection counts as lost after 2 minutes with no server message, and the client
        // pings every 15 seconds so the server sees it as alive.
        conn.ServerTimeout = TimeSpan.FromMinutes(2);
        conn.KeepAliveInterval = TimeSpan.FromSeconds(15);

        conn.On("WaitingForHost", () => WaitingForHost?.Invoke());

        conn.On<int, int>("ScreenSize", (w, h) => ScreenSize?.Invoke(w, h));

        // Null payloads are replaced with empty arrays or strings so subscribers never need null
        // checks.
        conn.On<MonitorListItem[]>("MonitorList", (m) => MonitorListReceived?.Invoke(m ?? Array.Empty<MonitorListItem>()));

        conn.On<byte[], string>("ScreenFrame", (jpg, css) => ScreenFrame?.Invoke(jpg ?? Array.Empty<byte>(), css ?? "default"));
        conn.On<string>("RemoteClipboardText", (t) => RemoteClipboardText?.Invoke(t ?? ""));

        conn.On("HostDisconnected", () => HostDisconnected?.Invoke());

        conn.On<bool, int>("SessionPresence", (agentOk, viewers) => SessionPresence?.Invoke(agentOk, viewers));

        conn.On("TerminateSessionByHost", () => SessionTerminatedByHost?.Invoke());
        conn.On<int>("SessionTimeLimitExpired", (m) => SessionTimeLimitExpired?.Invoke(m));
        conn.On<int>("AnonymousSessionTimeLimitStarted", (m) => AnonymousSessionTimeLimitStarted?.Invoke(m));
        conn.On<string>("LocalPhysicalInputBlockNotApplied", (m) => LocalPhysicalInputBlockNotApplied?.Invoke(m ?? ""));

        conn.On<string, string, long>("ReceiveDownloadBegin", (tid, name, total) => DownloadBegin?.Invoke(tid, name, total));
        conn.On<string, int, string, bool>("ReceiveDownloadChunk", (tid, seq, b64, last) => DownloadChunk?.Invoke(tid, seq, b64, last));
        conn.On<long, bool>("ConnectionSessionLogged", (rowId, targetHasCustomer) => ConnectionSessionLogged?.Invoke(rowId, targetHasCustomer));

        // These three callbacks only finish the pending handshake wait; a late callback after the
        // wait has completed does nothing because TrySetResult ignores it.
        conn.On<bool?>("RemoteAccessApproved", () => _remoteAccessApprovalWait?.TrySetResult(true));
        conn.On<bool?>("RemoteAccessRejected", () => _remoteAccessApprovalWait?.TrySetResult(false));
        conn.On<bool?>("RemoteAccessTimedOut", () => _remoteAccessApprovalWait?.TrySetResult(false));

        // Subscribed before StartAsync, but ReregisterAsync returns early until _connection has
        // been stored, so a reconnect during the first handshake does not start a second
        // handshake.
        conn.Reconnected += async _ =>
        {
            await ReregisterAsync().ConfigureAwait(false);
        };

        try
        {
            await conn.StartAsync(ct).ConfigureAwait(false);

            // A refusal, an unsuccessful begin result, a host timeout or the 125-second limit all
            // dispose this connection and return false instead of throwing.
            if (!await RunRemoteAccessHandshakeAsync(conn, ct).ConfigureAwait(false))
            {
                await conn.DisposeAsync().ConfigureAwait(false);
                return false;
            }

            // Approval alone is not enough; the hub must also accept this final call before the
            // connection is kept.
            var ok = await conn.InvokeAsync<bool>("FinalizeRemoteAccess", _sessionId, NullIfEmpty(_secret), ct).ConfigureAwait(false);
            if (!ok)
            {
                await conn.DisposeAsync().ConfigureAwait(false);
                return false;
            }
        }
        catch
        {
            // The connection is not stored yet, so nothing else would ever dispose it.
            await conn.DisposeAsync().ConfigureAwait(false);
            // Exceptions, including cancellation, reach the caller after cleanup.
            throw;
        }

        // Reconnecting and Closed are subscribed only after the join succeeds, so a connection
        // that fails during setup never raises HubReconnecting or HubConnectionClosed.
        _connection = conn;
        conn.Reconnecting += error =>
        {
            HubReconnecting?.Invoke(error);
            return Task.CompletedTask;
        };
        // The Closed handler is the path by which a failed re-registration in ReregisterAsync
        // reaches the window.
        conn.Closed += error =>
        {
            if (!_disposeRequested)
                HubConnectionClosed?.Invoke(error);
            return Task.CompletedTask;
        };
        return true;
    }

    /// <summary>
    /// Asks the hub to start an access request, then waits for the host's answer, which arrives
    /// through the callbacks registered in ConnectAsync; returns true only on approval.
    /// </summary>
    private async Task<bool> RunRemoteAccessHandshakeAsync(HubConnection conn, CancellationToken ct)
    {
        // The hub callbacks complete this source; asynchronous continuations keep the waiting code
        // from running inside the connection's callback dispatch.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before BeginRemoteAccessRequest is invoked so that an answer arriving straight
        // after the request is not lost.
        _remoteAccessApprovalWait = tcs;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The caller's token and a 125-second limit both end the wait with false instead of an
        // exception; the same token also cancels the begin call.
        linked.CancelAfter(TimeSpan.FromSeconds(125));
        using var _reg = linked.Token.Register(() => tcs.TrySetResult(false));

        // Arguments are the session ID, the secret (null in permission-only mode or when blank),
        // the display name and the permission-only flag.
        var begun = await conn.InvokeAsync<RemoteAccessBeginResult>(
                "BeginRemoteAccessRequest",
                _sessionId,
                _requestPermissionOnly ? null : NullIfEmpty(_secret),
                _viewerDisplayName,
                _requestPermissionOnly,
                linked.Token)
            .ConfigureAwait(false);
        // A failed begin result returns at once, and the wait below is never awaited.
        if (!begun.Success)
            return false;

        // Completes on approval, rejection, host timeout or local timeout; only approval gives
        // true.
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after each automatic reconnect, because the new server-side connection must be approved
    /// and finalized again before input is accepted.
    /// </summary>
    private async Task ReregisterAsync()
    {
        try
        {
            // Returns early, without stopping anything, if the connection is not stored yet or has
            // dropped again.
            if (_connection?.State != HubConnectionState.Connected)
                return;

            // Both the handshake and FinalizeRemoteAccess run under this one 125-second budget.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(125));
            var ok = await RunRemoteAccessHandshakeAsync(_connection!, timeout.Token).ConfigureAwait(false);
            var finalized = ok && await _connection!.InvokeAsync<bool>(
                "FinalizeRemoteAccess", 
                _sessionId, 
                NullIfEmpty(_secret), 
                timeout.Token).ConfigureAwait(false);
            
            // On success only Reconnected is raised; on refusal, timeout or any exception the code
            // below stops the connection.
            if (finalized)
            {
                Reconnected?.Invoke();
                return;
            }
        }
        catch
        {
            // Handled below like a refusal.
        }

        // The session was not joined again: the connection is stopped, so Closed tells the window.
        if (_connection is { } c)
            await c.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each input call sends the session ID and secret with it; when not connected, nothing is sent
    /// and a completed task is returned.
    /// </summary>
    public Task SendMouseMoveAsync(int x, int y) =>
        InvokeIfConnected(c => c.InvokeAsync("MouseMove", _sessionId, NullIfEmpty(_secret), x, y));

    public Task SendMouseButtonAsync(int button, bool isDown) =>
        InvokeIfConnected(c => c.InvokeAsync("MouseButton", _sessionId, NullIfEmpty(_secret), button, isDown));

    public Task SendMouseWheelAsync(int delta) =>
        InvokeIfConnected(c => c.InvokeAsync("MouseWheel", _sessionId, NullIfEmpty(_secret), delta));

    public Task SendKeyEventAsync(int virtualKey, bool isDown) =>
        InvokeIfConnected(c => c.InvokeAsync("KeyEvent", _sessionId, NullIfEmpty(_secret), virtualKey, isDown));

    /// <summary>Unicode karakteri tuş eşlemesinden bağımsız olarak hedefe yazdırır.</summary>
    public Task SendUnicodeTypeCharAsync(int codePoint) =>
        InvokeIfConnected(c =>
            c.InvokeAsync("UnicodeTypeChar", _sessionId, NullIfEmpty(_secret), codePoint));

    /// <summary>Hedefte basılı kalmış değiştirici tuşların (Ctrl/Alt/Shift) serbest bırakılmasını ister.</summary>
    public Task SendKeyboardClearModifiersAsync() =>
        InvokeIfConnected(c => c.InvokeAsync("KeyboardClearModifiers", _sessionId, NullIfEmpty(_secret)));

    /// <summary>Temsilci → hedef pano metin aktarımı.</summary>
    public Task SendClipboardTextToAgentAsync(string text) =>
        InvokeIfConnected(c => c.InvokeAsync("ClipboardTextToAgent", _sessionId, NullIfEmpty(_secret), text));

    /// <summary>
    /// The index is passed on unchecked; valid values depend on the list sent in MonitorList.
    /// </summary>
    public Task SendSetCaptureScreenAsync(int monitorIndex) =>
        InvokeIfConnected(c => c.InvokeAsync("SetCaptureScreen", _sessionId, NullIfEmpty(_secret), monitorIndex));

    /// <summary>Hedefte yerel fiziksel girişi engeller veya açar; bağlı değilse false döner.</summary>
    public async Task<bool> SendSetLocalPhysicalInputBlockedAsync(bool blocked)
    {
        // The value is read into a local once so that the state check and the invoke use the same
        // connection even if DisposeAsync runs in between.
        var c = _connection;
        if (c is null || c.State != HubConnectionState.Connected)
            return false;
        return await c.InvokeAsync<bool>("SetLocalPhysicalInputBlocked", _sessionId, NullIfEmpty(_secret), blocked).ConfigureAwait(false);
    }

    public Task SendRequestMonitorListAsync() =>
        InvokeIfConnected(c => c.InvokeAsync("RequestMonitorList", _sessionId, NullIfEmpty(_secret)));

    /// <summary>Temsilci → host dosya yükü (Hub üzerinden parça parça).</summary>
    public Task<bool> SendFileToAgentAsync(
        string filePath,
        IProgress<string>? progress,
        CancellationToken ct = default)
        => SendFileToAgentAsync(filePath, uploadMode: 0, progress, ct);

    /// <summary>
    /// Returns false when not connected, when the file is missing or too large, or when the hub
    /// refuses BeginUploadToAgent; the default overload passes mode 0 and the clipboard batch
    /// passes 1.
    /// </summary>
    public async Task<bool> SendFileToAgentAsync(
        string filePath,
        int uploadMode,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (_connection is not { State: HubConnectionState.Connected } conn)
            return false;

        // Relative paths are resolved against the current directory before the existence check.
        var full = Path.GetFullPath(filePath);
        if (!File.Exists(full))
            return false;

        var info = new FileInfo(full);
        if (info.Length > MaxFileBytes)
            return false;

        // The "N" format gives 32 hex digits with no dashes; every chunk carries this ID together
        // with a sequence number that starts at 0.
        var transferId = Guid.NewGuid().ToString("N");
        if (!await conn.InvokeAsync<bool>(
                "BeginUploadToAgent",
                _sessionId,
                NullIfEmpty(_secret),
                transferId,
                info.Name,
                info.Length,
                uploadMode,
                ct)
            .ConfigureAwait(false))
            return false;

        using var fs = info.OpenRead();
        // One buffer is reused for every chunk, which is safe because each chunk is Base64-encoded
        // before the next read.
        var buffer = new byte[FileChunkSize];
        var seq = 0;
        long remaining = info.Length;

        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Example: a 600 KiB file is read as 256, 256 and 88 KiB chunks.
            var toRead = (int)Math.Min(FileChunkSize, remaining);
            var read = await fs.ReadAsync(buffer, 0, toRead, ct).ConfigureAwait(false);
            // If the file gets shorter while it is being read, the loop ends early and the method
            // still returns true.
            if (read == 0)
                break;

            remaining -= read;
            // The final chunk carries last=true, which is the only end-of-file signal the hub
            // gets; an empty file sends Begin but no chunks.
            var last = remaining == 0;
            // Each chunk is encoded separately, so the hub has to decode chunks one at a time and
            // cannot join the strings first.
            var b64 = Convert.ToBase64String(buffer, 0, read);
            // For the 600 KiB example this gives 42, 85 and then 100 percent; the progress text is
            // reported before each chunk is sent.
            var pct = info.Length > 0 ? (int)((info.Length - remaining) * 100 / info.Length) : 100;
            progress?.Report($"{info.Name} — %{Math.Min(100, pct)}");

            // Each chunk is awaited before the next read, so chunks are sent one at a time and in
            // order.
            await conn.InvokeAsync("UploadChunkToAgent", _sessionId, NullIfEmpty(_secret), transferId, seq++, b64, last, ct).ConfigureAwait(false);
        }

        // Returning true means every chunk was sent, not that the host has written the file.
        return true;
    }

    /// <summary>Birden çok dosyayı tek pano işlemi olarak yüklemek için grup modu.</summary>
    public async Task<bool> BeginClipboardFileBatchAsync(CancellationToken ct)
    {
        // Returns false without calling the hub when not connected, so the caller can skip the
        // batch.
        if (_connection is not { State: HubConnectionState.Connected } c)
            return false;
        await c.InvokeAsync("BeginClipboardFileBatch", _sessionId, NullIfEmpty(_secret), ct).ConfigureAwait(false);
        return true;
    }

    public async Task CompleteClipboardFileBatchAsync(CancellationToken ct)
    {
        if (_connection is not { State: HubConnectionState.Connected } c)
            return;
        await c.InvokeAsync("CompleteClipboardFileBatch", _sessionId, NullIfEmpty(_secret), ct).ConfigureAwait(false);
    }

    /// <summary>Explorer → pano: her dosya sırayla yüklenir; grup sonunda tamamlanır.</summary>
    public async Task<bool> SendClipboardFilesToAgentAsync(
        IReadOnlyList<string> filePaths,
        IProgress<string>? progress,
        CancellationToken ct = default)
    {
        // An empty list succeeds at once without opening a batch.
        if (filePaths.Count == 0) return true;
        if (!await BeginClipboardFileBatchAsync(ct).ConfigureAwait(false))
            return false;
        try
        {
            var n = 0;
            foreach (var path in filePaths)
            {
                ct.ThrowIfCancellationRequested();
                // The first failed file stops the loop with false; files already uploaded are not
                // undone.
                if (!await SendFileToAgentAsync(path, uploadMode: 1, progress, ct).ConfigureAwait(false))
                    return false;
                n++;
                progress?.Report($"Pano dosyası {n}/{filePaths.Count}");
            }
            return true;
        }
        finally
        {
            // The batch is closed on success, failure or exception; the call does nothing if the
            // connection has dropped.
            await CompleteClipboardFileBatchAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared guard for the fire-and-forget senders: when not connected they do nothing and return
    /// a completed task rather than throwing.
    /// </summary>
    private Task InvokeIfConnected(Func<HubConnection, Task> fn)
    {
        if (_connection is not { State: HubConnectionState.Connected } c)
            return Task.CompletedTask;
        return fn(c);
    }

    /// <summary>Oturum sonunu isteğe bağlı notla Hub’a bildirir; bağlı değilse veya hata olursa false.</summary>
    public async Task<bool> SubmitConnectionSessionEndAsync(string? note, CancellationToken ct = default)
    {
        if (_connection is not { State: HubConnectionState.Connected } c)
            return false;
        try
        {
            // Sends only the note, with no session ID or secret; exceptions, including
            // cancellation, turn into false.
            await c.InvokeAsync("SubmitConnectionSessionEnd", note, ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used both by callers and at the start of every ConnectAsync; the session ID, secret and
    /// display name are kept, so ConnectedSessionId still shows the last session.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // HubConnection.DisposeAsync sırasında tetiklenen Closed dönüşüne iptal gürültüsü istemez.
        _disposeRequested = true;
        // The field is cleared before the awaited dispose, so concurrent senders see no connection
        // while the teardown is still running.
        var c = _connection;
        _connection = null;
        _accessToken = null;
        _requestPermissionOnly = false;
        if (c is not null)
        {
            try
            {
                await c.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }
    }
}
