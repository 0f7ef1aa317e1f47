/*
 * Gives forms the running executable's associated icon, extracting it once and sharing it across
 * later calls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalteTix.Viewer
{
    internal static class LeanAppIcon
    {
        private static Icon _cache;

        public static void ApplyTo(Form form)
        {
            if (form.IsDisposed)
                return;
            try
            {
                // A null result stays uncached, so later calls retry extraction.
                if (_cache == null)
                    _cache = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (_cache != null)
                    form.Icon = _cache;
            }
            catch
            {
                // Simge yoksa sessiz geç
            }
        }
    }
}
