// Stand-in for TextBox.PlaceholderText, which .NET Framework 4.8 and Mono lack: a grey hint drawn by a
// label over the box while it is empty. Text itself never holds the hint.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

public static class TextBoxPlaceholder
{
    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : string.Empty;
            set => Hints.GetValue(box, CreateHint).Text = value ?? string.Empty;
        }
    }

    private static Label CreateHint(TextBox box)
    {
        var hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = SystemColors.Window, Location = new Point(1, 1), Cursor = Cursors.IBeam };
        hint.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
        box.Controls.Add(hint);
        return hint;
    }
}
