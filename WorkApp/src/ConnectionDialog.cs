/*
 * Lets the user choose between a local database in the given directory and a Work server, opens
 * that store, and hands back the open store with updated settings. The constructor builds and
 * wires the controls. Enable keeps the choice in line with the license at construction, on each
 * change of the local choice, and after the key dialog. The Open button runs OpenAsync, which sets
 * Store and Settings before setting DialogResult to OK. On a failure it handles, the message goes
 * to the status label and the dialog stays open.
 */
using Work.Licensing;
using Work.Storage;

namespace Work.App;

internal sealed class ConnectionDialog : AppForm
{
    private readonly string _directory;
    private readonly LicenseManager _license;
    private readonly RadioButton _local, _server;
    private readonly TextBox _address, _email, _password;
    private readonly LinkLabel _needsLicense;
    private readonly Label _status;

    public ConnectionDialog(string directory, AppSettings settings, LicenseManager license, string? problem)
    {
        _directory = directory;
        _license = license;
        Settings = settings;
        Ui.BeginInit(this, "Where the data is kept", 520, 330);

        // Server is preselected only when the saved mode is server and the current license allows
        // it; in every other case the local choice starts checked.
        var licensed = settings.Mode == AppSettings.Server && license.Entitlements.Server;
        _local = new RadioButton { Text = "On this computer", Location = new(14, 14), AutoSize = true, Checked = !licensed };
        Controls.Add(_local);
        Controls.Add(Ui.NewNote($"For one person: a database in {Path.Combine(directory, "work.db")}. No sign-in.", 32, 38, 470, 32));

        _server = new RadioButton { Text = "On a Work server", Location = new(14, 78), AutoSize = true, Checked = licensed };
        Controls.Add(_server);
        _needsLicense = new LinkLabel
        {
            Text = "needs a paid license: Change license key...",
            Location = new(160, 80),
            AutoSize = true,
            LinkColor = Ui.Accent,
            ActiveLinkColor = Ui.Accent,
        };
        _needsLicense.LinkClicked += (_, _) =>
        {
            using var w = WorkAbout.Activation(_license, false);
            w.ShowDialog(this);
            // Re-reads the entitlements once the key dialog closes, so the server choice and this
            // link follow whatever key is now active.
            Enable();
        };
        Controls.Add(_needsLicense);

        var rows = new Rows(this, 90, 32) { Y = 104 };
        _address = rows.Add("Address", Ui.NewText(text: settings.ServerAddress), 360);
        _email = rows.Add("E-mail", Ui.NewText(text: settings.ServerEmail), 360);
        _password = rows.Add("Password", Ui.NewText(password: true), 200);
        rows.Note("The address its administrator gave: https://example.com/work/. Time, contracts and invoices are then shared with its other users, each with what their role allows.", 46, 470);
        // A problem passed in by the caller is shown from the start, in red, below the rows.
        _status = Ui.NewNote(problem ?? "", 14, rows.Y, 490, 50);
        _status.ForeColor = Ui.Bad;
        Controls.Add(_status);

        _local.CheckedChanged += (_, _) => Enable();
        Enable();

        var (ok, _) = Ui.OkCancel(this, "Open", rows.Y + 56);
        // The dialog closes only once the data has been opened.
        ok.DialogResult = DialogResult.None;
        // Signing in waits on the network; say so, and do not let it be started twice.
        ok.Click += async (_, _) =>
        {
            ok.Enabled = false;
            UseWaitCursor = true;
            try { await OpenAsync(); }
            finally
            {
                UseWaitCursor = false;
                ok.Enabled = true;
            }
        };
        Ui.EndInit(this);
        // Focus goes to the first thing likely to need typing: the local choice, the address when
        // none is saved, or else the password, since address and e-mail are refilled from
        // settings.
        ActiveControl = !_server.Checked ? _local : settings.ServerAddress.Length == 0 ? _address : _password;
    }

    public IWorkStore Store { get; private set; } = null!;
    public new AppSettings Settings { get; private set; }

    private void Enable()
    {
        // Server mode is a paid feature. Offer it only when licensed; otherwise keep to this computer and
        // show the link to the key dialog.
        var licensed = _license.Entitlements.Server;
        _server.Enabled = licensed;
        _needsLicense.Visible = !licensed;
        // Checking local fires its CheckedChanged, which calls Enable again; on that pass local is
        // already checked, so it does not loop.
        if (!licensed) _local.Checked = true;
        // The server fields are usable only while the server choice is checked.
        _address.Enabled = _email.Enabled = _password.Enabled = _server.Checked;
    }

    private async Task OpenAsync()
    {
        _status.Text = "";
        if (_local.Checked)
        {
            try { Store = new LocalStore(Path.Combine(_directory, "work.db")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                _status.Text = "The database could not be opened: " + e.Message;
                return;
            }

            Settings = Settings with { Mode = AppSettings.Local };
            DialogResult = DialogResult.OK;
            return;
        }

        // Checked here too, not only in Enable.
        if (!_license.Entitlements.Server)
        {
            _status.Text = "Keeping the data on a Work server needs a paid license. The free license keeps it on this computer. Activate a paid license under Help, About (Change license key).";
            return;
        }

        try
        {
            // A StoreException from either call leaves Store and Settings as they were and shows
            // its message instead.
            var address = ApiStore.Normalize(_address.Text);
            var store = await ApiStore.SignInAsync(address, _email.Text, _password.Text);
            Store = store;

            // The password is not kept. The session it bought is, so the next start uses the token.
            Settings = Settings with
            {
                Mode = AppSettings.Server,
                ServerAddress = address.ToString(),
                ServerEmail = _email.Text.Trim(),
                ServerToken = Secrets.Protect(store.Token),
            };
            // Reached only after a successful sign-in, so the dialog closes with an open store.
            DialogResult = DialogResult.OK;
        }
        catch (StoreException e)
        {
            _status.Text = e.Message;
        }
    }
}
