using Work.Storage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Work.Billing;
using Work.Model;
using Work.Pdf;
using Work.Repositories;
using Work.Time;

namespace Work.App;

/// <summary>A read-only window showing one invoice's pages, as they will print.</summary>
internal sealed class InvoicePreviewWindow : AppForm
{
    public InvoicePreviewWindow(string title, Invoice invoice, InvoiceData data, InvoiceTemplate template, Action? save = null)
    {
        Ui.BeginInit(this, title, 760, 880, resizable: false);
        MinimizeBox = false;
        ShowInTaskbar = false;
        var preview = new PagePreview { Dock = DockStyle.Fill };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        var close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);

        // Without a save action the preview has no PDF button, only Close.
        if (save is not null)
        {
            var pdf = new Button { Text = "Save PDF...", Width = 100, Height = 28 };
            pdf.Click += (_, _) => save();
            buttons.Controls.Add(pdf);
        }

        buttons.Controls.Add(new Label
        {
            Text = template.Name + " template", AutoSize = true, ForeColor = Ui.Muted,
            Margin = new Padding(0, 7, 12, 0),
        });
        Controls.Add(preview);
        Controls.Add(buttons);
        CancelButton = close;
        Ui.EndInit(this);
        var (pageWidth, pageHeight) = template.Page;
        var canvas = new ScreenCanvas(pageWidth, pageHeight, template.PdfFont);
        // Drawn once when the window opens; later changes to the invoice are not reflected in this
        // preview.
        InvoicePdf.Draw(canvas, invoice, data, template);
        preview.Show(canvas);
    }
}

/// <summary>
/// The executive summary printed on an invoice, and the control on where that summary comes from:
/// the repositories the contract names, at their current state. The summary is plain text, one line a
/// paragraph; the button beside it copies exactly the changes the numbers below are computed from, so
/// a summary can be written, or checked, against the same record.
/// </summary>
internal sealed class InvoiceSummaryDialog : AppForm
{
    public InvoiceSummaryDialog(IWorkStore store, Invoice invoice, Contract? contract,
        Func<RepositoryLog> repositories)
    {
        Ui.BeginInit(this, "Summary of " + invoice.Number, 640, 470, resizable: true);
        InvoiceData data = InvoiceData.FromJson(invoice.Data);
        var rows = new Rows(this, 0, 14);
        rows.Note("What the work of the period achieved, in a few paragraphs for the client. It is printed "
            + "on the invoice where its template has the executive summary; a blank line starts a new "
            + "paragraph.", 34, 610);
        var text = new TextBox
        {
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            Location = new Point(14, rows.Y), Size = new Size(612, 330),
            /* The box shows a line feed the way it will be saved; the record keeps one line a paragraph. */
            Text = data.Summary.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal),
        };
        Controls.Add(text);
        var copy = Ui.NewButton("Changes in the repositories...", 14, ClientSize.Height - 40, 210);
        // The same test as the note below, so the button is enabled exactly when the note is
        // absent.
        copy.Enabled = contract?.Repositories is { Count: > 0 };
        copy.Click += (_, _) =>
        {
            // Reached only through the enabled button, which requires a contract with at least one
            // repository.
            using var window = new RepositoryChangesWindow(contract!,
                new Period(TimeSplit.ParseDate(invoice.PeriodStart), TimeSplit.ParseDate(invoice.PeriodEnd)),
                repositories());
            window.ShowDialog(this);
        };
        Controls.Add(copy);
        if (contract?.Repositories is not { Count: > 0 })
        {
            /* State why the button is dead instead of leaving the summary unexplained: the repositories
               are stated on the contract, not picked here, so the way to enable it is to state them. */
            Controls.Add(Ui.NewNote("The contract lists no repositories (Manage, Contracts).", 232,
                ClientSize.Height - 40, 200, 32));
        }
        (Button save, _) = Ui.OkCancel(this, "Save");
        // With no dialog result the dialog stays open on Save, so a failed store call leaves the
        // text in place to retry; it closes only once the store reports success.
        save.DialogResult = DialogResult.None;
        save.Click += async (_, _) =>
        {
            // Disabled for the duration of the await, so a second click cannot start an
            // overlapping save.
            save.Enabled = false;
            /* Only the summary is this dialog's to change. The rest of the document, which may have been
               regenerated since it was opened, is kept as it stands. */
            if (await Dialogs.Try(this, () => store.SetInvoiceSummaryAsync(invoice.Id,
                    text.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim())))
            {
                DialogResult = DialogResult.OK;
            }
            save.Enabled = true;
        };
        Ui.EndInit(this);
    }
}

