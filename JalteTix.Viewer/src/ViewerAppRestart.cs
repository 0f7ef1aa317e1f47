using System.Diagnostics;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Ayar kaydından sonra uygulamayı yeniden başlatır.</summary>
internal static class ViewerAppRestart
{
    public static void RestartNow()
    {
        // The forms close first, so this instance leaves the hub before the new one registers the
        // same ID.
        Application.Exit();
        Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false });
    }
}
