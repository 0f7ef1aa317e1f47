/*
 * Maps a CSS cursor keyword to the closest predefined WinForms cursor.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>
/// CSS <c>cursor</c> değerlerini Windows Forms <see cref="Cursor"/> ile yaklaşık eşleştirir.
/// </summary>
internal static class RemoteCursorMapper
{
    public static Cursor FromCss(string? css)
    {
        // Input is trimmed and lowercased, and null or blank becomes "default": " Pointer " maps
        // to Hand. "none", "default" and any unknown keyword map to Default, and zoom keywords
        // fall back to Hand.
        var k = (css ?? "default").Trim().ToLowerInvariant();
        if (k.Length == 0)
            k = "default";

        return k switch
        {
            "none" => Cursors.Default,
            "copy" or "cell" or "pointer" or "alias" or "context-menu" => Cursors.Hand,
            "text" or "vertical-text" => Cursors.IBeam,
            "wait" => Cursors.WaitCursor,
            "progress" => Cursors.AppStarting,
            "crosshair" => Cursors.Cross,
            "move" or "grab" or "grabbing" or "all-scroll" => Cursors.SizeAll,
            "no-drop" or "not-allowed" => Cursors.No,
            "help" => Cursors.Help,
            "n-resize" or "s-resize" or "ns-resize" or "row-resize" => Cursors.SizeNS,
            "e-resize" or "w-resize" or "ew-resize" or "col-resize" => Cursors.SizeWE,
            "ne-resize" or "sw-resize" or "nesw-resize" => Cursors.SizeNESW,
            "nw-resize" or "se-resize" or "nwse-resize" => Cursors.SizeNWSE,
            "zoom-in" or "zoom-out" => Cursors.Hand,
            _ => Cursors.Default,
        };
    }
}
