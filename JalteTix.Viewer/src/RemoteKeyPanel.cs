/*
 * A focusable panel that keeps the arrow and Tab keys for itself, so they do not move focus away.
 * It takes focus on any mouse press and passes each typed character to its RemoteChar subscribers
 * before the normal key-press handling.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Uzak görüntünün altındaki odaklanabilir panel: oklar ve Tab giriş tuşu sayılır, yazılan karakterler <see cref="RemoteChar"/> ile bildirilir.</summary>
internal sealed class RemoteKeyPanel : Panel
{
    public event KeyPressEventHandler? RemoteChar;

    public RemoteKeyPanel()
    {
        // A plain Panel cannot take focus. The Selectable style together with TabStop lets it
        // receive focus and keyboard events.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // The mask strips the Shift, Ctrl and Alt bits, so Shift+Tab and Ctrl+Left are also kept
        // as input keys.
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left:
            case Keys.Right:
            case Keys.Up:
            case Keys.Down:
            case Keys.Tab:
                return true;
        }

        return base.IsInputKey(keyData);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        RemoteChar?.Invoke(this, e);
        base.OnKeyPress(e);
    }
}
