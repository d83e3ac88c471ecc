/*
 * Lists the stored invoices, renders any of them to PDF on demand from its stored JSON data, and
 * lets a user preview, open, save or e-mail that PDF and move the invoice between draft, sent,
 * paid and void. LoadAsync refreshes the contract lookup and the template list together with the
 * invoices. Cells, TemplateOf and the file names all read those two fields, so they follow the
 * latest load. Every action that changes the store sets Changed and reloads the list, some asking
 * the reload to select the invoice just touched. The mail dialog's Send button is wired up here,
 * so the mail goes out while that dialog is open, and its OK result means the send succeeded.
 */
namespace Work.App;

using Work.Billing;
using Work.Mail;
using Work.Model;
using Work.Pdf;
using Work.Repositories;
using Work.Storage;
using Work.Time;
using DialogResult = System.Windows.Forms.DialogResult;

/// <summary>
/// The contract's earlier invoices: their numbers, amounts and what state each one is
/// in. Marking one sent or paid is bookkeeping, so "whose unpaid invoice is this" stays
/// answerable later, after the e-mail it was sent by is gone.
/// </summary>
internal sealed class InvoicesWindow : ListWindow<Invoice>
{
    /// <summary>
    /// Source of contracts, settings, projects and invoices, and the target of status changes and
    /// deletes.
    /// </summary>
    private readonly IWorkStore _store;
    /// <summary>
    /// Called each time settings are needed rather than read once, so every send or picture uses
    /// whatever it returns at that moment.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Both values are only handed on to NewInvoiceDialog, and either may be null.
    /// </summary>
    private readonly Period? _shown;
    private readonly long? _shownContract;
    /// <summary>
    /// Passed as a function to the summary dialog, and called only when the Changes window opens.
    /// </summary>
    private readonly Func<RepositoryLog> _repositories;
    /// <summary>
    /// The buttons whose enabling depends on the invoice's status are kept, so CanUse can tell
    /// which one it is asked about.
    /// </summary>
    private readonly Button _send;
    private readonly Button _sent;
    private readonly Button _paid;
    private readonly Button _void;
    private readonly Button _delete;
    private readonly Button _summary;
    /// <summary>
    /// Keyed by contract Id and replaced on every load. Lookups use GetValueOrDefault, so an
    /// invoice whose contract is gone shows "?" instead of throwing.
    /// </summary>
    private Dictionary<long, Contract> _contracts = [];
    private IReadOnlyList<InvoiceTemplate> _templates = [];

    public InvoicesWindow(IWorkStore store, Func<AppSettings> settings, Period? shown, long? shownContract, Func<RepositoryLog> repositories) : base(
        title: "Invoices",
        width: 1040,
        height: 520,
        columns: [("Invoice", 90), ("Contract", 200), ("Period", 190), ("Issued", 95), ("Due", 95), ("Total", 110), ("Status", 80)])
    {
        _store = store;
        _settings = settings;
        _shown = shown;
        _shownContract = shownContract;
        _repositories = repositories;
        // Buttons that create, send or change invoices are enabled only with this permission. The
        // third argument is false only for New invoice, the one action that does not read
        // Selected.
        bool manage = store.Can("invoices.manage");

        AddButton("New invoice...", NewAsync, false, manage);
        AddGap();
        AddButton("Preview", PreviewAsync, true, true);
        AddButton("Open PDF", OpenAsync, true, true);
        AddButton("Save PDF...", SaveAsync, true, true);
        _send = AddButton("E-mail...", SendAsync, true, manage);
        AddGap();
        _summary = AddButton("Summary...", SummaryAsync, true, manage);
        AddButton("Changes...", ChangesAsync, true, true);
        AddButton("Period picture...", PictureAsync, true, true);
        AddGap();
        _sent = AddButton("Mark sent", () => StatusAsync("sent"), true, manage);
        _paid = AddButton("Mark paid", () => StatusAsync("paid"), true, manage);
        _void = AddButton("Void...", VoidAsync, true, manage);
        _delete = AddButton("Delete", DeleteAsync, true, manage);
        Done();
    }

    /// <summary>
    /// Contracts and templates are fetched before the invoices, so both lookups are filled by the
    /// time rows are drawn.
    /// </summary>
    protected override async Task<IReadOnlyList<Invoice>> LoadAsync()
    {
        _contracts = (await _store.ContractsAsync()).ToDictionary(c => c.Id);
        _templates = (await _store.SettingsAsync()).InvoiceTemplates;
        return await _store.InvoicesAsync();
    }

