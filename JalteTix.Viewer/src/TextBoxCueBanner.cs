using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Boş metin kutusunda gri ipucu (Windows EM_SETCUEBANNER).</summary>
internal static class TextBoxCueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static void Apply(TextBox textBox, string cue)
    {
        // The message needs the native handle, so it is sent once the handle exists. wParam 1
        // keeps the cue visible while the box has focus.
        void Send()
        {
            try
            {
                SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, cue);
            }
            catch
            {
            }
        }

        if (textBox.IsHandleCreated)
            Send();
        else
            textBox.HandleCreated += (_, _) => Send();
    }
}
