/*
 * Creates a checkbox, styled by ViewerTheme, that shows the text box's content in plain text while
 * checked and masks it again when unchecked; the caller places it next to the box.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer
{
    /// <summary>Parola alanında «<c>Göster</c>» / sağında.<c>UseSystemPasswordChar</c>: <c>true</c> yıldız, <c>false</c> metin.</summary>
    internal static class ViewerPasswordRevealUi
    {
        public static CheckBox CreateShowPasswordToggle(TextBox textBox, string checkText = "Göster")
        {
            var cb = new CheckBox
            {
                Text = checkText,
                AutoSize = true,
                Margin = new Padding(6, 4, 0, 0),
                UseVisualStyleBackColor = true,
                TabStop = true,
            };
            ViewerTheme.StyleCheckBox(cb);
            // Masking follows each change of the check state; the box's current masking is left as
            // it is until the first toggle.
            cb.CheckedChanged += (_, _) =>
            {
                textBox.UseSystemPasswordChar = !cb.Checked;
            };
            return cb;
        }
    }
}