    /// <summary>
    /// The cell order follows the column list given to the base constructor. Dates are stored as
    /// strings and shown as the current culture's short date.
    /// </summary>
    protected override string[] Cells(Invoice i) => [
        i.Number,
        _contracts.GetValueOrDefault(i.ContractId)?.Name ?? "?",
        new Period(TimeSplit.ParseDate(i.PeriodStart), TimeSplit.ParseDate(i.PeriodEnd)).ToString(),
        TimeSplit.ParseDate(i.IssueDate).ToString("d", System.Globalization.CultureInfo.CurrentCulture),
        TimeSplit.ParseDate(i.DueDate).ToString("d", System.Globalization.CultureInfo.CurrentCulture),
        Money.Format(i.TotalCents, i.Currency),
        Overdue(i) ? "overdue" : i.Status,
    ];

    /// <summary>
    /// Only a sent invoice can be overdue, and only when its due date is strictly before today: one
    /// due today is not, and a draft past due never is.
    /// </summary>
    private static bool Overdue(Invoice i) => i.Status == "sent" && TimeSplit.ParseDate(i.DueDate) < Clock.Today;

    /// <summary>
    /// Void and paid are matched before the overdue case, so a void invoice is never coloured as
    /// overdue. Null leaves the default colour.
    /// </summary>
    protected override Color? Colour(Invoice i) => i.Status switch
    {
        "void" => Ui.Muted,
        "paid" => Ui.Good,
        _ when Overdue(i) => Ui.Bad,
        _ => null,
    };

    /// <summary>
    /// Rows count as the same invoice when their Ids match, whatever else differs between loads.
    /// </summary>
    protected override bool Same(Invoice a, Invoice b) => a.Id == b.Id;

    /// <summary>
    /// With nothing selected every button passes here. Otherwise E-mail and Void need a status
    /// other than void, Mark sent needs draft, Mark paid needs draft or sent, Delete needs draft or
    /// void, Summary needs draft, and all other buttons pass. For example, a sent invoice allows
    /// E-mail, Mark paid and Void, but not Mark sent, Delete or Summary.
    /// </summary>
    protected override bool CanUse(Button button, Invoice? selected) => selected is null || (button == _send
        ? selected.Status != "void"
        : button == _sent
            ? selected.Status == "draft"
            : button == _paid
                ? selected.Status is "draft" or "sent"
                : button == _void
                    ? selected.Status != "void"
                    : button == _delete
                        ? selected.Status is "draft" or "void"
                        : button != _summary || selected.Status == "draft");

    /// <summary>
    /// The design the invoice is drawn in: the one its issuer chose, or the one it was
    /// delivered in.
    /// </summary>
    private InvoiceTemplate TemplateOf(Invoice invoice, InvoiceData data)
        => invoice.Status == "draft"
            ? InvoiceTemplate.Find(InvoiceTemplate.All(_templates), _contracts.GetValueOrDefault(invoice.ContractId)?.InvoiceTemplate)
            : data.Template ?? InvoiceTemplate.Find(InvoiceTemplate.All(_templates), _contracts.GetValueOrDefault(invoice.ContractId)?.InvoiceTemplate);

    /// <summary>
    /// Parses the stored JSON and renders anew on every call, with nothing cached, so a draft
    /// follows the current template list each time.
    /// </summary>
    private byte[] Pdf(Invoice invoice)
    {
        InvoiceData data = InvoiceData.FromJson(invoice.Data);
        return InvoicePdf.Render(invoice, data, TemplateOf(invoice, data));
    }

