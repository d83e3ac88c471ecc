/*
 * Builds one invoice from a contract's uninvoiced time entries and items over a chosen period.
 * Choosing a contract fills the period list; choosing a period or changing the issue date reloads
 * entries and items from the store and rebuilds a draft with InvoiceBuilder, which fills the
 * preview rows and the total. _version numbers the previews, so a slower, older load cannot
 * overwrite a newer one. "Make it" stores the current draft with the contract's template folded
 * into its data, sets Made and sets DialogResult to OK on success.
 */
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Storage;
using Work.Time;

namespace Work.App;

/// <summary>One invoice, written up from time against a contract: the period it covers and the time in it, shown as
/// the invoice itself will read before the period is sealed around it.</summary>
sealed class NewInvoiceDialog : AppForm
{
    readonly IWorkStore _store;
    readonly IReadOnlyList<Project> _projects;
    readonly BusinessSettings _business;
    readonly ComboBox _contract, _period;
    readonly DateTimePicker _issued;
    readonly ListView _preview;
    readonly Label _total;
    readonly Button _ok;
    InvoiceDraft? _draft;
    /// <summary>
    /// Raised by each preview. A preview or a save compares the value it captured against it to
    /// learn whether a later preview has started meanwhile.
    /// </summary>
    int _version;

    /// <summary>
    /// Null until the store returns the created invoice.
    /// </summary>
    public Invoice? Made { get; private set; }

