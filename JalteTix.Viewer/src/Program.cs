/*
 * Starts the viewer's message loop on one main form. Before the loop runs, it picks between an
 * automatic sign-in with the saved token and API address and the signed-out start screen.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // MainForm's constructor loads the settings, so the saved sign-in is read after it.
        var form = new MainForm();
        var token = (ViewerConnectionSettings.SavedJwtToken ?? "").Trim();
        var apiBase = (ViewerConnectionSettings.SavedApiBaseUrl ?? "").Trim();
        // Both values must be non-empty after trimming. A token without an API address, or an
        // address without a token, takes the signed-out path.
        if (token.Length > 0 && apiBase.Length > 0)
        {
            form.PrepAutoLoginFromSavedCredentials();
            form.BeginLeanApiAfterFirstShown(token, apiBase, ViewerConnectionSettings.LastEmail ?? "");
        }
        else
        {
            form.InitialSessionChromeNoSavedToken();
        }

        Application.Run(form);
    }
}
