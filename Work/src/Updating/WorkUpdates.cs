using Welradex.Licensing;

namespace Work.Updating;

/// <summary>
/// Update checks and installs for the Work App, over the license server's release watch
/// (<see cref="UpdateWatch"/>), through a <see cref="SelfUpdater"/> made for the
/// current license. An update installed mid-run starts with the next launch, and
/// <see cref="Changed"/> announces it with an <see cref="UpdateNotice"/>.
/// </summary>
public sealed class WorkUpdates : IDisposable
{
    // --updated-from is added to the arguments of a relaunch; ActivateFirst and
    // CheckFirst say what to do first when there is no license to check under.
    public const string UpdatedFromSwitch = "--updated-from";
    public const string ActivateFirst = "activate this copy under Help, About (Change license key), or with "
        + "\"work.exe --activate --email ADDRESS --license-key KEY\" (the free license from the license portal is enough)";
    public const string CheckFirst = "have the license of this copy checked with the license server first, under Help, About (Check now) or with \"work.exe --license-status --refresh\"";

    // How soon the first automatic check runs.
    public static readonly TimeSpan AtStart = TimeSpan.FromSeconds(1);

    readonly Func<SelfUpdater> _updater;
    readonly string _current;
    readonly string? _updatedFrom;
    readonly Action<string>? _log;
    CancellationTokenSource? _looking;
    bool _saidStalled;
    // Why automatic checks are not made (no license, a problem at the server):
    // said once, and again after checks could be made.
    volatile bool _saidNoKey;
    volatile string? _saidProblem;
    readonly SemaphoreSlim _one = new(1, 1);
    readonly System.Threading.Lock _gate = new();
    readonly CancellationTokenSource _closed = new();
    volatile UpdateResult? _answer;
    volatile string? _installed;
    volatile string? _refused;

    /// <summary>
    /// <paramref name="updater"/> is asked again on every check, so a new
    /// license is used at once.
    /// </summary>
    public WorkUpdates(Func<SelfUpdater> updater, string current, string? updatedFrom = null, Action<string>? log = null)
    {
        _updater = updater;
        _current = current;
        _updatedFrom = updatedFrom;
        _log = log;
        Watch = new UpdateWatch(current, async cancellationToken =>
        {
            var answer = await _updater().CheckAsync(cancellationToken).ConfigureAwait(false);
            // Kept so CheckAsync can hand back the server's full answer, which the watch's state
            // does not carry; it holds the answer of the latest check that returned one.
            return _answer = answer;
        });
    }

    public static WorkUpdates For(Licensing.LicenseManager license, string? updatedFrom = null, Action<string>? log = null) =>
        new(() => Updater(license.Current), Licensing.WorkLicensing.Version, updatedFrom, log);

    /// <summary>
    /// What a check can do with this license: until when its future versions come,
    /// the key to download them with, and what to do first when it cannot ask.
    /// </summary>
    public static SelfUpdater Updater(Licensing.AppLicense license) => new("work", Licensing.WorkLicensing.Version, "Work/" + Licensing.WorkLicensing.Version)
    {
        UpdatesUntil = license.Signed?.UpdatesUntil,
        DownloadKey = license.DownloadKey,
        WithoutKey = license.Licensed ? CheckFirst : ActivateFirst,
    };

    /// <summary>
    /// Refreshes a license that is licensed but has no download key yet, once,
    /// to fetch the key; a refresh that fails is left at that.
    /// </summary>
    public static async Task FetchKeyAsync(Licensing.LicenseManager license, CancellationToken cancellationToken = default)
    {
        var licensed = license.Current;
        // Only a licensed copy still without a download key is refreshed.
        if (licensed is null || !licensed.Licensed || licensed.DownloadKey is not null)
            return;
        try
        {
            await license.RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseException)
        {
        }
    }

    public UpdateWatch Watch { get; }
    /// <summary>
    /// Asks the factory each time, so the answer follows the current license.
    /// </summary>
    public bool HasKey => _updater().HasKey;

    public string? Installed => _installed;

    public bool Looking
    {
        get
        {
            lock (_gate)
                return _looking is not null;
        }
    }

    public string? UpdatedFrom => _updatedFrom;

