namespace Work.App;

/// A plain-text window with a close button.
internal sealed class TextDialog : AppForm
{
    public TextDialog(string title, string text)
    {
        // With dialog set to false, BeginInit leaves the border sizable and skips the box and
        // taskbar settings, so they are set by hand below.
        Ui.BeginInit(this, title, 720, 560, dialog: false);
        MinimizeBox = false;
        ShowInTaskbar = false;

        // The first Replace collapses CRLF to LF so the second does not double it; "a\r\nb\nc"
        // becomes "a\r\nb\r\nc".
        TextBox box = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9.5f),
            Location = new Point(10, 10),
            Size = new Size(700, 494),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        Controls.Add(box);

        // Placed from the 720 by 560 client size, at 620, 520.
        Button close = Ui.NewButton("Close", ClientSize.Width - 100, ClientSize.Height - 40, 88, DialogResult.Cancel);
        close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        Controls.Add(close);
        CancelButton = close;

        Ui.EndInit(this);
        // Without this the whole text may show as selected.
        box.Select(0, 0);
    }
}