    /// <summary>
    /// The callback lets the preview start a save. SaveAsync reads Selected, which cannot change
    /// while this modal preview is open, and it finishes synchronously, so discarding its task
    /// loses nothing.
    /// </summary>
    private Task PreviewAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is not null)
        {
            InvoiceData data = InvoiceData.FromJson(invoice.Data);
            using InvoicePreviewWindow window = new(invoice.Number, invoice, data, TemplateOf(invoice, data), () => _ = SaveAsync());
            window.ShowDialog(this);
        }

        // Everything above is synchronous, so a completed task is returned to fit the button's
        // delegate shape.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the period's time the way the invoice narrates it, and saves it where
    /// someone asks.
    /// </summary>
    private async Task SummaryAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return;
        }

        using InvoiceSummaryDialog dialog = new(_store, invoice, _contracts.GetValueOrDefault(invoice.ContractId), _repositories);
        // Only an OK result marks the list changed and reloads it, selecting this invoice again by
        // Id.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            Changed = true;
            await ReloadAsync(i => i.Id == invoice.Id);
        }
    }

    /// <summary>
    /// The change list the invoice's production changes come from: each repository's
    /// own commits in the period, from the local log. Opened again any time, and printed
    /// or saved out.
    /// </summary>
    private Task ChangesAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return Task.CompletedTask;
        }

        Contract? contract = _contracts.GetValueOrDefault(invoice.ContractId);
        // A missing contract, a null repository list and an empty one all lead to the same note.
        if (contract?.Repositories is not { Count: > 0 })
        {
            Dialogs.Info(this, "The contract lists no repositories. Add them under Manage, Contracts: one a line, https://github.com/owner/repo or any git address.");
            return Task.CompletedTask;
        }

        using RepositoryChangesWindow window = new(contract, PeriodOf(invoice), _repositories());
        window.ShowDialog(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses both ends the same way Cells does for the Period column.
    /// </summary>
    private static Period PeriodOf(Invoice invoice)
        => new(TimeSplit.ParseDate(invoice.PeriodStart), TimeSplit.ParseDate(invoice.PeriodEnd));

    /// <summary>
    /// The picture of which days and hours this one period of the contract carried, as it
    /// will be on the invoice it leads to.
    /// </summary>
    private async Task PictureAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return;
        }

        (System.Drawing.Bitmap Picture, IReadOnlyList<int> Pages)? made = null;
        // The wait cursor is reset in finally, so it clears even if rendering fails.
        UseWaitCursor = true;
        try
        {
            // made is assigned only after the render returns, so if it throws, made stays null and
            // the save below is skipped.
            await Dialogs.Try(this, async () => made = await PeriodPicture.RenderAsync(_store, _contracts.GetValueOrDefault(invoice.ContractId), PeriodOf(invoice), Ui.Px(1100), _settings().ShowAvailable));
        }
        finally
        {
            UseWaitCursor = false;
        }

        // The pattern matches only a non-null result. The bitmap is disposed once SaveAs returns.
        if (made is (System.Drawing.Bitmap picture, IReadOnlyList<int> pages))
        {
            using System.Drawing.Bitmap kept = picture;
            // A missing contract's null name joins as empty text, so invoice 17 would be offered
            // as "17  time", with two spaces.
            PeriodPicture.SaveAs(this, kept, pages, invoice.Number + " " + _contracts.GetValueOrDefault(invoice.ContractId)?.Name + " time");
        }
    }

    /// <summary>
    /// For number 17 and contract Garden this is Ui.FileName("17 Garden") + ".pdf". The extension
    /// is added after Ui.FileName runs.
    /// </summary>
    private string FileName(Invoice invoice) => Ui.FileName(invoice.Number + " " + _contracts.GetValueOrDefault(invoice.ContractId)?.Name) + ".pdf";

    private Task OpenAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // CreateDirectory does nothing if the folder exists. WriteAllBytes overwrites any
            // earlier copy of the same invoice, and a copy still held open by a viewer raises
            // IOException, which is caught below.
            string folder = Path.Combine(Path.GetTempPath(), "Welradex Work");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, FileName(invoice));
            File.WriteAllBytes(file, Pdf(invoice));
            // Ui.Open returning false is taken to mean nothing is registered for PDF files.
            if (!Ui.Open(file))
            {
                Dialogs.Warn(this, "Windows has no program to open PDF files with. Save the PDF instead.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(this, "The PDF could not be written: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    private Task SaveAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return Task.CompletedTask;
        }

        using SaveFileDialog dialog = new() { FileName = FileName(invoice), Filter = "PDF files (*.pdf)|*.pdf", DefaultExt = "pdf" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            try
            {
                // The PDF is rendered only after a path is chosen, so cancelling renders nothing.
                File.WriteAllBytes(dialog.FileName, Pdf(invoice));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Dialogs.Error(this, "The PDF could not be written: " + ex.Message);
            }
        }

        return Task.CompletedTask;
    }

    private async Task NewAsync()
    {
        // Inactive contracts are left out, and the rest are sorted by name, case-insensitively in
        // the current culture.
        List<Contract> contracts = [.. _contracts.Values.Where(c => c.Active).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)];
        if (contracts.Count == 0)
        {
            Dialogs.Info(this, "An invoice is for a contract. Add one first (Manage, Contracts).");
            return;
        }

        // Defaults are needed because the lambda assigns these later. If Try reports failure, the
        // method returns before they are used.
        BusinessSettings business = new();
        IReadOnlyList<Project> projects = [];
        if (!await Dialogs.Try(this, async () =>
        {
            business = await _store.SettingsAsync();
            projects = await _store.ProjectsAsync();
        }))
        {
            return;
        }

        // A name of only spaces counts as missing.
        if (business.BusinessName.Trim().Length == 0)
        {
            Dialogs.Info(this, "Your business's name and address go at the top of each invoice. Fill them in first (Manage, Business details).");
            return;
        }

        using NewInvoiceDialog dialog = new(_store, contracts, projects, business, _shown, _shownContract);
        // Reloads only when the dialog returns OK and hands back the created invoice, which the
        // reload then selects.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Made is Invoice made)
        {
            Changed = true;
            await ReloadAsync(i => i.Id == made.Id);
        }
    }

    /// <summary>
    /// E-mail settings chosen once for the whole company, and a draft invoice sent to the
    /// person who owes it. Sending without that being set up is pointed at Preferences.
    /// </summary>
    private async Task SendAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is null)
        {
            return;
        }

        AppSettings settings = _settings();
        // The settings are read once here, and the same SMTP values serve both the readiness check
        // and the send.
        SmtpSettings smtp = settings.SmtpWithPassword();
        if (!smtp.Ready)
        {
            Dialogs.Info(this, "Set up the mail server invoices are sent with first: Edit, Preferences, E-mail.");
            return;
        }

        Contract? contract = _contracts.GetValueOrDefault(invoice.ContractId);
        using InvoiceMailDialog dialog = new(invoice, contract, settings, FileName(invoice), smtp.Bcc);
        // The dialog sets Send's DialogResult to None, so a click does not close it; this handler
        // closes it only after a successful send.
        System.Windows.Forms.Button ok = dialog.Send;
        ok.Click += async (_, _) =>
        {
            // Addresses may be separated by commas or semicolons, and blanks are dropped. "a@x,
            // ;b@y" gives two recipients, while " , " gives none and triggers the warning.
            string[] recipients = dialog.To.Text.Split([',', ';']).Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
            if (recipients.Length == 0 || recipients.Any(r => !r.Contains('@')))
            {
                Dialogs.Warn(dialog, "Write the address the invoice goes to.");
                return;
            }

            // Disabled during the send so a second click cannot send twice. It is re-enabled
            // whatever the outcome.
            ok.Enabled = false;
            dialog.UseWaitCursor = true;
            bool sent = await Dialogs.Try(dialog, async () =>
            {
                // If FileName yields "17 Garden.pdf", the optional picture goes out as "17 Garden
                // time.pdf".
                List<Attachment> attachments = [new Attachment(FileName(invoice), "application/pdf", Pdf(invoice))];
                if (dialog.Picture.Checked)
                {
                    (System.Drawing.Bitmap Picture, IReadOnlyList<int> Pages) made = await PeriodPicture.RenderAsync(_store, contract, PeriodOf(invoice), Ui.Px(1100), _settings().ShowAvailable);
                    using System.Drawing.Bitmap kept = made.Picture;
                    attachments.Add(new Attachment(System.IO.Path.GetFileNameWithoutExtension(FileName(invoice)) + " time.pdf", "application/pdf", PeriodPicture.Pdf(kept, made.Pages)));
                }

                await SmtpSender.SendAsync(smtp, new OutgoingMail(recipients, dialog.Subject.Text, dialog.Body.Text, attachments));
            });
            dialog.UseWaitCursor = false;
            ok.Enabled = true;
            if (sent)
            {
                // Setting DialogResult on the modal form closes it with OK.
                dialog.DialogResult = DialogResult.OK;
            }
        };

        // Only a draft becomes sent. E-mailing a sent or paid invoice again leaves its status as
        // it is.
        if (dialog.ShowDialog(this) == DialogResult.OK && invoice.Status == "draft")
        {
            await Dialogs.Try(this, () => _store.SetInvoiceStatusAsync(invoice.Id, "sent"));
            Changed = true;
            await ReloadAsync();
        }
    }

    /// <summary>
    /// The store is asked for the status given, and the list reloads only when Try reports success.
    /// </summary>
    private async Task StatusAsync(string status)
    {
        Invoice? invoice = Selected;
        if (invoice is not null && await Dialogs.Try(this, () => _store.SetInvoiceStatusAsync(invoice.Id, status)))
        {
            Changed = true;
            await ReloadAsync();
        }
    }

    private async Task VoidAsync()
    {
        Invoice? invoice = Selected;
        // warning: true marks the confirmation as warning of consequences that cannot be undone.
        if (invoice is not null && Dialogs.Confirm(this, "Void " + invoice.Number + "? It stays in the list, marked void, and its time can be invoiced again. A void invoice cannot be brought back.", warning: true))
        {
            await StatusAsync("void");
        }
    }

    private async Task DeleteAsync()
    {
        Invoice? invoice = Selected;
        if (invoice is not null && Dialogs.Confirm(this, "Delete " + invoice.Number + "? Its time can then be invoiced again. Its number is not given out again."))
        {
            // The list is reloaded only after the delete succeeds; a refused confirmation or a
            // failed delete leaves it untouched.
            if (await Dialogs.Try(this, () => _store.DeleteInvoiceAsync(invoice.Id)))
            {
                Changed = true;
                await ReloadAsync();
            }
        }
    }
}

