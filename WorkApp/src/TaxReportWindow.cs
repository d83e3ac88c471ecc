/*
 * Shows a year of collected tax in two lists and can save it as CSV. OnShown loads every invoice
 * once into _invoices. Each change of year or basis then re-runs TaxReport.Of over that cached
 * list, keeps the result in _report and refills both lists. SaveCsv writes whatever _report holds,
 * so the file always matches what is on screen.
 */
using System.Globalization;
using System.Text;
using Work.Billing;
using Work.Model;
using Work.Storage;

namespace Work.App;

/// <summary>
/// The taxes collected, a year at a time: <see cref="TaxReport"/> reads the
/// invoices of the year, counted by the day they were issued or paid, and
/// groups them twice — by the tax they carried, and by month. The report can
/// be saved as CSV, with a byte-order mark on the file so the euro and
/// accented letters survive being opened in a spreadsheet.
/// </summary>
internal sealed class TaxReportWindow : AppForm
{
    private readonly IWorkStore _store;
    private readonly NumericUpDown _year = new() { Minimum = 2000, Maximum = 2100, Width = 80 };
    private readonly ComboBox _basis = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ListView _lines = new() { View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly ListView _totals = new() { View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly Label _note = new() { AutoSize = true, Margin = new Padding(18, 4, 0, 0) };
    /// <summary>
    /// Starts empty so that a change of year or basis made before loading finishes builds an empty
    /// report instead of reading a null list.
    /// </summary>
    private IReadOnlyList<Invoice> _invoices = Array.Empty<Invoice>();
    /// <summary>
    /// Stays null until the first Display, and SaveCsv returns early until then.
    /// </summary>
    private TaxReport.Result? _report;

    public TaxReportWindow(IWorkStore store)
    {
        _store = store;
        Ui.BeginInit(this, "Tax collected", 980, 680, resizable: false);
        MinimizeBox = false;
        ShowInTaskbar = false;

        var options = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 10, 10, 0), WrapContents = false,
        };
        options.Controls.AddRange(new Control[]
        {
            new Label { Text = "Year", AutoSize = true, Margin = new Padding(0, 4, 6, 0) },
            _year,
            new Label { Text = "Counted by", AutoSize = true, Margin = new Padding(18, 4, 6, 0) },
            _basis,
            _note,
        });
        _note.ForeColor = Ui.Muted;
        _basis.Items.AddRange(new object[] { "The day each invoice was issued (accrual)", "The day each invoice was paid (cash)" });
        // These values are set before the handlers are attached further down, so construction
        // itself never runs Display over the still empty invoice list.
        _year.Value = Clock.Today.Year;
        _basis.SelectedIndex = 0;

        // Each tuple gives a header, an unscaled width passed through Ui.Px, and whether the
        // column holds amounts and is right-aligned.
        foreach (var (text, width, numeric) in new[]
        {
            ("Invoice", 90, false), ("Contract", 200, false), ("Day", 95, false),
            ("Subtotal", 110, true), ("Taxes", 250, false), ("Tax", 100, true), ("Total", 110, true),
        })
            _lines.Columns.Add(text, Ui.Px(width), numeric ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        // The untitled column only separates the per-tax totals on the left from the per-month
        // totals on the right, which share rows without being related.
        foreach (var (text, width, numeric) in new[]
        {
            ("Tax", 200, false), ("Currency", 80, false), ("Taxable", 140, true), ("Collected", 140, true),
            ("", 30, false),
            ("Month", 120, false), ("Tax that month", 140, true),
        })
            _totals.Columns.Add(text, Ui.Px(width), numeric ? HorizontalAlignment.Right : HorizontalAlignment.Left);

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        _lines.Dock = _totals.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(_lines);
        split.Panel2.Controls.Add(_totals);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft,
        };
        var close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        var download = new Button { Text = "Save CSV...", Width = 100, Height = 28 };
        buttons.Controls.AddRange(new Control[] { close, download });
        Controls.Add(split);
        Controls.Add(options);
        Controls.Add(buttons);
        CancelButton = close;

        _year.ValueChanged += (_, _) => Display();
        _basis.SelectedIndexChanged += (_, _) => Display();
        download.Click += (_, _) => SaveCsv();

        Ui.EndInit(this);
        // The top list gets three fifths of the split's height, in integer arithmetic: a height of
        // 500 gives a splitter distance of 300.
        split.SplitterDistance = split.Height * 3 / 5;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Display runs only when Dialogs.Try reports success, so a failed load leaves both lists
        // empty.
        if (await Dialogs.Try(this, async () => _invoices = await _store.InvoicesAsync()))
            Display();
    }

