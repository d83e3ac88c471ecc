/*
 * The main window shows one period of time for a contract, or for all of them: entries by day in a
 * DayView, or items as lines in a SimpleView. ReloadAllAsync reads the contracts, projects and
 * users again, rebuilds the contract and user switches from Settings and then calls ReloadAsync,
 * which fetches and shows the period; changes that leave those lists alone call ReloadAsync only.
 * Settings is a record replaced through with-expressions as the switches change and saved to the
 * data directory in a few places. _filling marks switch changes the code makes itself, so their
 * handlers do not reload. OpenAsync can swap the store, from the File menu or after a licence
 * change.
 */
using System.Diagnostics;
using System.Globalization;
using Welradex.About;
using Work.Licensing;
using Work.Model;
using Work.Repositories;
using Work.Storage;
using Work.Time;
using Work.Updating;

namespace Work.App;

/// <summary>The main window: a contract's time and lines, period by period, and the menus that open the rest.</summary>
internal sealed class MainForm : AppForm
{
    private readonly DayView _days = new() { Dock = DockStyle.Fill };
    private readonly SimpleView _lines = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly ComboBox _contract = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _user = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Visible = false };
    private readonly Label _period = new() { AutoSize = true, Margin = new(6, 7, 6, 0), Font = new("Segoe UI", 10, FontStyle.Bold) };
    private readonly ToolStripMenuItem _projectsMenu = new("Projects");
    private readonly ToolStripMenuItem _usersMenu = new("Users...");
    private readonly ToolStripMenuItem _passwordMenu = new("Change password...");
    private IReadOnlyList<Contract> _contracts = [];
    private IReadOnlyList<Project> _projects = [];
    private IReadOnlyList<User> _users = [];
    /// <summary>
    /// The period on screen; its steps depend on the shown contract's schedule, or calendar months
    /// for all contracts.
    /// </summary>
    private Period _shown;
    // The view the switch at the top chose for the contract shown; null follows the contract.
    private string? _method;
    /// <summary>
    /// Set while the code fills or sets the switches, so their SelectedIndexChanged handlers do
    /// nothing.
    /// </summary>
    private bool _filling;

    public MainForm(string directory, LicenseManager license, AppSettings settings, IWorkStore store, string? updatedFrom = null)
    {
        DataDirectory = directory;
        License = license;
        Settings = settings;
        Store = store;
        Updates = WorkUpdates.For(license, updatedFrom, Log);
        Ui.BeginInit(this, Dialogs.Caption, 1100, 760, dialog: false);
        StartPosition = FormStartPosition.CenterScreen;
        // A manual start position is needed for the saved bounds to be used.
        if (settings.WindowBounds is { } bounds)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
        }
        if (settings.WindowMaximized) WindowState = FormWindowState.Maximized;

        var menu = new MenuStrip();
        menu.Items.Add(NewMenu("File", ("Where the data is kept...", WhereAsync), ("Exit", () => { Close(); return Task.CompletedTask; })));
        menu.Items.Add(NewMenu("Edit", ("Preferences...", PreferencesAsync)));
        // True makes ListAsync reload everything, since the contract list itself may have changed.
        var manage = NewMenu("Manage", ("Contracts...", () => ListAsync(new ContractsWindow(Store), true)));
        manage.DropDownItems.Add(_projectsMenu);
        // The projects submenu is rebuilt each time it opens, so it follows the contract shown
        // then.
        _projectsMenu.DropDownOpening += (_, _) => FillProjectsMenu();
        // An empty placeholder gives the item a drop-down to open before it is first filled.
        _projectsMenu.DropDownItems.Add("");
        Add(manage, "Services...", () => ListAsync(new ServicesWindow(Store), false));
        Add(manage, "Products...", () => ListAsync(new ProductsWindow(Store), false));
        // The holidays window opens on the year in which the shown period starts.
        Add(manage, "Holidays...", () => ListAsync(new HolidaysWindow(Store, _shown.Start.Year), false));
        Add(manage, "Business details...", BusinessAsync);
        manage.DropDownItems.Add(new ToolStripSeparator());
        manage.DropDownItems.Add(_usersMenu);
        _usersMenu.Click += async (_, _) => await ListAsync(new UsersWindow(Store), true);
        manage.DropDownItems.Add(_passwordMenu);
        _passwordMenu.Click += (_, _) => { using var d = new PasswordDialog(Store); d.ShowDialog(this); };
        menu.Items.Add(manage);
        menu.Items.Add(NewMenu("Invoices",
            ("Invoices...", () => ListAsync(new InvoicesWindow(Store, () => Settings, _shown, ShownContract?.Id, Repositories), false)),
            ("Invoice designer...", () => DialogAsync(new InvoiceDesignerWindow(Store)))));
        menu.Items.Add(NewMenu("Reports",
            ("Time spent...", () => DialogAsync(new TimeReportWindow(Store) { StartRange = (_shown.Start, _shown.End) })),
            ("Tax collected...", () => DialogAsync(new TaxReportWindow(Store)))));
        menu.Items.Add(NewMenu("Help", ("About...", () => DialogAsync(new AboutWindow(new WorkAbout(this))))));
        MainMenuStrip = menu;

        // The switch at the top: the contract (or all of them), its period, the view and whose time.
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new(8, 8, 8, 0), WrapContents = false };
        var previous = new Button { Text = "<", Width = 32 };
        var next = new Button { Text = ">", Width = 32 };
        top.Controls.AddRange([_contract, previous, _period, next, _view, _user]);
        // Filled in InvoiceMethods.All order, so an index here is an index there, as the view
        // handler needs.
        _view.Items.AddRange(InvoiceMethods.All.Select(InvoiceMethods.Describe).ToArray());
        Controls.Add(_days);
        Controls.Add(_lines);
        // Added last, the menu docks first at the very top, with the switch bar under it and the
        // views filling the rest.
        Controls.Add(top);
        Controls.Add(menu);

        // With a contract the period steps by its schedule from its anchor date; with all
        // contracts the day before the start gives the previous month.
        previous.Click += async (_, _) => { _shown = ShownContract is { } c ? Periods.Previous(c.Schedule, _shown, AnchorOf(c)) : Month(_shown.Start.AddDays(-1)); await ReloadAsync(); };
        // Likewise the day after the end gives the next period or month.
        next.Click += async (_, _) => { _shown = ShownContract is { } c ? Periods.Next(c.Schedule, _shown, AnchorOf(c)) : Month(_shown.End.AddDays(1)); await ReloadAsync(); };
        _contract.SelectedIndexChanged += async (_, _) =>
        {
            if (_filling) return;
            Settings = Settings with { ContractId = ShownContract?.Id ?? 0 };
            // A new contract opens in its own view again, and on the period holding today.
            _method = null;
            _shown = PeriodOf(Clock.Today);
            await ReloadAsync();
        };
        _view.SelectedIndexChanged += async (_, _) =>
        {
            if (_filling) return;
            _method = InvoiceMethods.All[_view.SelectedIndex];
            // The view chosen is remembered in Settings only for all contracts; for a contract it
            // lasts until the contract changes.
            if (ShownContract is null) Settings = Settings with { AllView = _method };
            await ReloadAsync();
        };
        _user.SelectedIndexChanged += async (_, _) =>
        {
            if (_filling) return;
            // Everybody has id 0, which means no filter.
            Settings = Settings with { ShowUserId = (_user.SelectedItem as EntryDialog.UserChoice)?.Id ?? 0 };
            await ReloadAsync();
        };

        // New time starts from 9:00 to 10:00 on the day asked for.
        _days.AddRequested += async day => await EntryAsync("Log time", null, day.ToDateTime(TimeOnly.MinValue).AddHours(9),
            day.ToDateTime(TimeOnly.MinValue).AddHours(10), input => Store.AddEntryAsync(input));
        _days.EditRequested += async entry => await EntryAsync("Change time", entry, Start(entry), End(entry),
            input => Store.UpdateEntryAsync(entry.Id, input));
        // Copying opens the same times and text but saves them as a new entry.
        _days.CopyRequested += async entry => await EntryAsync("Log the same again", entry, Start(entry), End(entry),
            input => Store.AddEntryAsync(input));
        _days.DeleteRequested += async entry =>
        {
            if (Dialogs.Confirm(this, "Delete this time" + (entry.Description.Length > 0 ? ", " + entry.Title : "") + "?")
                && await Dialogs.Try(this, () => Store.DeleteEntryAsync(entry.Id)))
                await ReloadAsync();
        };
        _lines.AddRequested += async (item, contract) =>
        {
            Item? saved = null;
            // The line is dated today when today falls in the shown period, otherwise on the
            // period's first day.
            var day = _shown.Contains(Clock.Today) ? Clock.Today : _shown.Start;
            if (await Dialogs.Try(this, async () => saved = await Store.SaveItemAsync(item with
            {
                ContractId = contract.Id, UserId = WhoseTime, WorkDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            })))
            {
                await ReloadAsync();
                // saved is set when Try reports success, since the save ran.
                _lines.FocusLine(saved!.Id, saved.IsFixed);
            }
        };
        _lines.DeleteRequested += async item =>
        {
            if (await Dialogs.Try(this, () => Store.DeleteItemAsync(item.Id))) await ReloadAsync();
        };
        _lines.ListRequested += async () => await (_lines.FixedMode
            ? ListAsync(new ProductsWindow(Store), false) : ListAsync(new ServicesWindow(Store), false));
        // Returns null when saving did not succeed.
        _lines.Save = async item =>
        {
            Item? saved = null;
            await Dialogs.Try(this, async () => saved = await Store.SaveItemAsync(item));
            return saved;
        };

        // A licence that no longer allows a server withdraws it: the data on this computer is opened instead.
        License.Changed += () => BeginInvoke(async () =>
        {
            // Only a server store whose licence no longer allows a server is switched; the local
            // database is work.db in the data directory.
            if (Store is not ApiStore || License.Entitlements.Server) return;
            Dialogs.Info(this, WorkLicensing.ServerNeedsPaid);
            if (await Dialogs.Try(this, async () => await OpenAsync(new LocalStore(Path.Combine(DataDirectory, "work.db")),
                Settings with { Mode = AppSettings.Local })))
                await ReloadAllAsync();
        });
        Updates.Changed += notice => BeginInvoke(() =>
        {
            Dialogs.Info(this, notice.Message);
            // A relaunch is offered only after an install, when Updates.MayRelaunch allows it with
            // the number of windows this one owns, and the user agrees.
            if (notice.Step == UpdateStep.Installed && Updates.MayRelaunch(new OpenWork(OwnedForms.Length))
                && Dialogs.Confirm(this, "Start version " + notice.Version + " now?"))
            {
                // The arguments are built from those of this run minus the program path, each one
                // quoted.
                Process.Start(Application.ExecutablePath, string.Join(" ", WorkUpdates.RelaunchArguments(
                    Environment.GetCommandLineArgs().Skip(1).ToList(), WorkLicensing.Version).Select(a => "\"" + a + "\"")));
                Close();
            }
        });
        FormClosing += (_, _) => Settings = Settings with
        {
            WindowMaximized = WindowState == FormWindowState.Maximized,
            WindowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
        };
        FormClosed += (_, _) => Updates.Dispose();
        Ui.EndInit(this);
    }

    public string DataDirectory { get; }
    public LicenseManager License { get; }
    public WorkUpdates Updates { get; }
    public AppSettings Settings { get; private set; }
    public IWorkStore Store { get; private set; }

    public bool AutomaticUpdates
    {
        get => Settings.AutomaticUpdates;
        set
        {
            // Saved and passed to Updates at once, not left for the window's closing.
            Settings = Settings with { AutomaticUpdates = value };
            Settings.Save(DataDirectory);
            Updates.Look(value);
        }
    }

    /// <summary>Asks the server for a later version, and installs it when the user wants it.</summary>
    public async Task<string> CheckForUpdatesAsync(IWin32Window owner)
    {
        var answer = await Updates.CheckAsync();
        // Returns the check's message unless an update is there and the user agrees to install it;
        // then it returns the install's message.
        if (answer.Failed || !answer.Available
            || !Dialogs.Confirm(owner, "Version " + answer.Manifest?.Version + " is available. Install it now?"))
            return answer.Message;
        return (await Updates.InstallAsync()).Message;
    }

    /// <summary>Where the changes in the repositories are read: the cache in the data folder, and the
    /// token and folder of Preferences.</summary>
    public RepositoryLog Repositories() => new(Path.Combine(DataDirectory, "repositories"),
        Secrets.Unprotect(Settings.GitHubToken), "git", new Uri(Settings.GitHubApi), null,
        Settings.RepositoriesFolder);

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The data is shown first; update checks and licence jobs start after it.
        await ReloadAllAsync();
        Updates.Look(Settings.AutomaticUpdates);
        await License.RunScheduledAsync();
    }

    private static void Log(string message) => Trace.WriteLine("work: " + message);

    /// <summary>
    /// Null when "All contracts", the plain text item, is chosen.
    /// </summary>
    private Contract? ShownContract => (_contract.SelectedItem as ContractChoice)?.Contract;

    // The time a worker without the right to everybody's is their own; otherwise the user chosen, or everybody's.
    private long? UserFilter => !Store.Can(Permissions.EntriesReadAll) ? Store.CurrentUser?.Id
        : Settings.ShowUserId == 0 ? null : Settings.ShowUserId;

    /// <summary>
    /// Falls back to the signed-in user, then 0.
    /// </summary>
    private long WhoseTime => UserFilter ?? Store.CurrentUser?.Id ?? 0;

    /// <summary>
    /// ParseExact throws FormatException on anything not written as yyyy-MM-dd.
    /// </summary>
    private static DateOnly AnchorOf(Contract c) => DateOnly.ParseExact(c.AnchorDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The day serves as both the day and the anchor of a monthly period.
    /// </summary>
    private static Period Month(DateOnly day) => Periods.Of(Schedules.Monthly, day, day);

    private Period PeriodOf(DateOnly day) => ShownContract is { } c ? Periods.Of(c, day) : Month(day);

    /// <summary>
    /// Minutes from midnight: a StartMinute of 540 gives 9:00 on the entry's date.
    /// </summary>
    private static DateTime Start(Entry e) => e.Date.ToDateTime(TimeOnly.MinValue).AddMinutes(e.StartMinute);

    private static DateTime End(Entry e) => e.Date.ToDateTime(TimeOnly.MinValue).AddMinutes(e.EndMinute);

    /// <summary>Reads the contracts, projects and users again, then what the period shows.</summary>
    private async Task ReloadAllAsync()
    {
        // When Try fails the lists already held are kept and the switches are rebuilt from them.
        await Dialogs.Try(this, async () =>
        {
            _contracts = await Store.ContractsAsync();
            _projects = await Store.ProjectsAsync();
            // Without either right a user is shown only themselves, or nobody when no one is
            // signed in.
            _users = Store.Can(Permissions.UsersManage) || Store.Can(Permissions.EntriesReadAll) ? await Store.UsersAsync()
                : Store.CurrentUser is { } me ? [me] : [];
        });
        bool server = Store is ApiStore;
        Text = Dialogs.Caption + " - " + Store.Where;
        _usersMenu.Visible = server && Store.Can(Permissions.UsersManage);
        _passwordMenu.Visible = server;
        _filling = true;
        _contract.Items.Clear();
        _contract.Items.Add("All contracts");
        // Inactive contracts are left out, except the one Settings last showed.
        _contract.Items.AddRange(_contracts.Where(c => c.Active || c.Id == Settings.ContractId).Select(c => (object)new ContractChoice(c)).ToArray());
        // The saved contract if listed; otherwise "All contracts" when the saved id is 0 or there
        // are no contracts, or else the first contract. Example: saved id 7 no longer listed among
        // three contracts selects index 1.
        _contract.SelectedItem = _contract.Items.OfType<ContractChoice>().FirstOrDefault(c => c.Contract.Id == Settings.ContractId)
            ?? _contract.Items[Settings.ContractId == 0 || _contract.Items.Count == 1 ? 0 : 1];
        _user.Items.Clear();
        _user.Items.Add(new EntryDialog.UserChoice(0, "Everybody"));
        _user.Items.AddRange(_users.Select(u => (object)new EntryDialog.UserChoice(u.Id, u.Name)).ToArray());
        _user.SelectedItem = _user.Items.Cast<EntryDialog.UserChoice>().FirstOrDefault(u => u.Id == Settings.ShowUserId) ?? _user.Items[0];
        _user.Visible = server && Store.Can(Permissions.EntriesReadAll);
        // A user no longer there (or of another store) is not filtered by unseen.
        Settings = Settings with { ShowUserId = server && Store.Can(Permissions.EntriesReadAll) ? ((EntryDialog.UserChoice)_user.SelectedItem).Id : 0 };
        _filling = false;
        // Set after the flag is off, from what the switch ended up showing; the switch changes
        // above did not reload.
        Settings = Settings with { ContractId = ShownContract?.Id ?? 0 };
        // Every full reload returns to the period holding today.
        _shown = PeriodOf(Clock.Today);
        await ReloadAsync();
    }

    /// <summary>Shows the period: the time by day, or the lines, as the contract (or the switch) says.</summary>
    private async Task ReloadAsync()
    {
        var contract = ShownContract;
        // The view comes from the switch's choice, then the contract's own method, then the view
        // saved for all contracts.
        string method = _method ?? contract?.InvoiceMethod ?? Settings.AllView;
        bool lines = method is InvoiceMethods.Simple or InvoiceMethods.Items;
        _filling = true;
        // A method not in the list shows as the first, by-day view, and lines stays false for it.
        _view.SelectedIndex = Math.Max(0, InvoiceMethods.All.ToList().IndexOf(method));
        _filling = false;
        _period.Text = _shown.ToString();
        // Names of users are shown only on a server when nobody's time is filtered out.
        bool everybody = Store is ApiStore && UserFilter is null;
        bool mayAdd = Store.Can(Permissions.EntriesWriteOwn) || Store.Can(Permissions.EntriesWriteAll);
        await Dialogs.Try(this, async () =>
        {
            // Invoice numbers are fetched only with the right to see invoices; otherwise the map
            // is empty.
            var numbers = Store.Can(Permissions.InvoicesView)
                ? (await Store.InvoicesAsync()).ToDictionary(i => i.Id, i => i.Number) : new Dictionary<long, string>();
            var names = _users.ToDictionary(u => u.Id, u => u.Name);
            if (lines)
            {
                var items = await Store.ItemsAsync(_shown.Start, _shown.End, contract?.Id, UserFilter);
                var business = await Store.SettingsAsync();
                _lines.ShowUsers = everybody;
                _lines.Show(method == InvoiceMethods.Items, items, await Store.ServicesAsync(), await Store.ProductsAsync(),
                    contract, _contracts, business.DefaultCurrency, numbers, names, MayWrite, mayAdd);
            }
            else
            {
                var entries = await Store.EntriesAsync(_shown.Start, _shown.End, contract?.Id, UserFilter);
                _days.ShowUsers = everybody;
                _days.Show(_shown, entries, _projects, new WorkCalendar(await Store.HolidaysAsync()), contract, numbers, names);
            }
        });
        // Set after the fetch, whether or not it worked, so the view matches the switch.
        _days.Visible = !lines;
        _lines.Visible = lines;
    }

    /// <summary>
    /// Writing any item needs the all-entries right; with only the own-entries right, the item must
    /// belong to the signed-in user.
    /// </summary>
    private bool MayWrite(Item item) => Store.Can(Permissions.EntriesWriteAll)
        || Store.Can(Permissions.EntriesWriteOwn) && item.UserId == Store.CurrentUser?.Id;

    /// <summary>Logs or changes time in the entry dialog; a project typed that does not exist is made.</summary>
    private async Task EntryAsync(string title, Entry? entry, DateTime start, DateTime end, Func<EntryInput, Task> save)
    {
        // Null for new time, when there is no entry.
        var project = _projects.FirstOrDefault(p => p.Id == entry?.ProjectId);
        // A choice of whose time is offered only to someone who may write everybody's and when
        // there is more than one user; else the list is empty.
        var users = Store.Can(Permissions.EntriesWriteAll) && _users.Count > 1
            ? _users.Where(u => u.Active).Select(u => new EntryDialog.UserChoice(u.Id, u.Name)).ToList() : [];
        // Only with the right to manage projects; new projects take palette colours in turn by the
        // count of projects.
        Func<Contract, string, Task<Project?>>? create = Store.Can(Permissions.ProjectsManage) ? async (contract, name) =>
        {
            Project? made = null;
            await Dialogs.Try(this, async () => made = await Store.SaveProjectAsync(new Project
            {
                ContractId = contract.Id, Name = name, Color = ProjectDialog.Palette[_projects.Count % ProjectDialog.Palette.Length],
            }));
            return made;
        } : null;
        // Inactive contracts are left out, except the one of the entry's project.
        using var dialog = new EntryDialog(title, _contracts.Where(c => c.Active || c.Id == project?.ContractId).ToList(), _projects,
            project?.Id, ShownContract?.Id, start, end, entry?.Description ?? "", users, entry?.UserId ?? WhoseTime, create,
            input => Dialogs.Try(this, () => save(input)));
        dialog.ShowDialog(this);
        // A project may have been made even when the time was not saved.
        _projects = await Store.ProjectsAsync();
        await ReloadAsync();
    }

    private async Task ListAsync<T>(ListWindow<T> window, bool all) where T : class
    {
        using (window) window.ShowDialog(this);
        // A window that changed nothing leaves the screen as it is.
        if (window.Changed) await (all ? ReloadAllAsync() : ReloadAsync());
    }

    // These windows change nothing the main window shows (a licence change comes through License.Changed), so the
    // period shown stays as it is.
    private Task DialogAsync(Form window)
    {
        using (window) window.ShowDialog(this);
        return Task.CompletedTask;
    }

    private void FillProjectsMenu()
    {
        _projectsMenu.DropDownItems.Clear();
        Add(_projectsMenu, "New project...", () => ProjectAsync(null));
        // Only the shown contract's projects, or all of them for all contracts, sorted by name
        // ignoring case.
        var shown = _projects.Where(p => ShownContract is null || p.ContractId == ShownContract.Id).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var project in shown)
            Add(_projectsMenu, project.Name + (project.Active ? "" : " (inactive)") + "...", () => ProjectAsync(project));
    }

    private async Task ProjectAsync(Project? project)
    {
        // Without a contract a project has nothing to belong to, so the dialog is not opened.
        if (_contracts.Count == 0)
        {
            Dialogs.Info(this, "A project is for a contract. Add one first (Manage, Contracts).");
            return;
        }
        // A saved project reloads everything, since the project list changed.
        if (await ProjectDialog.EditAsync(this, Store, project, _contracts, _projects, ShownContract?.Id) is not null)
            await ReloadAllAsync();
    }

    private async Task BusinessAsync()
    {
        BusinessSettings? business = null;
        if (!await Dialogs.Try(this, async () => business = await Store.SettingsAsync())) return;
        // The dialog may edit only with the settings right, and it saves through Try.
        using var dialog = new BusinessDialog(business!, Store.Can(Permissions.SettingsManage),
            changed => Dialogs.Try(this, () => Store.SaveSettingsAsync(changed)));
        dialog.ShowDialog(this);
        // Reloads the period, whose lines use the business's default currency.
        await ReloadAsync();
    }

    private Task PreferencesAsync()
    {
        using var dialog = new PreferencesDialog(Settings);
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Result is { } chosen)
        {
            Settings = chosen;
            Settings.Save(DataDirectory);
        }
        return Task.CompletedTask;
    }

    /// <summary>File, Where the data is kept: another store, signing out of a server left.</summary>
    private async Task WhereAsync()
    {
        using var dialog = new ConnectionDialog(DataDirectory, Settings, License, null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The store is switched first, then moving the data is offered, then everything is read
        // from the new store.
        await OpenAsync(dialog.Store, dialog.Settings);
        await Program.OfferMoveAsync(this, dialog.Store, DataDirectory);
        await ReloadAllAsync();
    }

    private async Task OpenAsync(IWorkStore store, AppSettings settings)
    {
        var old = Store;
        Store = store;
        // A server token is kept only for a server store.
        Settings = settings with { ServerToken = store is ApiStore ? settings.ServerToken : "" };
        Settings.Save(DataDirectory);
        // The old server session is ended only after this window has moved to the new store; the
        // old store is then disposed.
        if (old is ApiStore api) await api.SignOutAsync();
        old.Dispose();
    }

    private static ToolStripMenuItem NewMenu(string text, params (string Text, Func<Task> Run)[] items)
    {
        var menu = new ToolStripMenuItem(text);
        foreach (var (itemText, run) in items) Add(menu, itemText, run);
        return menu;
    }

    private static void Add(ToolStripMenuItem menu, string text, Func<Task> run) =>
        menu.DropDownItems.Add(text, null, async (_, _) => await run());

    /// <summary>
    /// Shows the contract's name in the switch while keeping the contract itself.
    /// </summary>
    private sealed record ContractChoice(Contract Contract)
    {
        public override string ToString() => Contract.Name;
    }
}
