using System.Windows.Forms;
using JalteTix.AgentCore;

namespace JalteTix.Agent.Backend.Windows;

/// <summary>
/// Ekran seçimini yakalama bölgesine çevirir: 0 = tüm masaüstü, 1..n = <see cref="Screen.AllScreens"/>.
/// </summary>
public static class DisplayChoice
{
    /// <summary>
    /// 0 ve aralık dışı indeks için null (tüm masaüstü yakalanır); aksi halde o ekranın sınırları.
    /// </summary>
    public static CaptureRegion? GetCaptureRegion(int monitorIndex)
    {
        var screens = Screen.AllScreens;
        if (monitorIndex < 1 || monitorIndex > screens.Length)
            return null;
        var b = screens[monitorIndex - 1].Bounds;
        return new CaptureRegion(b.X, b.Y, b.Width, b.Height, ScreenLabel(monitorIndex));
    }

    /// <summary>Kullanıcıya gösterilen ekran adı ("Ekran 1" …).</summary>
    public static string ScreenLabel(int monitorIndex) => $"Ekran {monitorIndex}";
}