    private void Display()
    {
        // Index 1 selects cash basis, and every other index, including 0, falls back to accrual.
        var basis = _basis.SelectedIndex == 1 ? "paid" : "issued";
        _report = TaxReport.Of(_invoices, (int)_year.Value, basis);

        _lines.BeginUpdate();
        _lines.Items.Clear();
        foreach (var line in _report.Lines)
        {
            var currency = line.Invoice.Currency;
            _lines.Items.Add(new ListViewItem(new[]
            {
                line.Invoice.Number,
                line.Data.BillTo.Name,
                line.Day.ToString("d", CultureInfo.CurrentCulture),
                Money.Format(line.Invoice.SubtotalCents, currency),
                string.Join(", ", line.Data.Taxes.Select(t =>
                    $"{t.Name} {t.Percent.ToString("0.###", CultureInfo.CurrentCulture)}%: {Money.Format(t.AmountCents, currency)}")),
                Money.Format(line.Invoice.TaxCents, currency),
                Money.Format(line.Invoice.TotalCents, currency),
            }));
        }
        _lines.EndUpdate();

        var months = _report.Months.ToList();
        _totals.BeginUpdate();
        _totals.Items.Clear();
        // The two halves are filled side by side, so the row count is the longer of the two. With
        // 3 tax totals and 12 months there are 12 rows, and rows 4 to 12 leave the tax columns
        // blank.
        var rows = Math.Max(_report.Totals.Count, months.Count);
        for (var i = 0; i < rows; i++)
        {
            var t = i < _report.Totals.Count ? _report.Totals[i] : null;
            var m = i < months.Count ? months[i] : null;
            _totals.Items.Add(new ListViewItem(new[]
            {
                t is null ? "" : $"{t.Tax} {t.Percent.ToString("0.###", CultureInfo.CurrentCulture)}%",
                t?.Currency ?? "",
                t is null ? "" : Money.Format(t.TaxableCents, t.Currency),
                t is null ? "" : Money.Format(t.TaxCents, t.Currency),
                "",
                m is null ? "" : CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(m.Number) + $" ({m.Currency})",
                m is null ? "" : Money.Format(m.TaxCents, m.Currency),
            }));
        }
        _totals.EndUpdate();
        // Maps any basis other than paid to issued, matching the choice made when the report was
        // built.
        var counted = _report.Basis == "paid" ? "paid" : "issued";
        // With exactly one invoice the note drops the plural s.
        _note.Text = _report.Lines.Count is 0
            ? $"No invoice was {counted} in {_report.Year} (drafts and void invoices are not counted)."
            : $"{_report.Lines.Count} invoice{(_report.Lines.Count is 1 ? "" : "s")}; drafts and void invoices are not counted.";
    }

    private void SaveCsv()
    {
        // Nothing can be saved before the first report has been built.
        if (_report is null) return;
        using var dialog = new SaveFileDialog
        {
            FileName = $"Tax collected {_report.Year} ({(_report.Basis == "paid" ? "paid" : "issued")}).csv",
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = "csv",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only IO and access errors are turned into a message, and any other exception propagates.
        try
        {
            // A byte-order mark makes spreadsheets read the file as UTF-8, so
            // the euro sign and accented names survive the round trip.
            File.WriteAllText(dialog.FileName, TaxReport.Csv(_report), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Errors are shown as a dialog, and no partial-file cleanup is attempted here.
            Dialogs.Error(this, "The file could not be written: " + ex.Message);
        }
    }
}
