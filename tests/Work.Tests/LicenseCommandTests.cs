/*
 * Checks licensing from three sides: work.exe run as a child process under mono with HOME in a
 * temporary folder, LicenseManager driven directly with a fixed identity and clock, and the About
 * and activation windows on a WinForms synchronisation context. Store writes a licence file whose
 * signature cannot verify; the tests see what refresh, deactivation and scheduled checks do with
 * it when the server refuses. _log collects the manager's log lines, and Pump runs window messages
 * so awaited continuations posted to this thread can complete.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.Json;
using Welradex.About;
using Welradex.Licensing;
using Work.App;
using Work.Licensing;
using Work.Storage;
using Work.Updating;

namespace Work.Tests;

/// <summary>The licence from the command line and Help, About, with a server that refuses everything; updates without a key.</summary>
public sealed class LicenseCommandTests : IDisposable
{
    /// <summary>
    /// A fixed instant, so schedule times in the tests are exact offsets from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A fixed identity for the manager tests, so the fingerprint does not depend on the computer
    /// running them.
    /// </summary>
    private static readonly SystemMachineIdentity Machine = new(new Dictionary<string, string> { ["machine"] = "7c1e", ["host"] = "desk", ["mac"] = "02:00:00:00:00:07" });
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "work-licensecmd-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Receives the manager's log lines through _log.Add; tests look for particular lines in it.
    /// </summary>
    private readonly List<string> _log = [];

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The clock returns at when given and Now otherwise, so a test can place a manager hours after
    /// a stored check.
    /// </summary>
    private LicenseManager Manager(DateTimeOffset? at = null) => new(_dir, _log.Add, Machine, () => at ?? Now);

    /// <summary>A licence file as AppLicense.Save writes one; its blob is unsigned, so it never verifies.</summary>
    private static void Store(string dir, IMachineIdentitySource identity, DateTimeOffset now, string secret = "s3cret")
    {
        // Loading from the folder gives the fingerprint and raw fingerprint the file must carry
        // for this identity.
        var here = AppLicense.Load(dir, identity, now);
        string blob = JsonSerializer.Serialize(new
        {
            license = new
            {
                product = "work", license_id = 7, activation_id = 42, tier = "pro", expiry = now.AddDays(20), license_expires_at = (DateTimeOffset?)null,
                features = new { server = true }, issued_at = now, machine_fingerprint = here.Fingerprint,
            },
            signature = "AAAA",
        });
        // The stored licence carries activation 42 and the secret; with an empty secret, refresh
        // and deactivation fail with invalid_request and a scheduled check logs that the secret is
        // missing.
        LicenseFile.Write(LicenseFile.PathIn(dir), WorkLicensing.FileFormat, here.RawFingerprint, new StoredLicense("license.welradex.com", blob, 42, secret, now));
    }

    private (int Code, string Out, string Error) Work(params string[] args)
    {
        // Runs the built work.exe from the test output folder under mono; arguments are joined
        // with spaces and not quoted, so none may contain a space.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "work.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // HOME is the temporary folder and XDG_CONFIG_HOME is removed, so the program's data
        // folder resolves under _dir/.config, the folder the first test writes its licence into.
        start.EnvironmentVariables["HOME"] = _dir;
        start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        using var work = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the child.
        var error = work.StandardError.ReadToEndAsync();
        string output = work.StandardOutput.ReadToEnd();
        work.WaitForExit();
        // Both outputs are trimmed, so trailing newlines do not matter.
        return (work.ExitCode, output.Trim(), error.Result.Trim());
    }

    [Fact]
    public void TheCommandLineAnswersAndExitsWithAStatus()
    {
        // Exit status 2 with the usage line on standard error when --activate has no e-mail or
        // key.
        Assert.Equal((2, "", "work.exe --activate --email ADDRESS --license-key KEY"), Work("--activate"));

        // A refused activation exits 1, with nothing on standard output and the server's reason
        // plus its advice on standard error.
        var refused = Work("--activate", "--email", "ann@example.com", "--license-key", "WRK-AAAA-BBBB");
        Assert.Equal((1, ""), (refused.Code, refused.Out));
        Assert.Equal("Not activated: The license server knows no work license with that key and e-mail address. " + WorkLicensing.Advice("license_not_found"), refused.Error);

        // Status without a licence exits 0 and prints two lines: the licence state and the check
        // schedule.
        Assert.Equal((0, "License: none activated; the next start asks for one" + Environment.NewLine + "Last check: never; next: -", ""), Work("--license-status"));

        string data = Path.Combine(_dir, ".config", "Welradex Work");
        // A licence written for the machine identity the program itself reads, in its data folder,
        // is reported as not in force because it cannot be read.
        Store(data, WorkLicensing.ReadMachine(), DateTimeOffset.UtcNow);
        Assert.StartsWith("License: not in force, it cannot be read; the free license applies", Work("--license-status").Out);
        // With --refresh the server's refusal is reported before the status, the licence file is
        // deleted and the exit status is still 0.
        var refreshed = Work("--license-status", "--refresh");
        Assert.Equal(0, refreshed.Code);
        Assert.StartsWith("The license server no longer licenses this computer: its license was removed." + Environment.NewLine
            + "License: none activated; the next start asks for one", refreshed.Out);
        Assert.False(File.Exists(LicenseFile.PathIn(data)));
    }

    [Fact]
    public async Task TheServerNotKnowingAStoredLicenceRemovesItAndAnyOtherRefusalKeepsIt()
    {
        // With an empty secret the licence is stored but not valid, with reason bad_signature, yet
        // MayRun stays true.
        Store(_dir, Machine, Now, secret: "");
        var manager = Manager();
        Assert.Equal((true, false, "bad_signature", true), (manager.Current.Licensed, manager.Current.Valid, manager.Current.Reason, manager.MayRun));
        // Neither call can be made without the secret; both throw invalid_request, and the licence
        // and its file remain.
        Assert.Equal("invalid_request", (await Assert.ThrowsAsync<LicenseException>(() => manager.DeactivateAsync())).Code);
        Assert.Equal("invalid_request", (await Assert.ThrowsAsync<LicenseException>(() => manager.RefreshAsync())).Code);
        Assert.True(manager.Current.Licensed && File.Exists(LicenseFile.PathIn(_dir)));

        Store(_dir, Machine, Now);
        // With a secret the refresh reaches the server, which does not know the licence: nothing
        // stays stored, MayRun turns false and the file is removed.
        Assert.Null((await manager.RefreshAsync()).Stored);
        Assert.False(manager.MayRun || File.Exists(LicenseFile.PathIn(_dir)));

        Store(_dir, Machine, Now);
        // Reload reads the new file, since the manager dropped its licence at the refresh.
        manager.Reload();
        await manager.DeactivateAsync();
        // A new manager on the same folder may not run either, so nothing was left on disk, as the
        // empty folder confirms.
        Assert.False(manager.MayRun || manager.Current.Licensed || Manager().MayRun);
        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Contains("license given back: activation 42", _log);
    }

    [Fact]
    public async Task ScheduledChecksWaitUntilDueAndRetryWithinTheHour()
    {
        Store(_dir, Machine, Now, secret: "");
        // The next check is due an hour after Now, so a run at Now changes nothing and the same
        // state is read back.
        new LicenseCheckState(null, null, Now.AddHours(1)).Write(_dir);
        await Manager().RunScheduledAsync();
        Assert.Equal(new LicenseCheckState(null, null, Now.AddHours(1)), LicenseCheckState.Read(_dir));

        // Due: the request cannot be made, so the licence is kept and the next try is an hour on.
        var later = Manager(Now.AddHours(2));
        await later.RunScheduledAsync();
        // The failed try at Now+2h is recorded and the next one set an hour on, at Now+3h; the
        // middle field stays null.
        Assert.Equal(new LicenseCheckState(Now.AddHours(2), null, Now.AddHours(3)), later.CheckState);
        Assert.True(later.Current.Licensed);
        Assert.Contains("the license server could not be reached; the free license applies until the license can be renewed (The activation secret is missing.)", _log);

        // Refused at the next due check: the licence and its schedule are gone, and the gate is shut.
        Store(_dir, Machine, Now);
        // At Now+3h the check is due; with a secret the server answers and refuses, so every field
        // of the schedule is cleared.
        var refused = Manager(Now.AddHours(3));
        await refused.RunScheduledAsync();
        Assert.False(refused.MayRun || File.Exists(LicenseFile.PathIn(_dir)));
        Assert.Equal(new LicenseCheckState(null, null, null), refused.CheckState);
    }

    [Fact]
    public async Task UpdatesWithoutAKeySayWhatToDoFirst()
    {
        var manager = Manager();
        // With no licence both check and install fail with the ActivateFirst message.
        using var updates = WorkUpdates.For(manager);
        var answer = await updates.CheckAsync();
        Assert.Equal((true, WorkUpdates.ActivateFirst), (answer.Failed, answer.Message));
        Assert.Equal(new UpdateNotice(UpdateStep.Failed, null, WorkUpdates.ActivateFirst), await updates.InstallAsync());
        Store(_dir, Machine, Now);
        manager.Reload();
        // With an unverified licence stored, the message becomes CheckFirst.
        Assert.Equal(WorkUpdates.CheckFirst, (await updates.CheckAsync()).Message);

        // Automatic checks on a numbered version: without a key nothing is asked, it is said once, and looked at again within the hour.
        var said = new List<string>();
        using var automatic = new WorkUpdates(() => WorkUpdates.Updater(manager.Current), "1.2.3", null, said.Add);
        // Looks with a 1 ms delay; the loop waits up to 500 × 10 ms for the next due time to be at
        // least 30 minutes ahead, which marks the retry as set.
        automatic.Look(true, TimeSpan.FromMilliseconds(1));
        for (int i = 0; i < 500 && (automatic.Watch.State.Due is not { } due || due < DateTimeOffset.UtcNow.AddMinutes(30)); i++) await Task.Delay(10);
        Assert.Equal(["not looking for an update: " + WorkUpdates.CheckFirst], said);
        // The retry is an hour after the try, and Checked stays null because no check was made.
        Assert.InRange(automatic.Watch.State.Due!.Value, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddHours(1));
        Assert.Null(automatic.Watch.State.Checked);

        // Started again by an update that brought nothing later: no automatic checks this run.
        using var stalled = new WorkUpdates(() => WorkUpdates.Updater(manager.Current), "1.2.3", "1.2.3", said.Add);
        // The running and updated-from versions are both 1.2.3, so Look does not start looking.
        stalled.Look(true);
        Assert.False(stalled.Looking);
        // The old --updated-from and its value 1.2 are dropped and --updated-from with the new
        // version appended: [--x, --updated-from, 1.2, a] becomes [--x, a, --updated-from, 1.3].
        Assert.Equal(["--x", "a", "--updated-from", "1.3"], WorkUpdates.RelaunchArguments(["--x", "--updated-from", "1.2", "a"], "1.3"));
    }

    [Fact]
    public void TheAboutWindowAnswersBehindTheGate()
    {
        var context = SynchronizationContext.Current;
        // With a WinForms context, awaits in the windows' handlers continue through posted
        // messages, which Pump runs via Application.DoEvents; the old context is restored in
        // finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Dialogs.Headless = true;
        Store(_dir, Machine, DateTimeOffset.UtcNow);
        var manager = new LicenseManager(_dir, _log.Add, Machine);
        using var store = new LocalStore(Path.Combine(_dir, "work.db"));
        // 0.9.0 is passed to the main form, and the About window reports it as the version updated
        // from.
        using var main = new MainForm(_dir, manager, new AppSettings(), store, "0.9.0");
        var host = new WorkAbout(main);
        using var about = new AboutWindow(host);
        try
        {
            about.Show();
            // Finds a control by name anywhere in the window.
            string Label(string name) => about.Controls.Find(name, true)[0].Text;
            void Click(string text, string answer)
            {
                All(about).OfType<Button>().First(b => b.Text == text).PerformClick();
                // Waits until the named answer label has text, for about 5 s at most.
                Pump(() => Label(answer).Length > 0);
            }
            Assert.StartsWith("Free license, activated", Label("license"));
            Assert.Equal("The activated license is not in force: it cannot be read. The free license applies.", Label("note"));
            Assert.Equal("Updated to version " + WorkLicensing.Version + " (from 0.9.0).", Label("updateStatus"));

            // Check now asks the server, which removes the unreadable licence.
            Click("Check now", "licenseAnswer");
            Assert.Equal("The license server no longer licenses this computer: the free license applies.", Label("licenseAnswer"));
            Assert.StartsWith("Free license, not activated", Label("license"));
            Assert.Equal("No license is activated on this computer: the next start asks for one.", Label("note"));

            Click("Check for updates", "updateAnswer");
            Assert.StartsWith("Activate this copy under Help, About", Label("updateAnswer"));
            // The update answer is drawn in the ordinary text colour.
            Assert.Equal(System.Drawing.SystemColors.ControlText, about.Controls.Find("updateAnswer", true)[0].ForeColor);

            ((CheckBox)about.Controls.Find("automaticUpdates", true)[0]).Checked = false;
            // Unchecking the box saves the setting to the settings in _dir straight away.
            Assert.False(AppSettings.Load(_dir).AutomaticUpdates);

            // Nothing is activated after the check above, so deactivation has nothing to give
            // back.
            Assert.Equal("No license is activated on this computer: there is nothing to give back.", Pumped(host.DeactivateAsync()));
            Store(_dir, Machine, DateTimeOffset.UtcNow);
            manager.Reload();
            // With a licence stored again, deactivation gives it back and MayRun turns false.
            Assert.Equal("The license was given back. The next start asks for a license.", Pumped(host.DeactivateAsync()));
            Assert.False(manager.MayRun);
            Assert.Contains("SQLite", host.Documents.Single(d => d.Title == "Third-party notices").Text);

            // Change license key: the key window shows the refusal with its advice.
            using var activation = WorkAbout.Activation(manager, first: false);
            activation.Show();
            activation.Controls["email"].Text = "ann@example.com";
            activation.Controls["key"].Text = "WRK-AAAA-BBBB";
            ((Button)activation.Controls["ok"]).PerformClick();
            // The message is complete once it ends with the advice's closing words; it is the
            // server's reason followed by the advice for license_not_found.
            Pump(() => activation.Controls["message"].Text.EndsWith("(it starts with WRK-).", StringComparison.Ordinal));
            Assert.Equal("The license server knows no work license with that key and e-mail address. " + WorkLicensing.Advice("license_not_found"), activation.Controls["message"].Text);
            Assert.False(manager.MayRun);
        }
        finally
        {
            Dialogs.Headless = false;
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>Runs the window's messages (and the awaits posted to them) until <paramref name="done"/>, for at most 5 s.</summary>
    private static void Pump(Func<bool> done)
    {
        // At most 500 turns of 10 ms, about 5 s; on timeout it just returns, and the caller's next
        // check fails if done never became true.
        for (int i = 0; i < 500 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static T Pumped<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        // A failed task rethrows through Result wrapped in an AggregateException.
        return task.Result;
    }

    /// <summary>
    /// Depth-first, with each control listed before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