    /// <summary>Started again after an update that brought no later version than the one it came from.</summary>
    public bool Stalled => _updatedFrom is not null && !Release.IsNewer(_updatedFrom, _current);

    /// <summary>A version that can be compared with the server's: one with a minor number above 0.</summary>
    public static bool Numbered(string version) =>
        Version.TryParse(version, out var parsed) && parsed.Minor > 0;

    public event Action<UpdateNotice>? Changed;

    // automatic = start a run of checks unless one is going already; off = the
    // run going is cancelled.
    public void Look(bool automatic, TimeSpan? first = null, TimeSpan? every = null)
    {
        lock (_gate)
        {
            if (!automatic)
            {
                _looking?.Cancel();
                _looking = null;
                return;
            }
            // The run going already keeps checking.
            if (_looking is not null)
                return;
            // A version without a proper number cannot be compared with the server's.
            if (!Numbered(_current))
                return;
            // Automatic checks stay off for the whole run, so a relaunch loop cannot keep
            // installing the same release.
            if (Stalled)
            {
                if (!_saidStalled)
                {
                    _saidStalled = true;
                    _log?.Invoke($"started again after an update from version {_updatedFrom}, "
                        + $"and this is version {_current}: no later one. Updates are left to Check for updates in Help, About for this run.");
                }
                return;
            }
            // The run captures this local source, so when Look(false) clears _looking, the token
            // the run already holds stays the one it was cancelled through.
            var looking = _looking = new CancellationTokenSource();
            Watch.RunAsync(
                state => LookedAsync(state, looking.Token),
                looking.Token,
                first ?? AtStart,
                every,
                ex => _log?.Invoke("looking for an update: " + ex.Message),
                MayAsk);
        }
    }

    /// <summary>Keeps a check when there is a licence to ask the server under; when there is not, says so once.</summary>
    bool MayAsk()
    {
        var updater = _updater();
        if (updater.HasKey)
        {
            // Reset so that losing the key later is logged again.
            _saidNoKey = false;
            return true;
        }
        if (!_saidNoKey)
        {
            _saidNoKey = true;
            _log?.Invoke("not looking for an update: " + updater.NoKey.Message);
        }
        return false;
    }

    // Called from a background task: a release already installed or refused is
    // not tried again, and a problem is told once, not on every check.
    async Task LookedAsync(UpdateState state, CancellationToken cancellationToken)
    {
        if (state.Problem is { } problem)
        {
            if (problem != _saidProblem)
            {
                _saidProblem = problem;
                _log?.Invoke("looking for an update: " + problem);
            }
            return;
        }
        // Cleared so that the same problem, coming back after a good check, is logged again.
        _saidProblem = null;
        // A version equal to _installed or _refused is not downloaded again on every tick.
        if (state.Available is not { } available || available == _installed || available == _refused)
            return;
        // Waits behind any install already holding _one, such as one started from Help.
        var notice = await InstallAsync(cancellationToken).ConfigureAwait(false);
        // The screen is told only of an installed or a refused update.
        if (notice.Step is UpdateStep.Installed or UpdateStep.Refused)
            Changed?.Invoke(notice);
    }

