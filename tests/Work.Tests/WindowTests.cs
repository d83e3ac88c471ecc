/*
 * Drives the main window and the windows and dialogs it opens on a LocalStore in a temporary
 * folder, checking what they show and what they save. The constructor installs a
 * WindowsFormsSynchronizationContext, so the forms' awaits resume through the message queue. That
 * is why nothing blocks on a task: Pump runs the message loop until a condition holds, and Wait
 * uses Pump before reading a task's result. Dialogs.Headless is set, and Said reads the last
 * message recorded in Dialogs.Suppressed. Private controls and events are reached by reflection
 * through Field and Raise. Each test starts from two contracts, one project, one service and one
 * product, and expected dates are taken from _period, which depends on today's date.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Work.App;
using Work.Billing;
using Work.Licensing;
using Work.Model;
using Work.Storage;
using Work.Time;

namespace Work.Tests;

/// <summary>The main window and the windows it opens (jobs 5-11, 16-18) behind the licence gate, on a LocalStore in a
/// temporary folder. Dialogs are made as their windows make them, shown, filled in and saved by their buttons.</summary>
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// The folder is created up front because the main window, the licence manager and the settings
    /// file are all given it as their place.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "work-windows-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// The caller's context is kept so that Dispose can restore it.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly LocalStore _store;
    private readonly Contract _bayside, _harbour;
    private readonly Project _site;
    private readonly Period _period;

    public WindowTests()
    {
        // Continuations posted to this context run only while messages are pumped, which is why
        // every wait below goes through Pump.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Dialogs.Headless = true;
        _store = new LocalStore(Path.Combine(_dir, "work.db"));
        // Bayside works Monday to Thursday, twice a month; Harbour is billed by lines, monthly.
        _bayside = Wait(_store.SaveContractAsync(new Contract { Name = "Bayside", RateCents = 4500, Taxes = [new Tax("GST", 5)], Workdays = "1234" }));
        _harbour = Wait(_store.SaveContractAsync(new Contract { Name = "Harbour", Schedule = Schedules.Monthly, InvoiceMethod = InvoiceMethods.Simple }));
        _site = Wait(_store.SaveProjectAsync(new Project { ContractId = _bayside.Id, Name = "Site" }));
        Wait(_store.SaveServiceAsync(new Service { Name = "Remote support", RateCents = 7500 }));
        Wait(_store.SaveProductAsync(new Product { Name = "Scanner", PriceCents = 18900 }));
        // Clock.Today decides the period, so every expected date is derived from _period rather
        // than written out.
        _period = Periods.Of(_bayside, Clock.Today);
    }

    public void Dispose()
    {
        _store.Dispose();
        SynchronizationContext.SetSynchronizationContext(_context);
        Directory.Delete(_dir, true);
    }

    private static void Pump(Func<bool> done, [CallerLineNumber] int line = 0)
    {
        // The condition is checked, then the deadline, then the thread sleeps about 5 ms and
        // queued messages are handled. After 15 seconds the assert fails with a message naming
        // where the caller was waiting.
        for (var end = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(5), Application.DoEvents())
            Assert.True(DateTime.UtcNow < end, "timed out at line " + line);
    }

    /// <summary>
    /// Calling GetResult on an unfinished task would block the only thread that can complete it.
    /// Pumping first avoids that, and GetAwaiter().GetResult() then rethrows the task's own
    /// exception rather than an AggregateException.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// GetField with NonPublic does not return private fields declared in base classes, so each
    /// type in the chain is searched in turn; MissingFieldException is thrown when no type has the
    /// field.
    /// </summary>
    private static T Field<T>(object owner, string name)
    {
        for (var type = owner.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is { } field) return (T)field.GetValue(owner)!;
        throw new MissingFieldException(name);
    }

    /// <summary>
    /// Reads the delegate behind a field-like event and invokes it, as if the control had raised
    /// the event itself.
    /// </summary>
    private static void Raise(object owner, string name, params object[] args) => Field<Delegate>(owner, name).DynamicInvoke(args);

    /// <summary>
    /// Every descendant in depth-first order, each control ahead of its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Text must match exactly, and First throws when no such button exists.
    /// </summary>
    private static Button Btn(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text);

    private static void Click(Control form, string text) => Btn(form, text).PerformClick();

    /// <summary>
    /// Pumps until the dialog's result turns OK, the point at which its save has gone through.
    /// </summary>
    private static void Save(Form dialog)
    {
        Click(dialog, "Save");
        Pump(() => dialog.DialogResult == DialogResult.OK);
    }

    /// <summary>
    /// Only direct children, in Controls order; the tests pick fields by their position in this
    /// list.
    /// </summary>
    private static List<T> Own<T>(Control parent) => parent.Controls.OfType<T>().ToList();

    private static T Shown<T>(T form) where T : Form
    {
        form.Show();
        // One round of messages lets the form's load and layout work run before the test touches
        // it.
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// An empty string when nothing has been said yet.
    /// </summary>
    private static string Said() => Dialogs.Suppressed.LastOrDefault() ?? "";

    /// <summary>
    /// Hours may be fractional: At(day, 3.5) is 03:30.
    /// </summary>
    private static DateTime At(DateOnly day, double hours) => day.ToDateTime(TimeOnly.MinValue).AddHours(hours);

    /// <summary>
    /// The range from 2000 to 2100 stands for every entry or item in the store.
    /// </summary>
    private IReadOnlyList<Entry> Entries() => Wait(_store.EntriesAsync(new DateOnly(2000, 1, 1), new DateOnly(2100, 1, 1)));

    private IReadOnlyList<Item> Items() => Wait(_store.ItemsAsync(new DateOnly(2000, 1, 1), new DateOnly(2100, 1, 1)));

    // The main window as Program.Run makes it, shown, once it has read the data.
    private MainForm Main(long contractId)
    {
        // Automatic updates are turned off for the window, which counts as ready once it has
        // filled in the period label after reading the store.
        var main = Shown(new MainForm(_dir, new LicenseManager(_dir), new AppSettings { ContractId = contractId, AutomaticUpdates = false }, _store));
        Pump(() => Field<Label>(main, "_period").Text.Length > 0);
        return main;
    }

    // The entry dialog as the main window opens it.
    private EntryDialog Entry(IWin32Window owner, Entry? entry, DateTime start, bool mayCreate = true) => Shown(new EntryDialog(
        "Log time", [_bayside, _harbour], Wait(_store.ProjectsAsync()), entry?.ProjectId, _bayside.Id, start, start.AddHours(1), entry?.Description ?? "", [], 0,
        mayCreate ? (c, name) => _store.SaveProjectAsync(new Project { ContractId = c.Id, Name = name })! : null,
        input => Dialogs.Try(owner, () => entry is null ? _store.AddEntryAsync(input) : _store.UpdateEntryAsync(entry.Id, input))));

    private static void Time(Form dialog, DateTime start, DateTime end, string project)
    {
        Field<DateTimePicker>(dialog, "_date").Value = start.Date;
        // The time pickers hold only a time of day, so each gets today's date plus the time, while
        // the dates go to the separate date pickers.
        Field<DateTimePicker>(dialog, "_start").Value = DateTime.Today + start.TimeOfDay;
        Field<DateTimePicker>(dialog, "_endDate").Value = end.Date;
        Field<DateTimePicker>(dialog, "_end").Value = DateTime.Today + end.TimeOfDay;
        // The project is typed as text, not picked from the list.
        Field<ComboBox>(dialog, "_project").Text = project;
    }

    // 5. Time in the day view

    [Fact]
    public void TimeIsLoggedAndChangedInTheContractsPeriodWithItsHolidaysAndDaysOff()
    {
        // The holiday is the third day of the period.
        var holiday = _period.Start.AddDays(2);
        Wait(_store.AddHolidayAsync(new Holiday { Date = TimeSplit.Iso(holiday), Name = "Founders' Day" }));
        using var main = Main(_bayside.Id);
        var days = Field<DayView>(main, "_days");
        var label = Field<Label>(main, "_period");
        // Bayside, billed by time, shows the day view and hides the line view.
        Assert.Equal((_period.ToString(), true, false), (label.Text, days.Visible, Field<SimpleView>(main, "_lines").Visible));
        var calendar = Field<WorkCalendar>(days, "calendar");
        // The first day of the given weekday in the period other than the holiday.
        DateOnly Day(DayOfWeek d) => _period.Days().First(day => day.DayOfWeek == d && day != holiday);
        // With workdays 1234, a Friday is a day off and a Thursday is not; the holiday is off and
        // carries its name.
        Assert.Equal(("Founders' Day", true, true, false), (calendar.HolidayOn(holiday), calendar.IsDayOff(holiday, _bayside),
            calendar.IsDayOff(Day(DayOfWeek.Friday), _bayside), calendar.IsDayOff(Day(DayOfWeek.Thursday), _bayside)));
        var anchor = TimeSplit.ParseDate(_bayside.AnchorDate);
        string Move(string button) { Click(main, button); return label.Text; }
        // The buttons move back, forward, forward, back, so the label reads previous, current,
        // next and current.
        Assert.Equal([Periods.Previous(_bayside.Schedule, _period, anchor).ToString(), _period.ToString(), Periods.Next(_bayside.Schedule, _period, anchor).ToString(), _period.ToString()],
            new[] { "<", ">", ">", "<" }.Select(Move).ToList());

        // 22:00 to 01:30 on a project typed that does not exist yet: the project is made, the time split at midnight.
        var night = At(_period.Start, 22);
        using (var dialog = Entry(main, null, night))
        {
            Time(dialog, night, night.AddHours(3.5), "Night shift");
            Assert.Equal("3:30 h, ends " + night.AddDays(1).ToString("ddd") + " - kept as 2 parts, one for each day", Field<Label>(dialog, "_summary").Text);
            Save(dialog);
        }
        var made = Wait(_store.ProjectsAsync()).Single(p => p.Name == "Night shift");
        Assert.Equal(_bayside.Id, made.ContractId);
        var parts = Entries().OrderBy(e => e.WorkDate).ToList();
        Assert.Equal([(_period.Start, 1320, 1440, made.Id), (_period.Start.AddDays(1), 0, 90, made.Id)], parts.Select(e => (e.Date, e.StartMinute, e.EndMinute, e.ProjectId)));

        // Changed, as Change... does (Log the same again... opens the same dialog to add).
        using (var dialog = Entry(main, parts[1], At(parts[1].Date, 0)))
        {
            Assert.Equal("Night shift", Field<ComboBox>(dialog, "_project").Text);
            Field<TextBox>(dialog, "_description").Text = "Patch";
            Save(dialog);
        }
        Assert.Equal("Patch", Entries().Single(e => e.Id == parts[1].Id).Description);

        // The window shows them, with the project; a delete is asked first, and a No keeps the time.
        void Reload() => typeof(MainForm).GetMethod("ReloadAllAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, []);
        Reload();
        Pump(() => Field<IReadOnlyList<Entry>>(days, "entries").Count == 2);
        Assert.Contains(made.Id, Field<Dictionary<long, Project>>(days, "projects").Keys);
        // Raising the event stands in for the delete command on the row; the test waits until the
        // question naming the description has been asked.
        Raise(days, "DeleteRequested", Field<IReadOnlyList<Entry>>(days, "entries").Single(e => e.Id == parts[1].Id));
        Pump(() => Said().StartsWith("Delete this time, Patch"));
        Assert.Equal(2, Entries().Count);

        // Invoiced, each row grows to hold the invoice's number under its hours, so the days after move down.
        var tops = days.DayTops;
        // The invoice is built from every entry in _period, with today as its issue date.
        var draft = InvoiceBuilder.Build(_bayside, Wait(_store.ProjectsAsync()), Entries(), Wait(_store.SettingsAsync()), _period, Clock.Today, []);
        Wait(_store.CreateInvoiceAsync(draft.Invoice, draft.EntryIds, draft.ItemIds));
        Reload();
        Pump(() => Field<IReadOnlyList<Entry>>(days, "entries").All(e => e.InvoiceId is not null));
        Assert.True(days.DayTops[2] > tops[2]);
    }

    [Fact]
    public void TheEntryDialogSavesOnlyTimeThatReads()
    {
        using var owner = Shown(new Form());
        var nine = At(_period.Start, 9);
        using (var dialog = Entry(owner, null, nine, mayCreate: false))
        {
            // Saving with no project typed is refused with the message checked below.
            Click(dialog, "Save");
            Assert.Equal("Type the project the time is for: one of the client's, or a new one.", Said());
            Time(dialog, nine, nine.AddHours(1), "Nowhere");
            // Without a project maker, an unknown name is flagged beside the field as soon as it
            // is typed.
            Assert.Equal("There is no project of that name, and your role cannot make one.", Field<Label>(dialog, "_projectNote").Text);
            Click(dialog, "Save");
            Assert.StartsWith("Bayside has no project called Nowhere", Said());
            // An end before the start on an earlier day is refused (on its own day it is the next day's).
            Time(dialog, nine, nine.AddDays(-1), " SITE ");
            Click(dialog, "Save");
            Assert.Equal("The end is before the start.", Said());
            // " SITE " matches the existing Site once trimmed and compared without case.
            Time(dialog, nine, nine.AddHours(1), " SITE ");
            Save(dialog);
        }
        Assert.Equal(_site.Id, Entries().Single().ProjectId);
    }

    // 6. Lines in the item view

    private static void Type(DataGridView grid, DataGridViewRow row, int column, string text)
    {
        // Any edit in progress is ended first, then the cell is selected and put into edit mode.
        // Marking the cell dirty makes the final EndEdit commit the typed text through the grid's
        // parsing and validation.
        grid.EndEdit();
        grid.CurrentCell = row.Cells[column];
        grid.BeginEdit(true);
        grid.EditingControl!.Text = text;
        grid.NotifyCurrentCellDirty(true);
        grid.EndEdit();
    }

    [Fact]
    public void LinesAreAddedChangedInTheGridAndRemoved()
    {
        using var main = Main(_harbour.Id);
        var lines = Field<SimpleView>(main, "_lines");
        var grid = Field<DataGridView>(lines, "_grid");
        // Harbour, billed by lines, shows the line view with its link to the service list.
        Assert.Equal((false, true, "Services..."), (Field<DayView>(main, "_days").Visible, lines.Visible, Field<LinkLabel>(lines, "_list").Text));

        Field<Button>(lines, "_add").PerformClick();
        Pump(() => grid.Rows.Count == 1);
        var row = grid.Rows[0];
        // Typed as 130, the time is saved as 90 minutes.
        Type(grid, row, 3, "130");
        Pump(() => Items().Single().Minutes == 90);
        // "PST 7" in the tax cell sets both the tax name and the 7%.
        Type(grid, row, 5, "PST 7");
        Pump(() => Items().Single().TaxPercent == 7);
        // A time that does not read stays in the cell with the help, and is not saved.
        Type(grid, row, 3, "1:75");
        // The unreadable time leaves help text on the row; cancelling the edit keeps the saved 90
        // minutes.
        Assert.StartsWith("Minutes (45)", row.ErrorText);
        grid.CancelEdit();
        grid.EndEdit();
        // The line took the only service: 90 minutes at $75 an hour is 11250 cents.
        Assert.Equal(("Remote support", 90, 11250L, _harbour.Id, "PST"), Items().Select(i => (i.Name, i.Minutes, i.AmountCents, i.ContractId, i.TaxName)).Single());

        // The switch at the top shows the fixed-price lines: Add other, then its name, how many and the price typed.
        Field<ComboBox>(main, "_view").SelectedIndex = 2;
        Pump(() => lines.FixedMode);
        Assert.Equal((0, "Products..."), (grid.Rows.Count, Field<LinkLabel>(lines, "_list").Text));
        Field<Button>(lines, "_other").PerformClick();
        Pump(() => grid.Rows.Count == 1);
        row = grid.Rows[0];
        Type(grid, row, 2, "Cable");
        Pump(() => Items().Any(i => i.Name == "Cable"));
        Type(grid, row, 3, "2.5");
        Pump(() => Items().Single(i => i.IsFixed).Quantity == 2.5m);
        // 2.5 at $40.00 is 10000 cents.
        Type(grid, row, 4, "40.00");
        Pump(() => Items().Single(i => i.IsFixed).AmountCents == 10000);
        Assert.Equal(grid.Columns.Count, row.Cells.Count);

        // The row's Tag carries its item, the argument the delete event expects; this delete goes
        // through without a question, and the time line is left.
        Raise(lines, "DeleteRequested", row.Tag!);
        Pump(() => grid.Rows.Count == 0);
        Assert.Equal("time", Items().Single().Kind);
        // Its picture with no lines keeps a row for saying so above the summary, as one line does.
        int Tall(IReadOnlyList<Item> shown) { using var image = SimpleView.Render(shown, new Dictionary<long, Contract>(), "CAD", 600, null, false, true).Image; return image.Height; }
        Assert.Equal(Tall(Items()), Tall([]));

        // Invoiced, the line is read-only, and the Delete key on it asks nothing of the store.
        var draft = InvoiceBuilder.Build(_harbour, [], [], Wait(_store.SettingsAsync()), Periods.Of(_harbour, Clock.Today), Clock.Today, Items());
        Wait(_store.CreateInvoiceAsync(draft.Invoice, draft.EntryIds, draft.ItemIds));
        Field<ComboBox>(main, "_view").SelectedIndex = 1;
        Pump(() => grid.Rows.Count == 1 && grid.Rows[0].ReadOnly);
        grid.CurrentCell = grid.Rows[0].Cells[2];
        int said = Dialogs.Suppressed.Count;
        // OnKeyDown is protected and is invoked by reflection. The test then pumps for a full
        // second and confirms that no new message was recorded.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(grid, [new KeyEventArgs(Keys.Delete)]);
        var second = DateTime.UtcNow.AddSeconds(1);
        Pump(() => DateTime.UtcNow > second);
        Assert.Equal(said, Dialogs.Suppressed.Count);
    }

    // 7. Contracts and projects

    [Fact]
    public void AContractIsAddedAndChangedWithItsTaxesScheduleAndRepositories()
    {
        using var owner = Shown(new Form());
        // Errors from the store are shown through Dialogs.Try on the owner form.
        Func<Contract, Task<bool>> save = c => Dialogs.Try(owner, () => _store.SaveContractAsync(c));
        using (var dialog = Shown(new ContractDialog(new Contract(), true, save)))
        {
            var (t, c, checks) = (Own<TextBox>(dialog), Own<ComboBox>(dialog), Own<CheckBox>(dialog));
            (t[0].Text, t[5].Text, t[6].Text, t[7].Text) = ("Cove", "80.5x", "GST 5\r\nCity tax 1.5 %", "https://github.com/o/r\r\n\r\n /srv/x ");
            Click(dialog, "Save");
            Assert.Equal("The hourly rate is not an amount: 125.00.", Said());
            (t[5].Text, t[6].Text) = ("80.50", "GST");
            Click(dialog, "Save");
            Assert.StartsWith("Write each tax on a line of its own", Said());
            t[6].Text = "GST 5\r\nCity tax 1.5 %";
            (c[0].Text, c[1].SelectedIndex, c[3].SelectedIndex, checks[1].Checked, checks[6].Checked) = (" usd", 0, 2, false, true);
            Own<NumericUpDown>(dialog)[0].Value = 20;
            Own<DateTimePicker>(dialog)[0].Value = new DateTime(2026, 4, 6);
            // No note lies over a field: each column's notes keep to it.
            var fields = dialog.Controls.Cast<Control>().Where(f => f is not Label and not Button).ToList();
            Assert.DoesNotContain(Own<Label>(dialog), l => fields.Any(f => l.Bounds.IntersectsWith(f.Bounds)));
            // Until Save is clicked, only the two starting contracts are in the store.
            Assert.Equal(2, Wait(_store.ContractsAsync()).Count);
            Save(dialog);
        }
        var cove = Wait(_store.ContractsAsync()).Single(c => c.Name == "Cove");
        // 80.50 becomes 8050 cents.
        Assert.Equal((8050L, "USD", 20, Schedules.Weekly, "2026-04-06", "23456", InvoiceMethods.Items),
            (cove.RateCents, cove.Currency, cove.TermsDays, cove.Schedule, cove.AnchorDate, cove.Workdays, cove.InvoiceMethod));
        Assert.Equal([new Tax("GST", 5), new Tax("City tax", 1.5m)], cove.Taxes);
        // The blank line is dropped and the padded path is trimmed.
        Assert.Equal(["https://github.com/o/r", "/srv/x"], cove.Repositories);
        using (var dialog = Shown(new ContractDialog(cove, true, save)))
        {
            Own<TextBox>(dialog)[5].Text = "90";
            Save(dialog);
        }
        Assert.Equal(9000, Wait(_store.ContractsAsync()).Single(c => c.Id == cove.Id).RateCents);

        // The list: Change... and Delete want a contract chosen, and a delete is asked first.
        using var list = Shown(new ContractsWindow(_store));
        var rows = Field<ListView>(list, "_list");
        // The list holds three contracts, and the one at index 1 is Cove.
        Pump(() => rows.Items.Count == 3);
        Assert.Equal((false, false), (Btn(list, "Change...").Enabled, Btn(list, "Delete").Enabled));
        rows.Items[1].Selected = true;
        Assert.Equal((true, true), (Btn(list, "Change...").Enabled, Btn(list, "Delete").Enabled));
        Click(list, "Delete");
        Pump(() => Said() == "Delete the contract Cove?");
        // The delete was asked for and not confirmed, so all three contracts remain.
        Assert.Equal(3, Wait(_store.ContractsAsync()).Count);
    }

    [Fact]
    public void AProjectIsMadeAndChangedButNotTwiceInAContract()
    {
        using var owner = Shown(new Form());
        // ProjectDialog has no public constructor, so it is built by reflection from the project,
        // both contracts, the current projects and a save callback.
        ProjectDialog Dialog(Project project) => Shown((ProjectDialog)typeof(ProjectDialog).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0].Invoke(
            [project, new[] { _bayside, _harbour }, Wait(_store.ProjectsAsync()), new Func<Project, Task<bool>>(p => Dialogs.Try(owner, () => _store.SaveProjectAsync(p)))]));
        using (var dialog = Dialog(new Project { ContractId = _bayside.Id, Color = ProjectDialog.Palette[1] }))
        {
            var t = Own<TextBox>(dialog);
            t[0].Text = " site ";
            Click(dialog, "Save");
            // " site " clashes with Bayside's Site, so nothing is saved.
            Assert.Equal("The contract has a project of that name already.", Said());
            (t[0].Text, t[1].Text) = ("Ovens", "99,x");
            Click(dialog, "Save");
            Assert.Equal("The hourly rate is not an amount: 125.00.", Said());
            t[1].Text = "99";
            // Index 1 moves the project to Harbour.
            Own<ComboBox>(dialog)[0].SelectedIndex = 1;
            Save(dialog);
        }
        var ovens = Wait(_store.ProjectsAsync()).Single(p => p.Name == "Ovens");
        // The colour picked from Palette at index 1 is saved as #4CAF50, and 99 becomes 9900
        // cents.
        Assert.Equal((_harbour.Id, 9900L, "#4CAF50", true), (ovens.ContractId, ovens.RateCents!.Value, ovens.Color, ovens.Active));
        using (var dialog = Dialog(ovens))
        {
            (Own<TextBox>(dialog)[1].Text, Own<CheckBox>(dialog)[0].Checked) = ("", false);
            Save(dialog);
        }
        Assert.Equal((null, false), Wait(_store.ProjectsAsync()).Where(p => p.Id == ovens.Id).Select(p => (p.RateCents, p.Active)).Single());
    }

    // 8, 9. Services and products

    private PricedDialog Priced(IWin32Window owner, Func<string, long, string?, decimal?, Task> save) => Shown(new PricedDialog("New", "Rate", null, "", null, null, "",
        (name, cents, taxName, percent) => Dialogs.Try(owner, () => save(name, cents, taxName, percent))));

    /// <summary>
    /// The first sub-item is the row's own text, so this gives every column.
    /// </summary>
    private static string[] Cells(ListViewItem row) => row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();

    [Fact]
    public void ServicesAreListedAddedWithTheirOwnTaxAndDeletedOnlyWhenConfirmed()
    {
        using var list = Shown(new ServicesWindow(_store));
        var rows = Field<ListView>(list, "_list");
        Pump(() => rows.Items.Count == 1);
        // A service with no tax of its own shows "the contract's".
        Assert.Equal(["Remote support", "$75.00/h", "the contract's"], Cells(rows.Items[0]));
        Assert.False(Btn(list, "Change...").Enabled);
        using (var dialog = Priced(list, (name, cents, taxName, percent) => _store.SaveServiceAsync(new Service { Name = name, RateCents = cents, TaxName = taxName!, TaxPercent = percent })))
        {
            var t = Own<TextBox>(dialog);
            (t[0].Text, t[1].Text, t[2].Text) = (" Consulting ", "12x", "PST 7");
            Click(dialog, "Save");
            Assert.Equal("The rate is not an amount: 125.00.", Said());
            (t[1].Text, t[2].Text) = ("120", "PST");
            Click(dialog, "Save");
            Assert.StartsWith("Write the tax as its name and its percentage", Said());
            t[2].Text = "PST 7";
            Save(dialog);
        }
        // The name is trimmed; $120 becomes 12000 cents and PST keeps its 7%.
        Assert.Equal((12000L, "PST", 7m), Wait(_store.ServicesAsync()).Where(s => s.Name == "Consulting").Select(s => (s.RateCents, s.TaxName, s.TaxPercent!.Value)).Single());
        rows.Items[0].Selected = true;
        Click(list, "Delete");
        Pump(() => Said().StartsWith("Delete the service Remote support?"));
        // The delete was asked for and not confirmed, so both services remain.
        Assert.Equal(2, Wait(_store.ServicesAsync()).Count);
    }

    [Fact]
    public void ProductsAreListedWithTheirPriceAndTax()
    {
        Wait(_store.SaveProductAsync(new Product { Name = "Cable", PriceCents = 450, TaxPercent = 0 }));
        using var list = Shown(new ProductsWindow(_store));
        var rows = Field<ListView>(list, "_list");
        Pump(() => rows.Items.Count == 2);
        // A tax of zero shows "No tax", while no tax at all shows "the contract's"; rows are
        // listed by name.
        Assert.Equal([["Cable", "$4.50", "No tax"], ["Scanner", "$189.00", "the contract's"]], rows.Items.Cast<ListViewItem>().Select(Cells));
        // With no row selected, Add is available and Change is not.
        Assert.Equal((true, false), (Btn(list, "Add...").Enabled, Btn(list, "Change...").Enabled));
    }

    // 10. Holidays

    [Fact]
    public void CanadasHolidaysAreAddedOnceAndOneIsDeleted()
    {
        using var list = Shown(new HolidaysWindow(_store, 2027));
        var rows = Field<ListView>(list, "_list");
        Click(list, "Add Canada's");
        // The first click adds twelve holidays for 2027.
        Pump(() => rows.Items.Count == 12);
        Click(list, "Add Canada's");
        // The second click adds nothing new; the button being enabled again marks the end of its
        // work.
        Pump(() => Btn(list, "Add Canada's").Enabled);
        Assert.Equal((12, true), (Wait(_store.HolidaysAsync(2027)).Count, list.Changed));
        // The first row is 2027-01-01, the one shown gone afterwards.
        rows.Items[0].Selected = true;
        Click(list, "Delete");
        Pump(() => rows.Items.Count == 11);
        Assert.DoesNotContain(Wait(_store.HolidaysAsync(2027)), h => h.Date == "2027-01-01");
        // Switching to 2028, a year with no holidays, empties the list.
        Own<NumericUpDown>(list)[0].Value = 2028;
        Pump(() => rows.Items.Count == 0);
    }

    // 11. Business details

    [Fact]
    public void BusinessDetailsAreSavedInTheSettings()
    {
        using var owner = Shown(new Form());
        using (var dialog = Shown(new BusinessDialog(Wait(_store.SettingsAsync()), true, changed => Dialogs.Try(owner, () => _store.SaveSettingsAsync(changed)))))
        {
            var t = Own<TextBox>(dialog);
            (t[0].Text, t[1].Text, t[6].Text, Own<ComboBox>(dialog)[0].Text) = (" Southwind ", "1 Bay St\r\nToronto", "SW-", " eur ");
            Own<NumericUpDown>(dialog)[0].Value = 7;
            Save(dialog);
        }
        var saved = Wait(_store.SettingsAsync());
        Assert.Equal(("Southwind", "1 Bay St\nToronto", "SW-", 7L, "EUR"), (saved.BusinessName, saved.BusinessAddress, saved.InvoicePrefix, saved.NextInvoiceNumber, saved.DefaultCurrency));
        // A dialog opened without edit rights hides its Save button.
        using var readOnly = Shown(new BusinessDialog(saved, false, _ => Task.FromResult(true)));
        Assert.False(Btn(readOnly, "Save").Visible);
    }

    // 16, 17. Time spent and tax collected

    [Fact]
    public void TimeSpentIsBarredAndSavedAsCsvAndPicture()
    {
        // Three hours on Site at $45 is 13500 cents; the Harbour line is one hour at $75.
        Wait(_store.AddEntryAsync(new EntryInput(_site.Id, At(_period.Start, 9), At(_period.Start, 12), "Survey")));
        Wait(_store.SaveItemAsync(new Item { ContractId = _harbour.Id, WorkDate = TimeSplit.Iso(_period.Start), Name = "Remote support", RateCents = 7500, Minutes = 60 }));
        using var window = Shown(new TimeReportWindow(_store) { StartRange = (_period.Start, _period.End) });
        IReadOnlyList<TimeReport.Bar> Bars() => Field<IReadOnlyList<TimeReport.Bar>>(window, "_bars");
        Pump(() => Bars().Count == 2);
        Assert.Equal([("Site - Bayside", 180L, 13500L), ("Remote support - Harbour", 60L, 7500L)], Bars().Select(b => (b.Name, b.Minutes, b.AmountCents)));
        // Index 1 groups the bars by contract instead of by project and contract.
        Field<ComboBox>(window, "_group").SelectedIndex = 1;
        Pump(() => Bars()[0].Name == "Bayside");
        // Three hours read 3.00 and 135.00 in CAD.
        Assert.Contains("Bayside,3.00,135.00,CAD", TimeReport.Csv(Bars(), _period.Start, _period.End));
        // A period that ends before it begins leaves nothing to save.
        Field<DateTimePicker>(window, "_to").Value = _period.Start.AddDays(-1).ToDateTime(TimeOnly.MinValue);
        Pump(() => Bars().Count == 0);

        // The picture, as Save picture... draws it: every bar, however short the window.
        var chart = Field<BarChart>(window, "_chart");
        // The bitmap takes the chart's needed height, not its on-screen height, so every bar fits;
        // the PNG read back must have that same height.
        using (var picture = new Bitmap(chart.Width, chart.NeededHeight))
        {
            chart.DrawInto(picture);
            picture.Save(Path.Combine(_dir, "time.png"), ImageFormat.Png);
        }
        using var read = new Bitmap(Path.Combine(_dir, "time.png"));
        Assert.Equal(chart.NeededHeight, read.Height);
    }

    [Fact]
    public void TaxCollectedIsCountedByTheDayIssuedOrPaid()
    {
        // Two hours at $45 is $90.00, GST 5% is $4.50, and the total is $94.50.
        Wait(_store.AddEntryAsync(new EntryInput(_site.Id, At(_period.Start, 9), At(_period.Start, 11), "Survey")));
        var draft = InvoiceBuilder.Build(_bayside, Wait(_store.ProjectsAsync()), Entries(), Wait(_store.SettingsAsync()), _period, Clock.Today, []);
        var invoice = Wait(_store.CreateInvoiceAsync(draft.Invoice, draft.EntryIds, draft.ItemIds));
        Wait(_store.SetInvoiceStatusAsync(invoice.Id, "sent"));
        using var window = Shown(new TaxReportWindow(_store));
        var lines = Field<ListView>(window, "_lines");
        Pump(() => lines.Items.Count == 1);
        // Column 2 is left out; every other column is compared.
        Assert.Equal([invoice.Number, "Bayside", "$90.00", "GST 5%: $4.50", "$4.50", "$94.50"], Cells(lines.Items[0]).Where((_, i) => i != 2));
        Assert.Contains(invoice.Number + ",Bayside,", TaxReport.Csv(Field<TaxReport.Result>(window, "_report")));
        // Index 1 counts by the day paid, and this invoice was only sent.
        Field<ComboBox>(window, "_basis").SelectedIndex = 1;
        Assert.Empty(lines.Items);
        Assert.StartsWith("No invoice was paid in", Field<Label>(window, "_note").Text);
    }

    // 18. Preferences

    [Fact]
    public void PreferencesAreKeptInSettingsJsonWithTheSecretsProtected()
    {
        // ContractId 4 is not on any tab, yet it survives the save unchanged.
        using (var dialog = Shown(new PreferencesDialog(new AppSettings { ContractId = 4 })))
        {
            var tabs = Own<TabControl>(dialog)[0].TabPages;
            var (mail, repos) = (Own<TextBox>(tabs[1]), Own<TextBox>(tabs[2]));
            (Own<ComboBox>(tabs[0])[0].SelectedIndex, Own<ComboBox>(tabs[1])[0].SelectedIndex) = (2, 1);
            (mail[0].Text, mail[1].Text, mail[2].Text, repos[0].Text, repos[1].Text) = (" smtp.example.com ", "me", " s3cret ", " ghp_token ", "/srv/repos ");
            Click(dialog, "Save");
            // Result is read after Save and written to the folder.
            dialog.Result!.Save(_dir);
        }
        var loaded = AppSettings.Load(_dir);
        // Host and folder are trimmed; the index choices read back as the dark theme and TLS on
        // port 465.
        Assert.Equal(("dark", "smtp.example.com", 465, "tls", "me", "/srv/repos", 4L),
            (loaded.Theme, loaded.Smtp.Host, loaded.Smtp.Port, loaded.Smtp.Security, loaded.Smtp.UserName, loaded.RepositoriesFolder, loaded.ContractId));
        // The secrets are kept protected (ProtectedData, under Mono too) and read back under this user.
        var json = File.ReadAllText(AppSettings.FileOf(_dir));
        Assert.False(json.Contains("s3cret") || json.Contains("ghp_token"));
        // The password is kept exactly as typed, spaces included, while the token is trimmed;
        // SmtpWithPassword gives back the plain password.
        Assert.Equal((" s3cret ", "ghp_token", " s3cret "), (Secrets.Unprotect(loaded.SmtpPassword), Secrets.Unprotect(loaded.GitHubToken), loaded.SmtpWithPassword().Password));
        // An empty secret protects to an empty string. Unprotecting an empty string, or bytes that
        // were never protected, gives null rather than an exception.
        Assert.Equal(("", (string?)null, (string?)null), (Secrets.Protect(""), Secrets.Unprotect(""), Secrets.Unprotect(Convert.ToBase64String([1, 2, 3]))));
        // A settings file that does not read gives the defaults.
        File.WriteAllText(AppSettings.FileOf(_dir), "{ not json");
        // A file that does not parse falls back to the default theme, "system".
        Assert.Equal("system", AppSettings.Load(_dir).Theme);
    }
}
