using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Logo ve sürüm: logo dosyası uygulama klasöründe yoksa null (çağıran metin gösterir).</summary>
internal static class ViewerBranding
{
    public static Image? TryLoadLogoWhiteOnBrandScaled(int height) => TryLoadScaled("logo-white.png", height);

    public static Image? TryLoadLogoScaled(int height) => TryLoadScaled("logo.png", height);

    private static Image? TryLoadScaled(string fileName, int height)
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? "", fileName);
            if (!File.Exists(path) || height <= 0)
                return null;
            using var src = Image.FromFile(path);
            // The width keeps the logo's aspect ratio at the asked height.
            var w = Math.Max(1, (int)Math.Round(src.Width * (double)height / src.Height));
            return new Bitmap(src, new Size(w, height));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Giriş derlemesinin sürümü «1.2.3» biçiminde; yoksa boş.</summary>
    public static string GetAssemblyVersionDisplay()
    {
        var v = (Assembly.GetEntryAssembly() ?? typeof(ViewerBranding).Assembly).GetName().Version;
        return v is null ? "" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }
}