/// <summary>
/// The repositories' changes for a period, as a sortable table a period is judged from, and the same
/// changes as plain text to paste into an AI. Fetching reaches the remotes, so the window opens on what
/// is already here, at once, and updates itself when the new fetch returns.
/// </summary>
internal sealed class RepositoryChangesWindow : AppForm
{
    private readonly Contract _contract;
    private readonly Period _period;
    private readonly RepositoryLog _log;
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly Label _state = new()
    {
        Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 6, 12, 0),
    };
    private readonly TextBox _author = new() { Width = 180 };
    private readonly Button _fetch = new() { Text = "Fetch again", Width = 100, Height = 28 };
    private CancellationTokenSource? _fetching;
    private ChangeLog _changes = new([], [], new Dictionary<string, DateTimeOffset>());

    public RepositoryChangesWindow(Contract contract, Period period, RepositoryLog log)
    {
        _contract = contract;
        _period = period;
        _log = log;
        Ui.BeginInit(this, $"Changes - {contract.Name}, {period}", 1000, 640);
        MinimizeBox = false;
        ShowInTaskbar = false;
        _list.Columns.Add("Time", Ui.Px(60));
        _list.Columns.Add("Repository", Ui.Px(150));
        _list.Columns.Add("Branches", Ui.Px(140));
        _list.Columns.Add("Author", Ui.Px(130));
        _list.Columns.Add("Change", Ui.Px(480));
        /* The day a row belongs to is the group row above it. */
        _list.ShowItemToolTips = true;
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8), WrapContents = false,
        };
        var copy = new Button { Text = "Copy as text", Width = 110, Height = 28 };
        var copyForAi = new Button { Text = "Copy for an AI summary", Width = 170, Height = 28 };
        var close = new Button { Text = "Close", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        bar.Controls.AddRange([_fetch, new Label { Text = "Only by", AutoSize = true,
            Margin = new Padding(16, 7, 4, 0) }, _author, copy, copyForAi, close]);
        Controls.Add(_list);
        Controls.Add(_state);
        Controls.Add(bar);
        CancelButton = close;
        _fetch.Click += async (_, _) => await FetchAsync();
        _author.TextChanged += (_, _) => Display();
        // The copy is built from the current author filter, the same as the table.
        copy.Click += (_, _) => System.Windows.Forms.Clipboard.SetText(AsText());
        copyForAi.Click += (_, _) =>
        {
            /* The point of this button is the prompt beside the data, so an AI is not left guessing what
               is wanted of it or in what tone. */
            System.Windows.Forms.Clipboard.SetText(
                $"Write an executive summary for {_contract.Name} of the work done from "
                + $"{_period.Start:MMMM d, yyyy} to {_period.End:MMMM d, yyyy}, for the invoice of that "
                + "period: two to four short paragraphs in plain language, about what was achieved and why "
                + "it matters to the client, not a list of commits. These are the changes made in its "
                + "repositories, by day:\n\n" + AsText());
            Dialogs.Info(this, "The request and the changes are copied. Paste them into Claude (or "
                + "another AI), then paste its summary into the invoice's Summary.");
        };
        // A fetch still running when the window closes is cancelled rather than left to finish
        // unseen.
        FormClosed += (_, _) => _fetching?.Cancel();
        Ui.EndInit(this);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _state.Text = "Showing what is already in the local clones; checking the remotes for what they have...";
        // The window is already showing the local state; this fetch then updates it from the
        // remotes.
        await FetchAsync();
    }

    /// <summary>
    /// One fetch to its end. The remotes are asked once per fetch, not once per page; closing the
    /// window cancels the fetch.
    /// </summary>
    private async Task FetchAsync()
    {
        _fetch.Enabled = false;
        // The fetch button is disabled while a fetch runs, so the source replaced here belongs to
        // a fetch that has already ended.
        _fetching?.Dispose();
        _fetching = new CancellationTokenSource();
        /* The callback runs on its thread meanwhile, so a step is written to the window only while it
           is still showing. */
        bool done = false;
        /* A pull against a slow remote is several commands - the default branch, then every branch the
           period reaches - and a silence of that length is not working. The label says which repository
           is being asked, and names the step again once a repository's own pass begins, which is how the
           remote-less ones read. */
        Progress<string> step = new(message =>
        {
            if (!done && !IsDisposed)
            {
                _state.Text = message;
            }
        });
        ChangeLog changes;
        try
        {
            changes = await _log.FetchChangesAsync(
                _period, _contract.Repositories, keepFetched: true, _fetching.Token, step);
        }
        catch (OperationCanceledException)
        {
            // Closing the window cancels the fetch, and its controls are gone by then, so nothing
            // more is written.
            if (IsDisposed)
            {
                return;
            }
            _fetch.Enabled = true;
            /* A fetch reports a cancel from noticing it between repositories. The first repository's fetch
               is what takes the time, so its time is what the cancel costs, and it is kept: what it found
               is shown, and the next fetch asks the remotes for only what followed it. */
            _state.Text = _changes.FetchedAt.Count > 0
                ? "Fetch cancelled. What the repositories had at their last fetch is kept; the state below "
                    + "may be partly behind them."
                : "Fetch cancelled.";
            return;
        }
        finally
        {
            // Set whether the fetch succeeded, failed or was cancelled, so no later step reaches
            // the label in any of those cases.
            done = true;
        }
        // The window may have been closed while the fetch was awaited without the cancel being
        // noticed.
        if (IsDisposed)
        {
            return;
        }
        _fetch.Enabled = true;
        _changes = changes;
        // The save is not awaited; the table is shown without waiting for the log to be written.
        _ = _log.Save();
        Display();
    }

    /// <summary>The changes whose author or e-mail holds the text typed in, or all of them when none is.</summary>
    private IEnumerable<Commit> Matching()
    {
        string who = _author.Text.Trim();
        return who.Length == 0
            ? _changes.Commits
            : _changes.Commits.Where(c => c.Author.Contains(who, StringComparison.CurrentCultureIgnoreCase)
                || c.Email.Contains(who, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the commits are filtered; the problems and fetch times of the whole log carry over
    /// unchanged.
    /// </summary>
    private ChangeLog Filtered()
        => _changes with { Commits = [.. Matching()] };

    private string AsText() => Filtered().ToText(TimeZoneInfo.Local);

    private void Display()
    {
        /* The same grouping and order AsText uses: what is shown and what is copied are the same record. */
        ChangeLog shown = Filtered();
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Groups.Clear();
        // Days are cut at local midnight, so a change at 23:30 UTC may fall on the next day here.
        foreach ((DateOnly day, IReadOnlyList<Commit> changes) in shown.ByDay(TimeZoneInfo.Local))
        {
            var group = new ListViewGroup(
                $"{day.ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture)}  "
                + $"({changes.Count})");
            _list.Groups.Add(group);
            foreach (Commit c in changes)
            {
                _list.Items.Add(new ListViewItem([
                    TimeZoneInfo.ConvertTime(c.When, TimeZoneInfo.Local).ToString("HH:mm",
                        System.Globalization.CultureInfo.CurrentCulture),
                    RepositoryLog.ShortName(c.Repository), string.Join(", ", c.Branches), c.Author, c.Subject,
                ], group)
                {
                    ToolTipText = c.Body.Length > 0 ? c.Subject + "\n\n" + c.Body : c.Sha,
                });
            }
        }
        _list.EndUpdate();
        // Max throws on an empty sequence, so the age is left out when no repository has been
        // fetched yet.
        string ageLabel = _changes.FetchedAt.Count == 0 ? ""
            : $" Fetched {_changes.FetchedAt.Values.Max().ToLocalTime():g}.";
        // The label turns to the bad colour when any repository reported a problem, and the
        // problems follow the counts.
        _state.ForeColor = shown.Problems.Count > 0 ? Ui.Bad : Ui.Muted;
        // One change reads "1 change on 1 day(s)."; three read "3 changes on 2 day(s)." when
        // spread over two days.
        _state.Text = $"{shown.Commits.Count} change{(shown.Commits.Count == 1 ? "" : "s")} on "
            + $"{shown.ByDay(TimeZoneInfo.Local).Count} day(s).{ageLabel}"
            + (shown.Problems.Count > 0
                ? "  " + string.Join("  ", shown.Problems.Select(p =>
                    RepositoryLog.ShortName(p.Repository) + ": " + p.Message))
                : "");
    }
}
