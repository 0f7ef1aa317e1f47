using System.Diagnostics;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace JalteTix.AgentCore;

/// <summary>
/// Gömülü paylaşım ajanı: bu bilgisayarın ekranını /remoteHub üzerinden oturum ID ile paylaşır,
/// görüntüleyiciden gelen fare/klavye/pano/dosya komutlarını <see cref="IAgentDesktopBackend"/>'e iletir.
/// </summary>
public sealed class AgentHost
{
    private const int DownloadChunkBytes = 256 * 1024;

    private readonly Action<string> _log;
    private readonly IAgentDesktopBackend _backend;
    private readonly object _gate = new();
    private readonly ScreenMetrics _metrics = new();
    private readonly Dictionary<string, Upload> _uploads = new(StringComparer.Ordinal);
    private readonly List<string> _clipboardBatch = new();

    private HubConnection? _conn;
    private CancellationTokenSource? _loopCts;
    private string _sid = "";
    private string? _accessPassword;
    private bool _allowAccessPassword;
    private string? _stableMachineKey;
    private int _fps = RemoteDesktopStreamDefaults.EmbeddedShareDefaultFps;
    private int _maxStreamWidth = RemoteDesktopStreamDefaults.EmbeddedShareMaxStreamWidth;
    private volatile int _viewerCount;
    private volatile bool _sendSizeNext;
    private bool _batchOpen;
    private string? _lastClipText;
    private string _lastClipFilesKey = "";

    public AgentHost(Action<string> log, IAgentDesktopBackend backend)
    {
        _log = log ?? (_ => { });
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
    }

    /// <summary>StopAsync istenmeden bağlantı kapandığında (yeniden bağlanma da başarısızsa) tetiklenir.</summary>
    public event EventHandler? Terminated;

    /// <summary>Görüntüleyici bağlanma izni istiyor: (istekId, görüntüleyiciEtiketi, parolaVeyaNull).</summary>
    public event Action<string, string, string?>? IncomingRemoteAccessRequest;

    /// <summary>Bir görüntüleyici oturuma katıldı: (etiket, toplamGörüntüleyici).</summary>
    public event Action<string, int>? ViewerConnectedToast;

    /// <summary>Bir görüntüleyici ayrıldı: (etiket, kalanGörüntüleyici).</summary>
    public event Action<string, int>? ViewerDisconnectedToast;

    /// <summary>Kayıtta kullanılan erişim parolası; parola yoksa veya parola ile erişim kapalıysa "".</summary>
    public string ConnectionSecret { get; private set; } = "";

