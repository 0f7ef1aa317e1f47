/*
 * Switches starting with Windows on or off for the current user by writing or deleting one named
 * value under the HKCU Run key, and reports any failure as false plus a message instead of
 * throwing.
 */
using Microsoft.Win32;

namespace JalteTix.Viewer;

/// <summary>«Windows ile başlat»: kullanıcının Run kaydı (HKCU\...\CurrentVersion\Run).</summary>
internal static class ViewerWindowsStartup
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JalteTixViewer";

    public static bool SetEnabled(bool enable, string exePath, out string error)
    {
        error = "";
        try
        {
            // CreateSubKey opens the key for writing and creates it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key is null)
            {
                error = "Run anahtarı açılamadı.";
                return false;
            }

            // The path is quoted so that a path containing spaces is read as a single command.
            // Disabling when the value is already absent still succeeds.
            if (enable)
                key.SetValue(ValueName, "\"" + exePath + "\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
