/*
 * A modal dialog for an optional session note, shown as a session closes. The multiline box is
 * prefilled with any earlier note, and once the dialog closes the caller reads the trimmed text
 * through NoteTrimmedOrNull.
 */
using System.Windows.Forms;

namespace JalteTix.Viewer;

/// <summary>Oturum kapanırken sunucu kaydına yazılacak isteğe bağlı not.</summary>
internal sealed class SessionEndNoteForm : Form
{
    private readonly TextBox _txt = new();

    /// <summary>Kırpılmış not; boşsa null.</summary>
    public string? NoteTrimmedOrNull
    {
        get
        {
            var t = (_txt.Text ?? "").Trim();
            // Text made only of spaces or line breaks counts as no note and gives null.
            return t.Length == 0 ? null : t;
        }
    }

    public SessionEndNoteForm(string? initialNote)
    {
        ViewerDialogLayout.ApplyChrome(this, "Oturum notu", 460, 240);

        var lblHint = new Label
        {
            Text = "Oturum kapanıyor. Kayda eklenecek notu yazın (isteğe bağlı):",
            Dock = DockStyle.Top,
            Height = 32,
            ForeColor = ViewerTheme.TextDark,
        };

        _txt.Dock = DockStyle.Fill;
        _txt.Multiline = true;
        _txt.ScrollBars = ScrollBars.Vertical;
        _txt.Text = initialNote ?? "";
        ViewerTheme.StyleTextBox(_txt);

        var footer = ViewerDialogLayout.CreateFooter(this, "Kaydet ve kapat", out _);

        // The 12-pixel bottom padding leaves a gap between the text box and the footer.
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 12) };
        content.Controls.Add(_txt);
        // The box is added before the label because docking lays out the later-added control
        // first. The label therefore takes the top 32 pixels and the box fills the rest.
        content.Controls.Add(lblHint);
        Controls.Add(content);
        // The footer is added last, so it docks to the bottom first and the content panel fills
        // the space above it.
        Controls.Add(footer);

        // Enter adds a line in the note, so only Esc is bound.
        LeanAppIcon.ApplyTo(this);
    }
}