    public NewInvoiceDialog(IWorkStore store, IReadOnlyList<Contract> contracts, IReadOnlyList<Project> projects,
        BusinessSettings business, Period? shown, long? shownContract)
    {
        _store = store;
        _projects = projects;
        _business = business;
        Ui.BeginInit(this, "New invoice", 620, 470, resizable: true);
        var rows = new Rows(this, 80);
        _contract = rows.Add(
            "Contract",
            new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            },
            300
        );
        _contract.Items.AddRange([.. contracts.Select(c => new ContractChoice(c))]);
        _period = rows.Add(
            "Period",
            new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            },
            300
        );
        _issued = rows.Add(
            "Issued",
            new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Value = Clock.Today.ToDateTime(TimeOnly.MinValue)
            },
            300
        );
        _preview = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Location = new Point(14, rows.Y + 4),
            Size = new Size(ClientSize.Width - 28, ClientSize.Height - rows.Y - 90)
        };
        _preview.Columns.Add("Project, service or item", Ui.Px(300));
        _preview.Columns.Add("Entries", Ui.Px(70), HorizontalAlignment.Right);
        _preview.Columns.Add("Hours", Ui.Px(80), HorizontalAlignment.Right);
        _preview.Columns.Add("Amount", Ui.Px(110), HorizontalAlignment.Right);
        Controls.Add(_preview);
        _total = new Label
        {
            Location = new Point(14, _preview.Bottom + 8),
            Size = new Size(ClientSize.Width - 28, 20),
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font(Ui.BaseFont, FontStyle.Bold)
        };
        Controls.Add(_total);
        (_ok, _) = Ui.OkCancel(this, "Make it");
        // Set to None so a click does not close the form before the asynchronous save has
        // finished; MakeAsync sets OK itself, and only on success.
        _ok.DialogResult = DialogResult.None;
        _ok.Click += async (_, _) => await MakeAsync();
        var preview = Ui.NewButton("Preview", 14, _ok.Top, 100);
        preview.Click += (_, _) =>
        {
            if (_draft is not null)
            {
                using var window = new InvoicePreviewWindow("New invoice", _draft.Invoice, _draft.Data, Template);
                window.ShowDialog(this);
            }
        };
        Controls.Add(preview);
        _contract.SelectedIndexChanged += (_, _) =>
        {
            FillPeriods(shown);
            // The shown period only applies to the first fill; later contract changes fall back to
            // the latest ended period.
            shown = null;
        };
        _period.SelectedIndexChanged += async (_, _) => await PreviewAsync();
        _issued.ValueChanged += async (_, _) => await PreviewAsync();
        // Picks the contract whose id matches shownContract, else the first. Setting it raises
        // SelectedIndexChanged, which fills the periods; their selection then starts the first
        // preview.
        _contract.SelectedItem = _contract.Items.Cast<ContractChoice>().FirstOrDefault(c => c.Contract.Id == shownContract)
            ?? _contract.Items[0];
        Ui.EndInit(this);
    }

    /// <summary>
    /// Assumes a contract is selected, which the constructor ensures before any preview runs.
    /// </summary>
    Contract Contract => ((ContractChoice)_contract.SelectedItem!).Contract;
    /// <summary>
    /// Looked up from the business's templates by the contract's template setting. It is read both
    /// when previewing and again when the invoice is made.
    /// </summary>
    InvoiceTemplate Template => InvoiceTemplate.Find(InvoiceTemplate.All(_business.InvoiceTemplates), Contract.InvoiceTemplate);

    /// <summary>Up to sixty of the contract's periods, newest first, none of them ended more than a year ago. The
    /// shown period is selected if it is among them, else the latest one that has ended, else the first.</summary>
    void FillPeriods(Period? shown)
    {
        _period.Items.Clear();
        var today = Clock.Today;
        // Starts from the period containing today and walks backwards from there.
        var period = Periods.Of(Contract, today);
        // The contract's anchor date, which Periods.Previous uses to step back one period.
        var anchor = TimeSplit.ParseDate(Contract.AnchorDate);
        for (var i = 0; i < 60 && period.End >= today.AddYears(-1); i++)
        {
            _period.Items.Add(new PeriodChoice(period));
            period = Periods.Previous(Contract.Schedule, period, anchor);
        }
        var choices = _period.Items.Cast<PeriodChoice>().ToList();
        // With no periods the selection becomes null, and PreviewAsync then returns without drafting.
        _period.SelectedItem = choices.FirstOrDefault(c => c.Period == shown)
            ?? choices.FirstOrDefault(c => c.Period.End < today)
            ?? choices.FirstOrDefault();
    }

    async Task PreviewAsync()
    {
        if (_period.SelectedItem is not PeriodChoice choice) return;
        // Incremented before any await, so every preview started after this one makes its result
        // stale.
        var version = ++_version;
        // Kept off while loading, so an older draft cannot be made while a newer one is still
        // loading.
        _ok.Enabled = false;
        IReadOnlyList<Entry> entries = [];
        IReadOnlyList<Item> items = [];
        // When Dialogs.Try reports a failure, this returns with the Make button left off.
        if (!await Dialogs.Try(this, async () =>
        {
            // Only uninvoiced entries and items are fetched, so time that is already on an invoice
            // is not drafted again.
            entries = await _store.EntriesAsync(choice.Period.Start, choice.Period.End, contractId: Contract.Id, uninvoicedOnly: true);
            items = await _store.ItemsAsync(choice.Period.Start, choice.Period.End, contractId: Contract.Id, uninvoicedOnly: true);
        }))
        {
            return;
        }
        if (version != _version) return;   // a later preview has started since
        // The picker's value is reduced to its date part before it is passed to the builder.
        _draft = InvoiceBuilder.Build(Contract, _projects, entries, _business, choice.Period, DateOnly.FromDateTime(_issued.Value), items);
        _preview.BeginUpdate();
        _preview.Items.Clear();
        foreach (var line in _draft.Data.Projects)
        {
            // One row per project line, showing its entry count, its minutes as hours and its
            // amount in the draft's currency.
            _preview.Items.Add(new ListViewItem([line.Name, $"{line.Entries.Count}", TimeSplit.Hours(line.Minutes), Money.Format(line.AmountCents, _draft.Data.Currency)]));
        }
        foreach (var item in _draft.Data.Items)
        {
            // Fixed items show the quantity times the unit rate, trimmed to four decimals. Other
            // items show an hourly rate and their hours.
            var what = item.IsFixed
                ? $"{item.Name}, {item.Quantity.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)} x {Money.Format(item.RateCents, _draft.Data.Currency)}"
                : $"{item.Name} @ {Money.Format(item.RateCents, _draft.Data.Currency)}/h";
            _preview.Items.Add(new ListViewItem([what, "", item.IsFixed ? "" : TimeSplit.Hours(item.Minutes), Money.Format(item.AmountCents, _draft.Data.Currency)]));
        }
        // Taxes are listed in the muted colour, with the percentage trimmed to three decimals.
        foreach (var tax in _draft.Data.Taxes)
        {
            _preview.Items.Add(new ListViewItem([tax.Name + " " + tax.Percent.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + "%", "", "", Money.Format(tax.AmountCents, _draft.Data.Currency)])
            {
                ForeColor = Ui.Muted
            });
        }
        _preview.EndUpdate();
        // When Bills is false there is nothing to invoice, so the button stays off and the total
        // line explains why.
        _total.Text = _draft.Bills
            ? "Total " + Money.Format(_draft.Data.TotalCents, _draft.Data.Currency) + ", due " + InvoicePdf.Long(_draft.Data.DueDate)
            : "No time of this contract in the period is left to invoice.";
        _ok.Enabled = _draft.Bills;
    }

    async Task MakeAsync()
    {
        // Captures the draft and the version, so a preview that starts during the save cannot
        // change what is stored.
        var draft = _draft;
        if (draft is null) return;
        var version = _version;
        _ok.Enabled = false;
        // Copies the invoice with its Data replaced by the draft data, carrying the current
        // template, serialised to JSON.
        var made = draft.Invoice with {Data = (draft.Data with {Template = Template}).ToJson()};
        // The draft's entry and item ids are passed to the store together with the invoice.
        if (await Dialogs.Try(this, async () => Made = await _store.CreateInvoiceAsync(made, draft.EntryIds, draft.ItemIds)))
        {
            DialogResult = DialogResult.OK;
        }
        // Turned back on even after a success, so the button can be used again if the form is
        // still open; unless a preview has started since, which turns it on for its own draft.
        if (version == _version) _ok.Enabled = true;
    }

    /// <summary>
    /// Wraps a contract so the combo box shows its name.
    /// </summary>
    sealed record ContractChoice(Contract Contract)
    {
        public override string ToString() => Contract.Name;
    }

    /// <summary>
    /// Wraps a period so the combo box shows its text form.
    /// </summary>
    sealed record PeriodChoice(Period Period)
    {
        public override string ToString() => Period.ToString();
    }
}
