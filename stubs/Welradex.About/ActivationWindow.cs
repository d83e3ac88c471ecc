// Stands in for the vendor's About library (Welradex.About): the window in which a license key is entered.
namespace Welradex.About;

/// <summary>
/// Asks for the e-mail address and the license key and hands them to <c>activate</c>: it closes with
/// OK once that returns, and shows the message of whatever it throws. With <c>first</c> it is the
/// window a first start shows, and Cancel ends the program.
/// </summary>
public sealed class ActivationWindow : Form
{
    private readonly string keyPrefix;
    private readonly bool askEmail;
    private readonly Func<string, string, CancellationToken, Task> activate;
    private readonly TextBox email, key;
    private readonly Label message;
    private readonly Button ok;
    private CancellationTokenSource? running;

    public ActivationWindow(ProductInfo product, string keyPrefix, string? email, bool askEmail,
        Func<string, string, CancellationToken, Task> activate, bool first, string? key, string? message)
    {
        this.keyPrefix = keyPrefix;
        this.askEmail = askEmail;
        this.activate = activate;
        Text = (first ? "Activate " : "Change license key: ") + product.Name;
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = first;
        StartPosition = first ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

        Put(new Label { Text = first ? product.Name + " needs a license to start" : "A new license key for " + product.Name, AutoSize = true, Font = new Font(Font.FontFamily, 11, FontStyle.Bold) }, 14, 14, 0);
        Put(new Label { Text = "Enter the e-mail address and the license key you were sent." + (first ? " Cancel ends " + product.Name + "." : "") }, 14, 44, 450, 34);
        int y = 84;
        this.email = Put(new TextBox { Name = "email", Text = email ?? "", Visible = askEmail }, 110, y, 350);
        Put(new Label { Text = "E-mail", Visible = askEmail }, 14, y + 3, 90);
        if (askEmail) y += 32;
        this.key = Put(new TextBox { Name = "key", Text = key ?? "" }, 110, y, 350);
        Put(new Label { Text = "License key" }, 14, y + 3, 90);
        Put(new Label { Text = "It starts with " + keyPrefix + ".", ForeColor = Color.Gray }, 110, y + 26, 350);
        this.message = Put(new Label { Name = "message", Text = message ?? "", ForeColor = Color.FromArgb(192, 57, 43) }, 14, y + 50, 450, 64);
        y += 120;
        ok = Put(new Button { Name = "ok", Text = "Activate" }, 276, y, 88, 28);
        Button cancel = Put(new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel }, 372, y, 88, 28);
        ok.Click += async (_, _) => await ActivateAsync();
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new Size(474, y + 42);
    }

    private T Put<T>(T control, int x, int y, int width, int height = 0) where T : Control
    {
        control.Location = new Point(x, y);
        if (width > 0) control.Width = width;
        if (height > 0) control.Height = height;
        Controls.Add(control);
        return control;
    }

    private async Task ActivateAsync()
    {
        string mail = askEmail ? email.Text.Trim() : email.Text, code = key.Text.Trim();
        message.ForeColor = Color.FromArgb(192, 57, 43);
        message.Text = askEmail && !mail.Contains("@") ? "Enter the e-mail address the license was sent to."
            : !code.StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase) ? "Enter the license key: it starts with " + keyPrefix + "."
            : "";
        if (message.Text.Length > 0) return;
        message.ForeColor = Color.Gray;
        message.Text = "Asking the license server...";
        ok.Enabled = email.Enabled = key.Enabled = false;
        using CancellationTokenSource cancel = running = new();
        try
        {
            await activate(mail, code, cancel.Token);
            if (!cancel.IsCancellationRequested) DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // A window closed while the server was asked has nothing left to show.
            if (cancel.IsCancellationRequested || IsDisposed) return;
            message.ForeColor = Color.FromArgb(192, 57, 43);
            message.Text = ex.Message;
        }
        finally
        {
            running = null;
            if (!IsDisposed) ok.Enabled = email.Enabled = key.Enabled = true;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        running?.Cancel();
        base.OnFormClosing(e);
    }
}