    /// <summary>Hub'a kayıtlı ve bağlantı açık (yeniden bağlanma sürerken de true).</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Arka ucun son yakalama motoru etiketi (tanılama).</summary>
    public string CapturePipelineLabel
    {
        get
        {
            try
            {
                return _backend.CapturePipelineLabel ?? "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Hub'a bağlanır ve oturum ID ile kaydolur; hub reddederse veya bağlantı kurulamazsa istisna fırlatır.
    /// Çalışıyorsa önce durdurur.
    /// </summary>
    public async Task StartAsync(
        string hubUrl,
        string sessionDigits,
        string? accessPassword,
        int fps,
        int maxStreamWidth,
        CaptureRegion? captureRegion,
        CancellationToken ct,
        string stableMachineKey,
        bool allowAccessPassword)
    {
        if (IsRunning || _conn is not null)
            await StopAsync().ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var sid = new string((sessionDigits ?? "").Where(char.IsDigit).ToArray());
        if (sid.Length == 0)
            throw new ArgumentException("Geçersiz oturum ID.", nameof(sessionDigits));
        if (string.IsNullOrWhiteSpace(hubUrl))
            throw new ArgumentException("Sunucu adresi boş.", nameof(hubUrl));

        var pwd = (accessPassword ?? "").Trim();
        _sid = sid;
        _accessPassword = pwd.Length == 0 ? null : pwd;
        _allowAccessPassword = allowAccessPassword;
        _stableMachineKey = string.IsNullOrWhiteSpace(stableMachineKey) ? null : stableMachineKey.Trim();
        // With password access turned off, a matching secret must not auto-approve anyone.
        ConnectionSecret = allowAccessPassword ? pwd : "";
        _fps = CompatMath.Clamp(fps <= 0 ? RemoteDesktopStreamDefaults.EmbeddedShareDefaultFps : fps,
            RemoteDesktopStreamDefaults.MinFps, RemoteDesktopStreamDefaults.MaxFps);
        _maxStreamWidth = CompatMath.Clamp(maxStreamWidth <= 0 ? RemoteDesktopStreamDefaults.EmbeddedShareMaxStreamWidth : maxStreamWidth,
            RemoteDesktopStreamDefaults.MinStreamWidth, RemoteDesktopStreamDefaults.MaxStreamWidth);
        _viewerCount = 0;
        _lastClipText = null;
        _lastClipFilesKey = "";
        lock (_gate)
        {
            _metrics.StreamW = 0;
            _metrics.StreamH = 0;
        }

        ApplyCaptureRegion(captureRegion);

        var conn = BuildConnection(hubUrl.Trim());
        try
        {
            await conn.StartAsync(ct).ConfigureAwait(false);
            var ok = await conn.InvokeAsync<bool>("RegisterHost", _sid, _accessPassword, _allowAccessPassword,
                _stableMachineKey, HostLabel(), ct).ConfigureAwait(false);
            if (!ok)
                throw new InvalidOperationException(
                    "Bu oturum ID şu anda başka bir bilgisayar tarafından kullanılıyor. Yeni bir ID alıp tekrar deneyin.");
        }
        catch
        {
            await DisposeConnectionAsync(conn).ConfigureAwait(false);
            throw;
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate)
        {
            _conn = conn;
            _loopCts = cts;
            IsRunning = true;
        }

        Log($"Yerel paylaşım hub'a kayıtlı (ID {_sid}).");
        _ = RunLoopsAsync(conn, cts);
    }

    /// <summary>Oturumu sonlandırır (görüntüleyicilere bildirir), bağlantıyı kapatır; Terminated tetiklenmez.</summary>
    public async Task StopAsync()
    {
        HubConnection? conn;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            conn = _conn;
            cts = _loopCts;
            // Clearing _conn first makes the Closed handler treat this close as requested.
            _conn = null;
            _loopCts = null;
            IsRunning = false;
        }

        CancelQuietly(cts);

        if (conn is not null)
        {
            if (conn.State == HubConnectionState.Connected)
            {
                try
                {
                    using var t = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await conn.InvokeAsync("TerminateSessionByHost", t.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("TerminateSessionByHost: " + ex.Message);
                }
            }

            await DisposeConnectionAsync(conn).ConfigureAwait(false);
        }

        ResetSessionState();
    }

    /// <summary>Bekleyen bağlantı isteğini yanıtlar; bağlı değilse yalnızca günlüğe yazar.</summary>
    public async Task RespondRemoteAccessRequestAsync(string requestId, bool accepted)
    {
        var conn = _conn;
        if (conn is null || conn.State != HubConnectionState.Connected)
        {
            Log("Bağlantı isteği yanıtlanamadı: hub bağlantısı yok.");
            return;
        }

        try
        {
            await conn.InvokeAsync("RespondRemoteAccessRequest", requestId, accepted).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("RespondRemoteAccessRequest: " + ex.Message);
        }
    }

    /// <summary>
    /// Akış pikselini (x, y) sanal masaüstü pikseline çevirir. Akış dışı değerler kenara kırpılır;
    /// masaüstü sınırı bilinmiyorsa akış boyutu (0,0 kökenli) kullanılır, akış boyutu bilinmiyorsa ölçek 1'dir.
    /// </summary>
    internal static (int X, int Y) MapStreamToDesktop(ScreenMetrics m, int x, int y)
    {
        var sw = m.StreamW;
        var sh = m.StreamH;
        var known = m.VirtualW > 0 && m.VirtualH > 0;
        var vx = known ? m.VirtualX : 0;
        var vy = known ? m.VirtualY : 0;
        var vw = known ? m.VirtualW : sw;
        var vh = known ? m.VirtualH : sh;
        if (sw <= 0 || sh <= 0)
        {
            // No frame yet: treat the stream as the desktop itself.
            sw = vw;
            sh = vh;
        }

        if (sw <= 0 || sh <= 0 || vw <= 0 || vh <= 0)
            return (x, y);

        var cx = CompatMath.Clamp(x, 0, sw - 1);
        var cy = CompatMath.Clamp(y, 0, sh - 1);
        var dx = vx + (int)((long)cx * vw / sw);
        var dy = vy + (int)((long)cy * vh / sh);
        return (CompatMath.Clamp(dx, vx, vx + vw - 1), CompatMath.Clamp(dy, vy, vy + vh - 1));
    }

    private HubConnection BuildConnection(string hubUrl)
    {
        var conn = new HubConnectionBuilder()
            .WithUrl(hubUrl, o =>
            {
                o.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                o.ApplicationMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.TransportMaxBufferSize = RemoteDesktopStreamDefaults.HubFrameBufferBytes;
                o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
            })
            .WithAutomaticReconnect()
            .AddMessagePackProtocol()
            .Build();
        conn.ServerTimeout = TimeSpan.FromMinutes(2);
        conn.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // Handlers run on the receive loop: they never await a hub invocation (sends are fire-and-forget).
        conn.On<string, string, string?>("IncomingRemoteAccessRequest", (id, label, secret) =>
            Safe("IncomingRemoteAccessRequest", () => IncomingRemoteAccessRequest?.Invoke(id ?? "", label ?? "", secret)));
        conn.On<string, int>("ViewerJoined", (label, count) => Safe("ViewerJoined", () =>
        {
            _viewerCount = Math.Max(0, count);
            _sendSizeNext = true;
            ViewerConnectedToast?.Invoke(label ?? "", count);
        }));
        conn.On<string, int>("ViewerLeft", (label, count) => Safe("ViewerLeft", () =>
        {
            _viewerCount = Math.Max(0, count);
            ViewerDisconnectedToast?.Invoke(label ?? "", count);
        }));
        conn.On<int, int>("MouseMove", (x, y) => Safe("MouseMove", () =>
        {
            (int X, int Y) p;
            lock (_gate)
                p = MapStreamToDesktop(_metrics, x, y);
            _backend.SetCursorPosition(p.X, p.Y);
        }));
        conn.On<int, bool>("MouseButton", (b, down) => Safe("MouseButton", () => _backend.MouseButton(b, down)));
        conn.On<int>("MouseWheel", d => Safe("MouseWheel", () => _backend.MouseWheel(d)));
        conn.On<int, bool>("KeyEvent", (vk, down) => Safe("KeyEvent", () => _backend.KeyEvent(vk, down)));
        conn.On<int>("UnicodeTypeChar", cp => Safe("UnicodeTypeChar", () => _backend.UnicodeTypeChar(cp)));
        conn.On("KeyboardClearModifiers", () => Safe("KeyboardClearModifiers", _backend.ClearStuckModifierKeys));
        conn.On<string>("ClipboardText", text => Safe("ClipboardText", () =>
        {
            // Remember it first so the clipboard poll does not echo it back.
            _lastClipText = text ?? "";
            _backend.SetClipboardUnicodeText(text ?? "");
        }));
        conn.On<int>("SetCaptureScreen", i => Safe("SetCaptureScreen", () => ApplyCaptureRegion(_backend.GetCaptureRegionForMonitor(i))));
        conn.On("RequestMonitorList", () => Safe("RequestMonitorList", () =>
        {
            var list = _backend.ListMonitors().Select(m => new MonitorListItem
            {
                Index = m.Index, Label = m.Label ?? "", Width = m.Width, Height = m.Height, IsPrimary = m.IsPrimary
            }).ToArray();
            Fire(conn, "HostMonitorList", list);
        }));
        conn.On<bool>("SetLocalPhysicalInputBlocked", blocked => OnSetPhysicalInputBlocked(conn, blocked));
        conn.On<string, string, long, int>("BeginUpload", (id, name, length, mode) =>
            Safe("BeginUpload", () => BeginUpload(id, name, length, mode)));
        conn.On<string, int, string, bool>("UploadChunk", (id, seq, b64, last) =>
            Safe("UploadChunk", () => UploadChunk(id, b64, last)));
        conn.On("BeginClipboardFileBatch", () => Safe("BeginClipboardFileBatch", () =>
        {
            lock (_gate)
            {
                _batchOpen = true;
                _clipboardBatch.Clear();
            }
        }));
        conn.On("CompleteClipboardFileBatch", () => Safe("CompleteClipboardFileBatch", CompleteClipboardBatch));

        conn.Reconnected += async connectionId =>
        {
            try
            {
                var ok = await conn.InvokeAsync<bool>("RegisterHost", _sid, _accessPassword, _allowAccessPassword,
                    _stableMachineKey, HostLabel()).ConfigureAwait(false);
                _sendSizeNext = true;
                if (ok)
                {
                    Log("Hub bağlantısı yenilendi, yeniden kayıt olundu.");
                    return;
                }

                Log("Yeniden kayıt reddedildi: oturum ID başka bir bilgisayarda.");
            }
            catch (Exception ex)
            {
                Log("Yeniden kayıt başarısız: " + ex.Message);
            }

            // Closing makes the Closed handler end the share and raise Terminated.
            _ = Task.Run(() => conn.StopAsync());
        };
        conn.Closed += error =>
        {
            OnConnectionClosed(conn, error);
            return Task.CompletedTask;
        };
        return conn;
    }

    private void OnConnectionClosed(HubConnection conn, Exception? error)
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            // A close after StopAsync (or of an old connection) is not reported.
            if (!ReferenceEquals(conn, _conn))
                return;
            cts = _loopCts;
            _conn = null;
            _loopCts = null;
            IsRunning = false;
        }

        CancelQuietly(cts);

        Log("Yerel paylaşım bağlantısı kapandı" + (error is null ? "." : ": " + error.Message));
        ResetSessionState();
        _ = Task.Run(() => DisposeConnectionAsync(conn));
        try
        {
            Terminated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log("Terminated: " + ex.Message);
        }
    }

    private async Task RunLoopsAsync(HubConnection conn, CancellationTokenSource cts)
    {
        try
        {
            await Task.WhenAll(
                Task.Run(() => CaptureLoopAsync(conn, cts.Token)),
                Task.Run(() => ClipboardLoopAsync(conn, cts.Token))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Paylaşım döngüsü: " + ex.Message);
        }
        finally
        {
            cts.Dispose();
        }
    }

    private async Task CaptureLoopAsync(HubConnection conn, CancellationToken ct)
    {
        var interval = 1000 / Math.Max(1, _fps);
        var sw = new Stopwatch();
        while (!ct.IsCancellationRequested)
        {
            if (_viewerCount <= 0 || conn.State != HubConnectionState.Connected)
            {
                await DelayAsync(200, ct).ConfigureAwait(false);
                continue;
            }

            sw.Restart();
            try
            {
                var (bytes, w, h, _) = await _backend.CaptureBgr24Async(_maxStreamWidth, ct).ConfigureAwait(false);
                if (bytes is null || w <= 0 || h <= 0)
                {
                    await DelayAsync(250, ct).ConfigureAwait(false);
                    continue;
                }

                var jpeg = _backend.EncodeBgr24AsJpeg(bytes, w, h, RemoteDesktopStreamDefaults.JpegQuality);
                bool sendSize;
                lock (_gate)
                {
                    sendSize = _sendSizeNext || _metrics.StreamW != w || _metrics.StreamH != h;
                    _sendSizeNext = false;
                    _metrics.StreamW = w;
                    _metrics.StreamH = h;
                }

                if (sendSize)
                {
                    await conn.InvokeAsync("HostScreenSize", w, h, ct).ConfigureAwait(false);
                }

                await conn.InvokeAsync("HostScreenFrame", jpeg, "default", ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("Ekran yakalama/gönderme: " + ex.Message);
                _sendSizeNext = true;
                await DelayAsync(1000, ct).ConfigureAwait(false);
                continue;
            }

            var rest = interval - (int)sw.ElapsedMilliseconds;
            if (rest > 0)
                await DelayAsync(rest, ct).ConfigureAwait(false);
        }
    }

    private async Task ClipboardLoopAsync(HubConnection conn, CancellationToken ct)
    {
        var primed = false;
        while (!ct.IsCancellationRequested)
        {
            await DelayAsync(1000, ct).ConfigureAwait(false);
            if (_viewerCount <= 0 || conn.State != HubConnectionState.Connected)
            {
                // The next viewer starts from a fresh baseline: older clipboard content is not pushed.
                primed = false;
                continue;
            }

            try
            {
                var snap = _backend.ReadClipboard();
                var text = snap.UnicodeText;
                var files = (snap.FilePathsAbsolute ?? Array.Empty<string>()).ToList();
                var filesKey = string.Join("\n", files);
                var newText = text is { Length: > 0 } && !string.Equals(text, _lastClipText, StringComparison.Ordinal);
                var newFiles = files.Count > 0 && !string.Equals(filesKey, _lastClipFilesKey, StringComparison.Ordinal);
                _lastClipText = text;
                _lastClipFilesKey = filesKey;
                if (!primed)
                {
                    primed = true;
                    continue;
                }

                if (newText)
                    await conn.InvokeAsync("HostClipboardText", text, ct).ConfigureAwait(false);
                if (newFiles)
                    foreach (var f in files)
                        await SendFileAsync(conn, f, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("Pano okuma/gönderme: " + ex.Message);
            }
        }
    }

    private async Task SendFileAsync(HubConnection conn, string path, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            Log("Pano dosyası gönderilmedi (yok ya da klasör): " + path);
            return;
        }

        var transferId = Guid.NewGuid().ToString("N");
        await conn.InvokeAsync("HostDownloadBegin", transferId, info.Name, info.Length, ct).ConfigureAwait(false);
        using var fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[DownloadChunkBytes];
        var seq = 0;
        var remaining = info.Length;
        do
        {
            var read = remaining > 0
                ? await fs.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, remaining), ct).ConfigureAwait(false)
                : 0;
            remaining = read == 0 ? 0 : remaining - read;
            // An empty file still gets one (empty) last chunk so the viewer completes it.
            await conn.InvokeAsync("HostDownloadChunk", transferId, seq++, Convert.ToBase64String(buffer, 0, read),
                remaining == 0, ct).ConfigureAwait(false);
        } while (remaining > 0);
    }

    private void OnSetPhysicalInputBlocked(HubConnection conn, bool blocked)
    {
        try
        {
            _backend.SetPhysicalInputBlocked(blocked);
        }
        catch (Exception ex)
        {
            Log("SetPhysicalInputBlocked: " + ex.Message);
            var msg = blocked
                ? "Uzak bilgisayarda yerel klavye ve fare kilitlenemedi (yönetici izni gerekebilir)."
                : "Uzak bilgisayarda yerel klavye ve fare kilidi kaldırılamadı.";
            Fire(conn, "HostPhysicalInputBlockNotApplied", msg);
        }
    }

    private void ApplyCaptureRegion(CaptureRegion? region)
    {
        Safe("SetCaptureRegion", () => _backend.SetCaptureRegion(region));
        int x = 0, y = 0, w = 0, h = 0;
        CaptureRegion? bounds = region;
        if (bounds is null)
            Safe("GetCaptureRegionForMonitor(0)", () => bounds = _backend.GetCaptureRegionForMonitor(0));
        if (bounds is { } b)
        {
            (x, y, w, h) = (b.X, b.Y, b.Width, b.Height);
        }
        else
        {
            // Index 0 is the whole virtual surface; its origin is unknown here, so 0,0 is assumed.
            Safe("ListMonitors", () =>
            {
                foreach (var m in _backend.ListMonitors())
                    if (m.Index == 0)
                        (w, h) = (m.Width, m.Height);
            });
        }

        lock (_gate)
        {
            _metrics.VirtualX = x;
            _metrics.VirtualY = y;
            _metrics.VirtualW = w;
            _metrics.VirtualH = h;
        }

        _sendSizeNext = true;
    }

    private void BeginUpload(string transferId, string fileName, long length, int uploadMode)
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(folder))
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
        Directory.CreateDirectory(folder);
        var path = FreePath(folder, SafeFileName(fileName));
        var upload = new Upload(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), path, uploadMode);
        Log("Dosya alınıyor: " + path);
        if (length <= 0)
        {
            // The viewer sends no chunk for an empty file.
            FinishUpload(upload);
            return;
        }

        lock (_gate)
            _uploads[transferId ?? ""] = upload;
    }

    private void UploadChunk(string transferId, string base64, bool last)
    {
        Upload? upload;
        lock (_gate)
            _uploads.TryGetValue(transferId ?? "", out upload);
        if (upload is null)
            return;

        try
        {
            var bytes = Convert.FromBase64String(base64 ?? "");
            upload.Stream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            DropUpload(transferId ?? "", upload);
            throw;
        }

        if (!last)
            return;
        lock (_gate)
            _uploads.Remove(transferId ?? "");
        FinishUpload(upload);
    }

    private void FinishUpload(Upload upload)
    {
        upload.Stream.Dispose();
        Log("Dosya alındı: " + upload.Path);
        if (upload.Mode != 1)
            return;
        lock (_gate)
        {
            if (_batchOpen)
            {
                _clipboardBatch.Add(upload.Path);
                return;
            }
        }

        SetClipboardFiles(new[] { upload.Path });
    }

    private void CompleteClipboardBatch()
    {
        string[] files;
        lock (_gate)
        {
            _batchOpen = false;
            files = _clipboardBatch.ToArray();
            _clipboardBatch.Clear();
        }

        if (files.Length > 0)
            SetClipboardFiles(files);
    }

    private void SetClipboardFiles(IReadOnlyList<string> files)
    {
        // Remember the list so the clipboard poll does not send it back as downloads.
        _lastClipFilesKey = string.Join("\n", files);
        _backend.SetClipboardFileDrop(files);
    }

    private void DropUpload(string transferId, Upload upload)
    {
        lock (_gate)
            _uploads.Remove(transferId);
        try
        {
            upload.Stream.Dispose();
            File.Delete(upload.Path);
        }
        catch (Exception ex)
        {
            Log("Yarım dosya silinemedi: " + ex.Message);
        }
    }

    /// <summary>Oturuma bağlı geçici durumu temizler (yarım yüklemeler silinir).</summary>
    private void ResetSessionState()
    {
        KeyValuePair<string, Upload>[] open;
        lock (_gate)
        {
            open = _uploads.ToArray();
            _batchOpen = false;
            _clipboardBatch.Clear();
        }

        foreach (var kv in open)
            DropUpload(kv.Key, kv.Value);
        _viewerCount = 0;
    }

    private static string SafeFileName(string? name)
    {
        var s = name ?? "";
        var cut = Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
        if (cut >= 0)
            s = s.Substring(cut + 1);
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        s = s.Trim();
        return s.Length == 0 || s == "." || s == ".." ? "dosya" : s;
    }

    /// <summary>Ad doluysa "ad (2).uzantı", "ad (3).uzantı"… ile boş bir yol bulur.</summary>
    private static string FreePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 2; File.Exists(path) || Directory.Exists(path); i++)
            path = Path.Combine(folder, $"{stem} ({i}){ext}");
        return path;
    }

    private static string HostLabel()
    {
        try
        {
            var s = Environment.UserName + " @ " + Environment.MachineName;
            return s.Length > 56 ? s.Substring(0, 56) : s;
        }
        catch
        {
            return "JalteTix";
        }
    }

    /// <summary>Hub'a yanıt beklemeden gönderir (alma döngüsünü bekletmemek için); hata günlüğe yazılır.</summary>
    private void Fire(HubConnection conn, string method, object? arg)
    {
        if (conn.State != HubConnectionState.Connected)
            return;
        _ = conn.InvokeAsync(method, arg).ContinueWith(
            t => Log(method + ": " + t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Safe(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log(what + ": " + ex.Message);
        }
    }

    private void Log(string message)
    {
        try
        {
            _log(message);
        }
        catch
        {
            // ignore
        }
    }

    private static void CancelQuietly(CancellationTokenSource? cts)
    {
        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static async Task DelayAsync(int ms, CancellationToken ct)
    {
        try
        {
            await Task.Delay(ms, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task DisposeConnectionAsync(HubConnection conn)
    {
        try
        {
            // Bounded: a handler stuck on a busy UI thread must not hang a synchronous StopAsync.
            await Task.WhenAny(conn.DisposeAsync().AsTask(), Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("Bağlantı kapatılamadı: " + ex.Message);
        }
    }

    private sealed record Upload(FileStream Stream, string Path, int Mode);
}