/// <summary>
/// A form for one invoice e-mail, addressed from the contract and worded by a template
/// from Preferences.
/// </summary>
internal sealed class InvoiceMailDialog : AppForm
{
    /// <summary>The address the invoice goes to and its wording; the dialog's own OK does not send.</summary>
    public TextBox To { get; }
    public TextBox Subject { get; }
    public TextBox Body { get; }
    /// <summary>
    /// The caller reads this when sending, to decide whether to attach the time picture.
    /// </summary>
    public CheckBox Picture { get; }
    public Button Send { get; }

    public InvoiceMailDialog(Invoice invoice, Contract? contract, AppSettings settings, string fileName, string bcc)
    {
        InvoiceData data = InvoiceData.FromJson(invoice.Data);
        Ui.BeginInit(this, "E-mail " + invoice.Number, 560, 380, resizable: true);
        Rows rows = new(this, 64);
        // A non-empty contract e-mail wins. Otherwise the bill-to e-mail stored in the invoice's
        // data is used.
        To = rows.Add("To", Ui.NewText(text: contract?.Email is { Length: > 0 } email ? email : data.BillTo.Email), 460);
        // The subject and body start as the preference templates with their placeholders filled,
        // and stay editable.
        Subject = rows.Add("Subject", Ui.NewText(text: Fill(settings.MailSubject, invoice, contract, data)), 460);
        Body = rows.Add("Message", new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = Fill(settings.MailBody, invoice, contract, data) }, 460, 190);
        rows.Note(fileName + " goes with it." + (bcc.Length > 0 ? " A copy goes to " + bcc + "." : ""));
        Picture = Ui.NewCheck("Attach the picture of the period's time too (PDF)", rows.Left + Ui.Px(70), rows.Y, settings.AttachPeriodPicture);
        Controls.Add(Picture);
        // Moves the row position below the check box so the buttons sit under it.
        rows.Y += Ui.Px(26);
        (Send, _) = Ui.OkCancel(this, "Send", rows.Y);
        // Overrides the OK-style result, so pressing Send leaves closing to the caller's click
        // handler.
        Send.DialogResult = DialogResult.None;
        Ui.EndInit(this);
    }

    /// <summary>
    /// The template with its places filled.
    /// </summary>
    private static string Fill(string template, Invoice invoice, Contract? contract, InvoiceData data) => template
        .Replace("{number}", invoice.Number, StringComparison.Ordinal)
        .Replace("{period}", InvoicePdf.Long(invoice.PeriodStart) + " - " + InvoicePdf.Long(invoice.PeriodEnd), StringComparison.Ordinal)
        .Replace("{total}", Money.Format(invoice.TotalCents, invoice.Currency), StringComparison.Ordinal)
        .Replace("{due}", InvoicePdf.Long(invoice.DueDate), StringComparison.Ordinal)
        .Replace("{business}", data.From.Name, StringComparison.Ordinal)
        .Replace("{contact}", contract?.Contact ?? "", StringComparison.Ordinal);
}
