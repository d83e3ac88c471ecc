/*
 * Drives the app's WinForms windows against a local Work server that is started for each test. The
 * windows run on the test thread under a hand-made synchronization context. Waiting never blocks:
 * Wait and Until loop for up to 30 seconds, pumping window messages and any queued continuations,
 * so async work begun from a window can resume here. Modal dialogs are found and answered by a
 * timer in Answer. With Dialogs.Headless set, messages are collected in Dialogs.Suppressed, and
 * the delete question below counts as unanswered (No). Private state of the forms is read by
 * reflection through Field. Each test creates a WindowsContext first.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Work.App;
using Work.Licensing;
using Work.Model;
using Work.Storage;
using WorkServer;
using Program = Work.App.Program;

namespace Work.Tests;

/// <summary>The app's server paths behind the licence gate, on the Work server's stand-in. Dialogs the app opens
/// modally are answered by a timer, which closes them whatever happens.</summary>
public sealed class ServerAppTests : IDisposable
{
    /// <summary>
    /// One password shared by the first administrator and every user the tests create.
    /// </summary>
    private const string Password = "secret123";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "server-app-" + Guid.NewGuid().ToString("N"));
    private readonly Server _server;
    private readonly Uri _address;
    private readonly ApiStore _admin;

    public ServerAppTests()
    {
        // Set before any window opens, so every message goes to Dialogs.Suppressed.
        Dialogs.Headless = true;
        (_server, _address) = ServerTests.Start(_folder);
        // The sign-in runs on the thread pool while Wait pumps, so it never needs the test
        // thread's context to finish.
        _admin = Wait(Task.Run(() => ApiStore.SignInAsync(_address, "admin@example.com", Password)));
    }

    public void Dispose()
    {
        // The session is disposed before the server, and the folder, which holds the server's file
        // and any local files, is deleted last.
        _admin.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>Where the windows' continuations come back to while this thread pumps. Not xunit's context (its
    /// threads are busy) nor Mono's WindowsFormsSynchronizationContext, which posts to the first thread that made one.</summary>
    private sealed class WindowsContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// The context that was current when this one was made; Dispose puts it back.
        /// </summary>
        private readonly SynchronizationContext? _old = Current;
        /// <summary>
        /// Concurrent because Post can be called from pool threads while the test thread dequeues.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();
        public WindowsContext() => SetSynchronizationContext(this);
        /// <summary>
        /// Post only queues the callback; nothing runs until Run is called on the pumping thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));
        public static void Run()
        {
            while (Current is WindowsContext context && context._posted.TryDequeue(out var posted)) posted.Item1(posted.Item2);
        }
        public void Dispose() => SetSynchronizationContext(_old);
    }

    private static T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        // GetResult rethrows the task's own exception rather than an AggregateException, so
        // Assert.Throws<StoreException> sees the StoreException.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// ContinueWith(t =&gt; t) yields a task that completes even when the given task faults, so
    /// Wait&lt;T&gt; pumps to the end without throwing. GetResult on the returned inner task then
    /// rethrows any failure.
    /// </summary>
    private static void Wait(Task task) => Wait(task.ContinueWith(t => t)).GetAwaiter().GetResult();

    private static void Until(Func<bool> done)
    {
        // Every wait in these tests has the same 30-second limit; passing it fails the test.
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // DoEvents handles window messages, including Answer's timer ticks. Run then executes
            // continuations posted to the WindowsContext.
            Application.DoEvents();
            WindowsContext.Run();
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs <paramref name="open"/>, which shows a dialog modally, and answers it with <paramref name="answer"/>.</summary>
    private static void Answer<T>(Action open, Action<T> answer, string? title = null) where T : Form
    {
        var started = DateTime.UtcNow;
        bool answered = false;
        Exception? failed = null;
        // A WinForms timer ticks on this thread, even inside the message loop a modal dialog runs
        // while open() blocks, so it can reach the dialog.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            WindowsContext.Run();
            // The most recently opened modal form of type T, with a matching title when one is
            // given. Until it appears, ticks do nothing.
            var dialog = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Modal && (title is null || f.Text == title));
            if (dialog is null) return;
            // The answer is given once; later ticks only decide whether to close the dialog.
            if (!answered)
            {
                answered = true;
                try { answer(dialog); }
                catch (Exception e) { failed = e; }
            }
            // If the answer threw or 30 seconds passed, the dialog is closed so open() returns
            // instead of hanging. Otherwise the answer itself, such as clicking Save, is expected
            // to close it.
            if (failed is not null || DateTime.UtcNow > started.AddSeconds(30)) dialog.Close();
        };
        timer.Start();
        open();
        // The answer's exception is rethrown on the test thread only after the modal call has
        // returned.
        if (failed is not null) throw failed;
        Assert.True(answered, "no dialog was shown");
    }

    /// <summary>
    /// Every descendant control, depth-first, each one before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Reads a private instance field by name. It throws if the field is missing, so a renamed
    /// field fails loudly.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private Task<ApiStore> SignIn(string email, string password = Password) => ApiStore.SignInAsync(_address, email, password);

    private MainForm Open(ApiStore store, long showUserId = 0)
    {
        // Saved settings from the folder, switched to the server with the given user filter and
        // with automatic updates off.
        var form = new MainForm(_folder, new LicenseManager(_folder), AppSettings.Load(_folder) with { Mode = AppSettings.Server, ShowUserId = showUserId, AutomaticUpdates = false }, store);
        form.Show();
        return form;
    }

    /// <summary>
    /// The entries the day view holds in its private field, or an empty list while it holds none.
    /// </summary>
    private static IReadOnlyList<Entry> Shown(MainForm form) => Field<IReadOnlyList<Entry>>(All(form).OfType<DayView>().Single(), "entries") ?? [];

    [Fact]
    public void MainWindowShowsEachUsersTimeAndNarrowsToOne()
    {
        using var context = new WindowsContext();
        var wes = Wait(_admin.SaveUserAsync(new User { Email = "wes@example.com", Name = "Wes" }, Password));
        Wait(_admin.SaveUserAsync(new User { Email = "mia@example.com", Name = "Mia", Role = Roles.Manager }, Password));
        var contract = Wait(_admin.SaveContractAsync(new Contract { Name = "Acme", RateCents = 9000, Schedule = Schedules.Monthly }));
        var project = Wait(_admin.SaveProjectAsync(new Project { ContractId = contract.Id, Name = "Site" }));
        // Today at 9:00, so both entries land in the day the window first shows.
        var nine = DateTime.Today.AddHours(9);
        Wait(_admin.AddEntryAsync(new EntryInput(project.Id, nine, nine.AddHours(1), "Planning")));
        // Passing the user's id logs this entry for that user instead of the administrator.
        Wait(_admin.AddEntryAsync(new EntryInput(project.Id, nine.AddHours(2), nine.AddHours(3), "Building", wes.Id)));
        Wait(_admin.SaveServiceAsync(new Service { Name = "Support", RateCents = 7500 }));

        // The administrator sees everybody's time, each row named; a user no longer there filters nothing.
        using (var form = Open(_admin, showUserId: 999))
        {
            var days = All(form).OfType<DayView>().Single();
            Until(() => Shown(form).Count == 2);
            Assert.True(days.ShowUsers);
            // The names come from the day view's private id-to-name map, one for each entry's
            // user.
            Assert.Equal(["admin@example.com", "Wes"], Shown(form).Select(e => Field<Dictionary<long, string>>(days, "userNames")[e.UserId]).OrderBy(n => n));
            // The unknown filter was reset to 0 in the window's settings.
            Assert.Equal(0, form.Settings.ShowUserId);
            Assert.True(form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Manage").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Users...").Available);

            // Choosing a user narrows it to theirs, and no longer names the rows.
            var users = All(form).OfType<ComboBox>().Single(c => c.Items.OfType<EntryDialog.UserChoice>().Any());
            users.SelectedItem = users.Items.OfType<EntryDialog.UserChoice>().Single(u => u.Id == wes.Id);
            Until(() => Shown(form).Count == 1);
            Assert.Equal(wes.Id, Shown(form).Single().UserId);
            Assert.Equal(wes.Id, form.Settings.ShowUserId);
            Assert.False(days.ShowUsers);
        }

        // A manager reads everybody's time too, with everybody's names.
        using (var mia = Wait(SignIn("mia@example.com")))
        using (var form = Open(mia))
        {
            Until(() => Shown(form).Count == 2);
            // Three users plus one other item in the chooser.
            Assert.Equal(3, All(form).OfType<ComboBox>().Single(c => c.Items.OfType<EntryDialog.UserChoice>().Any()).Items.Count - 1);
            Assert.Contains("Wes", Field<Dictionary<long, string>>(All(form).OfType<DayView>().Single(), "userNames").Values);
        }

        // A worker's window shows their own time only, with no choice of user and no Users menu.
        using (var worker = Wait(SignIn("wes@example.com")))
        using (var form = Open(worker, showUserId: 1))
        {
            Until(() => Shown(form).Count == 1);
            Assert.Equal(wes.Id, Shown(form).Single().UserId);
            Assert.False(All(form).OfType<DayView>().Single().ShowUsers);
            Assert.False(form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "Manage").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Users...").Available);

            // Nor may they change a service: its hidden Change... stays off with a row chosen, so a double-click opens nothing.
            using var services = new ServicesWindow(worker);
            services.Show();
            var rows = All(services).OfType<ListView>().Single();
            // The single service saved by the administrator above.
            Until(() => rows.Items.Count == 1);
            rows.Items[0].Selected = true;
            Assert.False(All(services).OfType<Button>().Single(b => b.Text == "Change...").Enabled);
        }
    }

    [Fact]
    public void UsersWindowAddsAUserChangesTheRoleAndDeactivates()
    {
        using var context = new WindowsContext();
        using var window = new UsersWindow(_admin);
        window.Show();
        var list = All(window).OfType<ListView>().Single();
        Until(() => list.Items.Count == 1);
        Button ButtonOf(string text) => All(window).OfType<Button>().Single(b => b.Text == text);

        // The fields of the New user dialog are found by position: name, email, password.
        Answer<Form>(() => ButtonOf("Add...").PerformClick(), title: "New user", answer: dialog =>
        {
            var texts = All(dialog).OfType<TextBox>().ToList();
            (texts[0].Text, texts[1].Text, texts[2].Text) = ("Mia", "mia@example.com", Password);
            // A role is chosen by its index in Roles.All.
            All(dialog).OfType<ComboBox>().Single().SelectedIndex = Roles.All.ToList().IndexOf(Roles.Manager);
            All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        });
        Until(() => list.Items.Count == 2);
        var mia = Wait(_admin.UsersAsync()).Single(u => u.Name == "Mia");
        Assert.Equal(Roles.Manager, mia.Role);
        Assert.True(window.Changed);
        // The new role shows in a fresh sign-in, not only in the list.
        Assert.Equal(Roles.Manager, Wait(SignIn("mia@example.com")).CurrentUser.Role);

        // Changed to a worker, not active: both are saved, and signing in with the password kept is refused as such.
        list.Items.Cast<ListViewItem>().Single(i => i.Text == "Mia").Selected = true;
        Answer<Form>(() => ButtonOf("Change...").PerformClick(), title: "Mia", answer: dialog =>
        {
            All(dialog).OfType<ComboBox>().Single().SelectedIndex = Roles.All.ToList().IndexOf(Roles.Worker);
            // The dialog's only check box marks the user active.
            All(dialog).OfType<CheckBox>().Single().Checked = false;
            All(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        });
        // The fourth column shows the user's status.
        Until(() => list.Items.Cast<ListViewItem>().Any(i => i.SubItems[3].Text == "inactive"));
        // Record equality: only the role and the active flag changed.
        Assert.Equal(mia with { Role = Roles.Worker, Active = false }, Wait(_admin.UsersAsync()).Single(u => u.Id == mia.Id));
        Assert.Equal("This account has been deactivated.", Assert.Throws<StoreException>(() => Wait(SignIn("mia@example.com"))).Message);

        // Deleting asks first; unanswered (No), the user stays.
        ButtonOf("Delete").PerformClick();
        Assert.Contains("Delete the user Mia?", Dialogs.Suppressed);
        Assert.Equal(2, Wait(_admin.UsersAsync()).Count);
    }

    [Fact]
    public void PasswordDialogChangesThePasswordOnlyWhenBothMatchAndTheCurrentIsRight()
    {
        using var context = new WindowsContext();
        using var dialog = new PasswordDialog(_admin);
        dialog.Show();
        var boxes = All(dialog).OfType<TextBox>().ToList();
        var change = All(dialog).OfType<Button>().Single(b => b.Text == "Change");
        void Change(string current, string next, string again, Func<bool> answered)
        {
            (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (current, next, again);
            change.PerformClick();
            Until(answered);
        }

        // The two new passwords differ by their last character.
        Change(Password, "another123", "another12", () => Dialogs.Suppressed.Contains("The two new passwords are not the same."));
        Change("wrong-one", "another123", "another123", () => Dialogs.Suppressed.Contains("The current password is not right."));
        // Neither failed attempt closed the dialog with OK.
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        // The old password still signs in after both refusals.
        Wait(SignIn("admin@example.com")).Dispose();
        Change(Password, "another123", "another123", () => dialog.DialogResult == DialogResult.OK);
        // After the change, the old password is refused with 401 and the new one works.
        Assert.Equal(401, Assert.Throws<StoreException>(() => Wait(SignIn("admin@example.com"))).Status);
        Wait(SignIn("admin@example.com", "another123")).Dispose();
    }

    [Fact]
    public void ThisComputersDataIsOfferedAndMovedOnce()
    {
        using var context = new WindowsContext();
        // The file the app's own local store keeps in this folder.
        string file = Path.Combine(_folder, "work.db");
        using (var local = new LocalStore(file))
        {
            var contract = Wait(local.SaveContractAsync(new Contract { Name = "Acme", RateCents = 9000 }));
            var project = Wait(local.SaveProjectAsync(new Project { ContractId = contract.Id, Name = "Site" }));
            Wait(local.AddEntryAsync(new EntryInput(project.Id, new DateTime(2026, 3, 2, 9, 0, 0), new DateTime(2026, 3, 2, 11, 0, 0), "Planning")));
        }

        // The offer, answered No: nothing moves and nothing is marked.
        string offer = "This computer has data of its own. Bring it to the server " + _admin.Where + "? It stays here too.";
        // Headless, the offer counts as No.
        Wait(Program.OfferMoveAsync(null, _admin, _folder));
        // Dialogs.Suppressed keeps every message, so the offer must appear exactly once.
        Assert.Single(Dialogs.Suppressed.ToList(), offer);
        Assert.Empty(Wait(_admin.ContractsAsync()));

        using (var local = new LocalStore(file))
        {
            // Migrated is null while the file has not been moved anywhere.
            Assert.Null(local.Migrated);
            // A worker cannot bring data in, and the file stays unmarked; an administrator can, once.
            Wait(_admin.SaveUserAsync(new User { Email = "wes@example.com", Name = "Wes" }, Password));
            using (var worker = Wait(SignIn("wes@example.com")))
                Assert.Equal(403, Assert.Throws<StoreException>(() => Wait(Migration.MoveAsync(local, worker))).Status);
            Assert.Null(local.Migrated);
            Assert.Equal(1, Wait(Migration.MoveAsync(local, _admin)).Entries);
            // After a move, Migrated records the server the data went to.
            Assert.Equal(_admin.Where, local.Migrated?.to);
        }
        Assert.Equal("Acme", Wait(_admin.ContractsAsync()).Single().Name);
        Assert.Equal("Planning", Wait(_admin.EntriesAsync(new(2026, 3, 1), new(2026, 3, 31))).Single().Description);

        // Moved already: no second offer.
        Wait(Program.OfferMoveAsync(null, _admin, _folder));
        Assert.Single(Dialogs.Suppressed.ToList(), offer);
    }

    [Fact]
    public void WithoutAPaidLicenseAServerIsNotOpenedAndABadTokenIsRefused()
    {
        using var context = new WindowsContext();
        // The saved session resumes through its protected token; one not given out is refused, with a reason.
        var saved = Secrets.Protect(_admin.Token);
        Assert.NotEqual(_admin.Token, saved);
        using (var resumed = Wait(ApiStore.ResumeAsync(_address, Secrets.Unprotect(saved)!)))
            Assert.Equal(_admin.CurrentUser, resumed.CurrentUser);
        var refused = Assert.Throws<StoreException>(() => Wait(ApiStore.ResumeAsync(_address, "not-a-token")));
        Assert.Equal(401, refused.Status);
        Assert.NotEmpty(refused.Message);

        // Program.Open, set to the server, with the free licence: the connection dialog says why and keeps
        // to this computer, even when the server is asked for.
        var settings = AppSettings.Load(_folder) with { Mode = AppSettings.Server, ServerAddress = _address.ToString(), ServerToken = saved };
        (IWorkStore? Store, AppSettings Settings) opened = default;
        // Program.Open blocks in the modal ConnectionDialog while the timer answers it.
        Answer<ConnectionDialog>(() => opened = Program.Open(_folder, new LicenseManager(_folder), settings), dialog =>
        {
            Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == WorkLicensing.ServerNeedsPaid);
            var server = All(dialog).OfType<RadioButton>().Single(r => r.Text == "On a Work server");
            // The server choice is disabled under the free licence. Checking it anyway must still
            // not open the server.
            Assert.False(server.Enabled);
            server.Checked = true;
            All(dialog).OfType<Button>().Single(b => b.Text == "Open").PerformClick();
        });
        using (opened.Store)
        {
            Assert.IsType<LocalStore>(opened.Store);
            Assert.Equal(AppSettings.Local, opened.Settings.Mode);
            // The fall-back to this computer is also saved to the settings file.
            Assert.Equal(AppSettings.Local, AppSettings.Load(_folder).Mode);
        }
    }

    [Fact]
    public void MovingTheDataElsewhereSignsOutOfTheServer()
    {
        using var context = new WindowsContext();
        var token = _admin.Token;
        var store = Wait(ApiStore.ResumeAsync(_address, token));
        using var form = Open(store);
        // OpenAsync is private, so it is called by reflection with a local store and local
        // settings. This is the same switch the window makes when the data moves elsewhere.
        var move = (Task)typeof(MainForm).GetMethod("OpenAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [new LocalStore(Path.Combine(_folder, "work.db")), form.Settings with { Mode = AppSettings.Local }]);
        Until(() => move.IsCompleted);
        using var local = form.Store;
        Assert.IsType<LocalStore>(local);
        // The saved token is cleared to an empty string and the mode is saved as local.
        Assert.Equal(("", AppSettings.Local), (AppSettings.Load(_folder).ServerToken, AppSettings.Load(_folder).Mode));
        // The old token is refused, so switching also ended the session on the server.
        Assert.Equal(401, Assert.Throws<StoreException>(() => Wait(ApiStore.ResumeAsync(_address, token))).Status);
    }
}
