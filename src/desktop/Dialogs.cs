/*
 * Provides a modal text prompt and the rounded entry box it uses. Ask builds a fixed-size dialog
 * with a label, a RoundedEntry and a confirm button, and returns the trimmed input on OK or null
 * otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class InputDialog {
    public static string Ask(IWin32Window owner, string title, string label) {
        using (var form = new Form {
            Text = title,
            ClientSize = new Size(400, 180),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Theme.Background,
            Font = new Font("Microsoft YaHei UI", 10)
        }) {
            var text = Theme.Label(label, 10, Theme.Ink, false);
            text.SetBounds(20, 20, 360, 25);
            form.Controls.Add(text);
            var input = new RoundedEntry();
            input.SetBounds(20, 57, 360, 36);
            form.Controls.Add(input);
            var ok = new ActionButton { Text = "确认", Primary = true, DialogResult = DialogResult.OK };
            ok.SetBounds(260, 115, 120, 35);
            form.Controls.Add(ok);
            form.AcceptButton = ok;
            // Closing the dialog any way other than the confirm button or Enter (via AcceptButton)
            // gives null rather than an empty string.
            return form.ShowDialog(owner) == DialogResult.OK ? input.Text.Trim() : null;
        }
    }
}

// Rounded text entry. The native textbox is hosted directly, while
// the panel paints the filled rounded border around it.
internal sealed class RoundedEntry : Panel {
    private readonly TextBox input = new TextBox { BorderStyle = BorderStyle.None };
    public TextBox Input { get { return input; } }

    /// <summary>
    /// Text passes through to the hosted TextBox, so callers read and set the typed value rather
    /// than the panel's own text.
    /// </summary>
    public override string Text {
        get { return input.Text; }
        set { input.Text = value; }
    }

    public RoundedEntry() {
        BackColor = Theme.Background;
        DoubleBuffered = true;
        input.BackColor = Color.White;
        input.Font = new Font("Microsoft YaHei UI", 10);
        Controls.Add(input);
        // Keeps the TextBox 12 px in from each side and vertically centred, but never closer than
        // 7 px to the top and never narrower than 20 px. For example, a 36 px entry with a 20 px
        // preferred height gives top max(7, 8) = 8.
        Resize += delegate { input.SetBounds(12, Math.Max(7, (Height - input.PreferredHeight) / 2), Math.Max(20, Width - 24), input.PreferredHeight); };
        // Focus changes repaint the panel so that its border switches between Theme.Blue and
        // Theme.Line.
        input.GotFocus += delegate { Invalidate(); };
        input.LostFocus += delegate { Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The rectangle is one pixel smaller than the control so the right and bottom border
        // stroke stays inside the client area.
        using (var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 8))
        using (var fill = new SolidBrush(Color.White))
        using (var pen = new Pen(input.Focused ? Theme.Blue : Theme.Line)) {
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
        }
        base.OnPaint(e);
    }
}
