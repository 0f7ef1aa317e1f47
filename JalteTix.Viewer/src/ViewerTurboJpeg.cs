/*
 * Decodes a JPEG byte array into a 24 bpp GDI+ Bitmap through the native turbojpeg library, and
 * returns null so the caller can decode with GDI+ instead. Each call makes its own decompressor
 * handle, reads the header for the image size, and decompresses straight into the bitmap's locked
 * pixel memory. The handle is destroyed on every path once it has been created. The first failure
 * to load the library or its entry points sets a static flag, and every later call then returns
 * null at once.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace JalteTix.Viewer;

/// <summary>libjpeg-turbo (turbojpeg) ile JPEG çözme; kitaplık yüklenemezse null döner ve GDI+ kullanılır.</summary>
internal static class ViewerTurboJpeg
{
    private const int TJPF_BGR = 1;
    /// <summary>
    /// Once set, this stays set for the rest of the process; nothing clears it.
    /// </summary>
    private static bool _unavailable;

    [DllImport("turbojpeg")]
    private static extern IntPtr tjInitDecompress();

    [DllImport("turbojpeg")]
    private static extern int tjDecompressHeader3(IntPtr handle, byte[] jpegBuf, uint jpegSize, out int width, out int height, out int jpegSubsamp, out int jpegColorspace);

    [DllImport("turbojpeg")]
    private static extern int tjDecompress2(IntPtr handle, byte[] jpegBuf, uint jpegSize, IntPtr dstBuf, int width, int pitch, int height, int pixelFormat, int flags);

    [DllImport("turbojpeg")]
    private static extern int tjDestroy(IntPtr handle);

    public static Bitmap? TryDecodeJpegToBitmap24(byte[] jpeg)
    {
        // An empty buffer returns here without loading the library, so it never sets the flag.
        if (_unavailable || jpeg.Length == 0)
            return null;
        IntPtr h;
        try
        {
            h = tjInitDecompress();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // The library is looked for once; without it every frame goes to GDI+.
            _unavailable = true;
            return null;
        }

        // A zero handle means the decompressor could not be created, so there is nothing to
        // destroy.
        if (h == IntPtr.Zero)
            return null;
        try
        {
            // A failed header read or a non-positive size gives null; the subsampling and
            // colorspace outputs are not used.
            if (tjDecompressHeader3(h, jpeg, (uint)jpeg.Length, out var w, out var ht, out _, out _) != 0 || w <= 0 || ht <= 0)
                return null;
            var bmp = new Bitmap(w, ht, PixelFormat.Format24bppRgb);
            // Stride can be larger than width × 3 because GDI+ pads rows to 4 bytes, which is why
            // it is passed as the pitch (width 3 gives 9 bytes of pixels in a stride of 12).
            var data = bmp.LockBits(new Rectangle(0, 0, w, ht), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            int rc;
            try
            {
                // GDI+ 24 bpp rows are stored as BGR, which is TurboJPEG's TJPF_BGR.
                rc = tjDecompress2(h, jpeg, (uint)jpeg.Length, data.Scan0, w, data.Stride, ht, TJPF_BGR, 0);
            }
            finally
            {
                // Unlocking in finally keeps the bitmap usable, or disposable, even if the native
                // call throws.
                bmp.UnlockBits(data);
            }

            // Only a return code of 0 counts as success; on any other code the half-written bitmap
            // is disposed.
            if (rc == 0)
                return bmp;
            bmp.Dispose();
            return null;
        }
        finally
        {
            // This also runs when the bitmap is returned, because the bitmap does not depend on
            // the handle.
            tjDestroy(h);
        }
    }
}
