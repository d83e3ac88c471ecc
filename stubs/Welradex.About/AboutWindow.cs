// Stands in for the vendor's About library (Welradex.About): the About window and its text window.
namespace Welradex.About;

/// <summary>
/// The product, its version and the license, with a button for each thing the host can do: change
/// the key, check in, give the license back, look for updates, read its documents.
/// </summary>
public sealed class AboutWindow : Form
{
    private static readonly Color Bad = Color.FromArgb(192, 57, 43);
    private readonly IAboutHost host;
    private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
    private readonly Label license, note, licenseAnswer, updateStatus, updateAnswer;

    public AboutWindow(IAboutHost host)
    {
        this.host = host;
        ProductInfo product = host.Product;
        Text = "About " + product.Name;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(560, 600);
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(page);

        Add(product.Name, "product").Font = new Font(Font.FontFamily, 14, FontStyle.Bold);
        Add(product.Description, "description");
        Add("Version " + host.Version + (host.Built is { } built ? ", built " + built.ToString("MMMM d, yyyy") : ""), "version");
        Add(host.Details, "details");
        Heading("License");
        license = Add("", "license");
        note = Add("", "note");
        Row(Button("Change license key...", _ =>
            {
                host.ChangeKey(this);
                ShowLicense();
                return Task.CompletedTask;
            }),
            Button("Check now", b => RunAsync(b, licenseAnswer!, host.CheckLicenseAsync)),
            Button("Give the license back", b =>
                host.DeactivateQuestion is { } question && MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
                    ? Task.CompletedTask : RunAsync(b, licenseAnswer!, host.DeactivateAsync)));
        licenseAnswer = Add("", "licenseAnswer");

        Heading("Updates");
        CheckBox automatic = new() { Name = "automaticUpdates", Text = "Install updates automatically", AutoSize = true, Checked = host.AutomaticUpdates };
        automatic.CheckedChanged += (_, _) => host.AutomaticUpdates = automatic.Checked;
        Row(automatic, Button("Check for updates", b => RunAsync(b, updateAnswer!, () => host.CheckForUpdatesAsync(this))));
        updateStatus = Add("", "updateStatus");
        updateAnswer = Add("", "updateAnswer");

        if (host.Documents.Count > 0) Heading("Documents");
        Row(host.Documents.Select(d => Button(d.Title + "...", _ =>
        {
            using TextWindow window = new(d.Title, d.Text);
            window.ShowDialog(this);
            return Task.CompletedTask;
        })).ToArray());

        Button close = Button("Close", _ =>
        {
            Close();
            return Task.CompletedTask;
        });
        Row(close);
        CancelButton = close;
        ShowLicense();
    }

    /// <summary>Shows the license and the update status as the host has them now.</summary>
    public void ShowLicense()
    {
        AboutLicense now = host.License();
        license.Text = now.ToString();
        Say(note, now.Note, SystemColors.ControlText);
        Say(updateStatus, host.UpdateStatus, SystemColors.ControlText);
    }

    private async Task RunAsync(Button button, Label answer, Func<Task<string>> call)
    {
        button.Enabled = false;
        try { Say(answer, await call(), SystemColors.ControlText); }
        catch (Exception ex) { Say(answer, ex.Message, Bad); }
        if (IsDisposed) return;
        button.Enabled = true;
        ShowLicense();
    }

    private static void Say(Label label, string? text, Color color)
    {
        label.Text = text ?? "";
        label.ForeColor = color;
        label.Visible = label.Text.Length > 0;
    }

    private Label Add(string text, string name)
    {
        Label label = new() { Name = name, Text = text, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 3, 3, 6) };
        page.Controls.Add(label);
        return label;
    }

    private void Heading(string text) => Add(text, "").Font = new Font(Font.FontFamily, 11, FontStyle.Bold);

    private void Row(params Control[] controls)
    {
        FlowLayoutPanel row = new() { AutoSize = true, MaximumSize = new Size(530, 0), Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        page.Controls.Add(row);
    }

    private static Button Button(string text, Func<Button, Task> click)
    {
        Button button = new() { Text = text, AutoSize = true };
        button.Click += async (_, _) => await click(button);
        return button;
    }
}

/// <summary>A read-only text with a Close button.</summary>
public sealed class TextWindow : Form
{
    public TextWindow(string title, string text)
    {
        Text = title;
        ClientSize = new Size(720, 560);
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Button close = new() { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        Controls.Add(new TextBox
        {
            Name = "text", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9.5f), Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        });
        Controls.Add(close);
        CancelButton = close;
        // The text is read, not edited: nothing in it starts selected.
        ActiveControl = close;
    }
}
