/*
 * Shows the program's settings on three tabs and, on Save, builds a new AppSettings copy into
 * Result from the controls. Stored secrets are decrypted with Secrets.Unprotect for display and
 * encrypted again with Secrets.Protect on save. Text values are trimmed, apart from the mail
 * password, subject and body. Choice values are mapped from their stored strings to list indexes
 * and back.
 */
using System.Windows.Forms;
using Work.Mail;

namespace Work.App;

internal sealed class PreferencesDialog : AppForm
{
    /// <summary>What the dialog's controls say when the OK is pressed.</summary>
    public AppSettings? Result { get; private set; }

    public PreferencesDialog(AppSettings settings)
    {
        Result = settings;
        Ui.BeginInit(this, "Preferences", 580, 610, true);
        var tabs = new TabControl { Location = new Point(10, 10), Size = new Size(560, 550) };
        Controls.Add(tabs);

        // ── The window ──
        var window = new TabPage("Window");
        tabs.TabPages.Add(window);
        var windowRows = new Rows(window, label: 110);
        var theme = windowRows.Add("Colors", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 200);
        theme.Items.AddRange(["As Windows is set", "Light", "Dark"]);
        // Any stored value other than "light" or "dark" selects index 0, which is saved as
        // "system". An unknown value is therefore rewritten as "system" on save.
        theme.SelectedIndex = settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        windowRows.Note("A change of colors is seen the next time the program starts. Installing new versions by themselves is in Help, About.", 34, margin: 520);

        // ── Mail ──
        var mail = new TabPage("E-mail");
        tabs.TabPages.Add(mail);
        var mailRows = new Rows(mail, label: 110);
        var smtp = settings.Smtp;
        var host = mailRows.Add("Mail server", Ui.NewText(text: smtp.Host), 250);
        var port = new NumericUpDown
        {
            Minimum = 1, Maximum = 65535, Value = smtp.Port, Location = new Point(host.Right + 8, host.Top), Width = 70
        };
        mail.Controls.Add(port);

        var security = mailRows.Add("Encryption", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 250);
        security.Items.AddRange(["STARTTLS (port 587)", "TLS (port 465)", "None (a server on this network)"]);
        // Anything but "tls" or "none" selects STARTTLS and is saved as "starttls". This runs
        // before the handler below is attached, so loading does not overwrite the stored port.
        security.SelectedIndex = smtp.Security switch { "tls" => 1, "none" => 2, _ => 0 };
        // Choosing an encryption resets the port to its usual number (465, 25, otherwise 587). A
        // custom port has to be typed again after the encryption changes.
        security.SelectedIndexChanged += (_, _) => port.Value = security.SelectedIndex switch { 1 => 465, 2 => 25, _ => 587 };

        var user = mailRows.Add("User name", Ui.NewText(text: smtp.UserName), 250);
        // A null from Unprotect shows as an empty box instead of failing.
        var password = mailRows.Add("Password", Ui.NewText(text: Secrets.Unprotect(settings.SmtpPassword) ?? "", secret: true), 250);
        var from = mailRows.Add("From address", Ui.NewText(text: smtp.FromAddress), 250);
        var fromName = mailRows.Add("From name", Ui.NewText(text: smtp.FromName), 250);
        var bcc = mailRows.Add("Copy to", Ui.NewText(text: smtp.Bcc), 250);
        mailRows.Note("A copy of each invoice sent, unseen by the customer (optional). The password is kept encrypted for your Windows user.", 40, margin: 520);
        var subject = mailRows.Add("Subject", Ui.NewText(text: settings.MailSubject), 400);
        var body = mailRows.Add("Message", new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = settings.MailBody }, 400, 86);
        mailRows.Note("{number}, {period}, {total}, {due}, {business} and {contact} are filled in.", margin: 520);
        var attach = mailRows.Check("Attach the picture of the period's time (PDF)", settings.AttachPeriodPicture);

        // ── Repositories, and the GitHub token ──
        var repos = new TabPage("Repositories");
        tabs.TabPages.Add(repos);
        var repoRows = new Rows(repos, label: 110);
        repoRows.Note("The changes of a contract's repositories are fetched with git, as this computer's git signs in to them (its credential manager, its SSH keys). For repositories on GitHub a token can be used instead, through GitHub's API: a fine-grained personal access token with read access to the repositories' contents.", 70, margin: 520);
        var token = repoRows.Add("GitHub token", Ui.NewText(text: Secrets.Unprotect(settings.GitHubToken) ?? "", secret: true), 320);
        repoRows.Note("Kept encrypted for your Windows user. Empty: git fetches the GitHub repositories too.", 34, margin: 520);
        repoRows.Y += 10;  // apart from the note about what the token does, which concerns another way of fetching
        var folder = repoRows.Add("Folder", Ui.NewText(text: settings.RepositoriesFolder), 320);
        var browse = Ui.NewButton("Browse...", folder.Right + 8, folder.Top - 1, 88);
        repos.Controls.Add(browse);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Where the repositories are, or are to be cloned",
                UseDescriptionForTitle = true, ShowNewFolderButton = true,
            };
            // Only a folder that exists, trimmed, becomes the starting place. Otherwise the folder
            // browser opens at its own default.
            if (Directory.Exists(folder.Text.Trim()))
                dialog.InitialDirectory = folder.Text.Trim();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                folder.Text = dialog.SelectedPath;
        };
        repoRows.Note("Where the repositories git fetches are. One already there - a clone you work in - is fetched there and its remote's branches read: its own branches and its files are left as they are. One not there is cloned into it. Empty: a small copy of each, without its files, is kept in the data folder.", 70, margin: 520);

        var (ok, _) = Ui.OkCancel(this, "Save");
        ok.Click += (_, _) =>
        {
            Result = settings with
            {
                Theme = theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" },
                AttachPeriodPicture = attach.Checked,
                GitHubToken = Secrets.Protect(token.Text.Trim()),
                RepositoriesFolder = folder.Text.Trim(),
                Smtp = new SmtpSettings
                {
                    Host = host.Text.Trim(),
                    Port = (int)port.Value,
                    Security = security.SelectedIndex switch { 1 => "tls", 2 => "none", _ => "starttls" },
                    UserName = user.Text.Trim(),
                    FromAddress = from.Text.Trim(),
                    FromName = fromName.Text.Trim(),
                    Bcc = bcc.Text.Trim(),
                },
                SmtpPassword = Secrets.Protect(password.Text),
                MailSubject = subject.Text,
                MailBody = body.Text,
            };
        };
        Ui.EndInit(this);
    }
}
