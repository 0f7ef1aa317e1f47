using System.Collections.Generic;

namespace JalteTix.AgentCore;

/// <summary>Sanal masaüstü uzak işaretçi ve ekran yakalama (ajan süreci).</summary>
public interface IAgentDesktopBackend
{
    /// <summary>Yakalanacak bölge; null = tüm masaüstü.</summary>
    void SetCaptureRegion(CaptureRegion? region);

    /// <summary>
    /// GetCaptureRegionForMonitor expects indexes in this list's order.
    /// </summary>
    IReadOnlyList<MonitorDescriptor> ListMonitors();

    /// <summary>Panel <c>CaptureMonitorIndex</c>; sıra <see cref="ListMonitors"/> ile aynı.</summary>
    CaptureRegion? GetCaptureRegionForMonitor(int monitorIndex);

    /// <summary>(bytes, width, height, pipelineEtiketi)</summary>
    System.Threading.Tasks.Task<(byte[]? bytes, int width, int height, string pipelineTag)> CaptureBgr24Async(
        int maxWidth,
        System.Threading.CancellationToken cancellationToken);

    string CapturePipelineLabel { get; }

    /// <summary>
    /// The input is BGR24, 3 bytes per pixel, so 1920×1080 is 6,220,800 bytes.
    /// </summary>
    byte[] EncodeBgr24AsJpeg(System.ReadOnlySpan<byte> bgr24, int width, int height, int quality);

    void SetCursorPosition(int absoluteX, int absoluteY);

    /// <summary>
    /// Each down should be followed by an up, or the button stays pressed on the target.
    /// </summary>
    void MouseButton(int button, bool isDown);

    /// <summary>Tekerlek adımı (WHEEL_DELTA=120 katları).</summary>
    void MouseWheel(int delta);

    /// <summary>
    /// Unmatched key downs leave modifiers held, which ClearStuckModifierKeys releases.
    /// </summary>
    void KeyEvent(int virtualKey, bool isDown);

    /// <summary>Unicode karakter girişi (Windows: KEYEVENTF_UNICODE).</summary>
    void UnicodeTypeChar(int codePoint);

    /// <summary>
    /// Takılı kalan değiştirici tuşları bırakır (Windows <c>LControl/RControl/LShift/…</c>).
    /// </summary>
    void ClearStuckModifierKeys();

    void SetClipboardUnicodeText(string text);

    void SetClipboardFileDrop(IReadOnlyList<string> absolutePaths);

    ClipboardSnapshot ReadClipboard();

    void SetPhysicalInputBlocked(bool blocked);
}

/// <summary>İşleri UI iş parçacığında çalıştırır.</summary>
public interface IUiThreadScheduler
{
    Task<T> ScheduleAsync<T>(Func<T> action, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike ScheduleAsync, this has no result and no cancellation token.
    /// </summary>
    void Invoke(Action action);
}
