/*
 * Desktop streaming limits: FPS 1–60 (default 30), stream width 640–3840 (default 1920) and JPEG
 * quality 30–90 (default 55). Embedded sharing uses lower defaults. HubFrameBufferBytes is 12 ×
 * 1024 × 1024. MonitorListItem is a plain monitor entry.
 */
namespace JalteTix.AgentCore;

/// <summary>Masaüstü yayını; varsayılan FPS + hub tampon boyutu.</summary>
public static class RemoteDesktopStreamDefaults
{
    public const int DefaultFps = 30;
    public const int MinFps = 1;
    public const int MaxFps = 60;
    public const int DefaultMaxStreamWidth = 1920;

    public const int MinStreamWidth = 640;

    public const int MaxStreamWidth = 3840;
    public const int JpegQuality = 55;

    public const int MinJpegQuality = 30;

    public const int MaxJpegQuality = 90;
    /// <summary>Tek JPEG parçasının buffer’a sığması için makul üst sınır.</summary>
    public const long HubFrameBufferBytes = 12_582_912L;

    public const int EmbeddedShareDefaultFps = 20;

    public const int EmbeddedShareMaxStreamWidth = 1600;
}

/// <summary>
/// A mutable holder with no validation; Label starts as an empty string, not null.
/// </summary>
public sealed class MonitorListItem
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}