    /// <summary>
    /// Asks the server now, through the watch, for this install's release; without a
    /// license it says what to do first.
    /// </summary>
    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var updater = _updater();
        if (updater is not null && !updater.HasKey)
            return updater.NoKey;
        var state = await Watch.CheckAsync(cancellationToken).ConfigureAwait(false);
        // With no problem but no stored answer yet, a failed result is made up instead.
        return state.Problem is null
            ? _answer ?? new UpdateResult(false, false, true, _current, null, "the license server gave no answer")
            : new UpdateResult(false, false, true, _current, null, state.Problem);
    }

    static bool Writable(SelfUpdater updater, out string why)
    {
        why = "";
        try
        {
            // A file next to the binary that cannot even be opened for
            // writing is refused here at once, not at the end of a download.
            using var probe = new FileStream(updater.BinaryPath + ".try", FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            why = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A relaunch is made only when an update was installed and
    /// <paramref name="open"/> asks for nothing to be opened.
    /// </summary>
    public bool MayRelaunch(OpenWork open) =>
        _installed is not null && open.Nothing;

    /// <summary>
    /// The command line for the process that replaces this one after an
    /// update: what <paramref name="arguments"/> held, without
    /// <c>--updated-from</c> left over from an earlier step, plus it with <paramref name="current"/>.
    /// </summary>
    public static IReadOnlyList<string> RelaunchArguments(IReadOnlyList<string> arguments, string current)
    {
        var kept = new List<string>();
        for (var i = 0; i < arguments.Count; i++)
        {
            if (arguments[i] == UpdatedFromSwitch)
            {
                // Skips the switch and the value after it. For example, ["--x", "--updated-from",
                // "1.2", "a"] with current "1.3" gives ["--x", "a", "--updated-from", "1.3"]. A
                // switch at the very end simply ends the loop.
                i++;
                continue;
            }
            kept.Add(arguments[i]);
        }
        kept.Add(UpdatedFromSwitch);
        kept.Add(current);
        return kept;
    }

    public async Task<UpdateNotice> InstallAsync(CancellationToken cancellationToken = default)
    {
        // Linked to _closed so that Dispose cancels an install already waiting or downloading.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _closed.Token);
        cancellationToken = both.Token;
        try
        {
            await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested)
        {
            return new UpdateNotice(UpdateStep.Failed, Watch.State.Available, "the program is closing");
        }
        try
        {
            // The release the watch found is in place already: nothing to install.
            var offered = Watch.State.Available;
            // Asking again for a version already in place reports Installed without a second
            // download.
            if (offered is not null && offered == _installed)
                return new UpdateNotice(UpdateStep.Installed, offered, $"version {offered} is in place already");
            var updater = _updater();
            if (!updater.HasKey)
                return new UpdateNotice(UpdateStep.Failed, offered, updater.NoKey.Message);
            // The release is put in place of the binary and starts with the next launch.
            if (!Writable(updater, out var why))
                return Refuse(offered, why);
            UpdateResult answer;
            try
            {
                answer = await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Refuse(offered, ex.Message);
            }
            if (answer is { Installed: true, Manifest: { } release })
            {
                _installed = release.Version;
                // A later refusal of the same version will be logged again.
                _refused = null;
                _log?.Invoke($"version {release.Version} was put in place of the binary (this is {_current}): it starts with the next launch");
                return new UpdateNotice(UpdateStep.Installed, release.Version, answer.Message);
            }
            if (answer.Failed)
                _log?.Invoke("the update was not installed: " + answer.Message);
            // An answer that neither installed nor failed means the server had nothing newer.
            return new UpdateNotice(answer.Failed ? UpdateStep.Failed : UpdateStep.Nothing, answer.Manifest?.Version, answer.Message);
        }
        finally
        {
            _one.Release();
        }
    }

    // A version that cannot be put in place (an installed binary in a folder
    // Work cannot write to) is not tried again on later checks; the reason is
    // told once, and again for another version.
    UpdateNotice Refuse(string? version, string why)
    {
        // A null version is always logged, since null cannot tell one release from another.
        if (_refused != version || version is null)
            _log?.Invoke("the update" + (version is null ? "" : " to version " + version) + " could not be put in place: " + why);
        _refused = version;
        return new UpdateNotice(UpdateStep.Refused, version, why);
    }

    /// <summary>Stops the run going already and waits up to 15 seconds for an install running now.</summary>
    public void Dispose()
    {
        // Stopped first, so the run cannot start a new install while closing.
        Look(false);
        // The install is cancelled; the semaphore opens up again at the end
        // of the install the cancellation interrupted.
        _closed.Cancel();
        // Taken and handed straight back, so the semaphore is left as it was found. After 15
        // seconds without it, Dispose returns anyway.
        if (_one.Wait(TimeSpan.FromSeconds(15)))
            _one.Release();
    }
}

/// <summary>
/// What a launch has asked to open.
/// </summary>
public readonly record struct OpenWork(int Windows)
{
    /// <summary>Nothing at all to open.</summary>
    public bool Nothing => Windows <= 0;
}

/// <summary>
/// What an attempt to install an update came to: put in place, failed,
/// refused, or nothing to install.
/// </summary>
public sealed record UpdateNotice(UpdateStep Step, string? Version, string Message);
