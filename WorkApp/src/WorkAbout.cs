/*
 * Supplies Work's About window by implementing IAboutHost over the main form's license manager,
 * updater and data folder. The constructor fixes the version, details and document list once.
 * License builds a fresh AboutLicense from the manager's current license on every call and can
 * pass it through Shown. The license actions rethrow LicenseException with the same code and a
 * message extended by Words. The update members forward to the main form.
 */
using Welradex.About;
using Welradex.Licensing;
using Work.Licensing;

namespace Work.App;

/// <summary>What Work shows in its About window: the license, the update preferences and the documents.</summary>
internal sealed class WorkAbout : IAboutHost
{
    private readonly MainForm _main;

    /// <summary>The prefix of Work's activation keys.</summary>
    public const string KeyPrefix = "WRK-";

    public WorkAbout(MainForm main)
    {
        _main = main;
        Version = WorkLicensing.Version;
        Details = "Data folder: " + _main.DataDirectory;
        // The static lambda builds the notices text only when the document is opened, not when
        // this object is constructed.
        Documents = [new AboutDocument("Third-party notices", static () => LicenseAgreement.ThirdParty.ToPlainText(88))];
    }

    public ProductInfo Product => Products.Get("work");

    public string Version { get; init; }

    /// <summary>
    /// Only the date of the UTC build time is kept and relabelled as local, so the shown day
    /// matches the UTC build day in any time zone. It is null when BuildDay gives no value.
    /// </summary>
    public DateTimeOffset? Built => Release.BuildDay(Version) is { } utc
        ? new DateTimeOffset(DateTime.SpecifyKind(utc.UtcDateTime.Date, DateTimeKind.Local))
        : null;

    public string Details { get; init; }

    /// <summary>Adjusts the license details before they are shown; <see langword="null"/> shows them unchanged.</summary>
    public Func<AboutLicense, AboutLicense>? Shown { get; init; }

    /// <inheritdoc />
    public AboutLicense License()
    {
        LicenseManager manager = _main.License;
        AppLicense current = manager.Current;
        WorkEntitlements features = current.Entitlements;
        LicensePayload? payload = current.Signed;
        // The check state is read only for an activated license; otherwise the last-success and
        // due values are null.
        LicenseCheckState? check = current.Licensed ? manager.CheckState : null;
        bool registered = current.Licensed;
        // A license that is activated but not valid still shows "Free".
        string edition = current.Valid ? features.TierName : "Free";
        string machine = "Welradex Work on this computer";
        string? to = payload?.Licensee;
        string? key = null;
        // Precedence: an expiry date wins over an updates-until date, and with neither the license
        // renews. Without a signed payload there is no text.
        string? lasts = payload is null ? null
            : payload.LicenseExpiresAt is { } when ? "Ends " + Day(when)
            : payload.UpdatesUntil is { } until ? "Yours to keep; updates until " + Day(until)
            : "Renews by itself while it is in good standing";
        // The note has three cases: activated but not in force gives the reason; not activated
        // depends on whether LicenseRecord.Seen finds a record in the license directory; valid
        // gives no note.
        AboutLicense body = new(
            registered, edition, machine, to, key, lasts,
            [
                "Your data on this computer",
                features.Server ? "Your data on a Work server" : "Your data on a Work server: with a paid license (Pro)",
            ],
            check?.LastSuccess, check?.Due,
            note: current.Licensed && !current.Valid ? "The activated license is not in force: " + WorkLicensing.Explain(current) + ". The free license applies."
                : !current.Licensed ? LicenseRecord.Seen(manager.Directory) ? "No license is activated on this computer: it runs as the free edition."
                 : "No license is activated on this computer: the next start asks for one."
                : null);
        // Shown is applied last, to the fully built details.
        return Shown is null ? body : Shown(body);
    }

    /// <inheritdoc />
    public bool ChangeKey(IWin32Window owner)
    {
        using ActivationWindow window = Activation(_main.License, first: false);
        // Only an OK result counts as a changed key; cancelling or closing returns false.
        return window.ShowDialog(owner) == DialogResult.OK;
    }

    /// <inheritdoc />
    public async Task<string> CheckLicenseAsync()
    {
        // Captured before the refresh, so the reply can tell "nothing to check" apart from a
        // license the server dropped.
        bool had = _main.License.Current.Licensed;
        // The error code is kept and the message is replaced by Words, so the caller shows the
        // error with its advice.
        try { await _main.License.RefreshAsync(); }
        catch (LicenseException ex) { throw new LicenseException(ex.Code, Words(ex)); }
        return !had && !_main.License.Current.Licensed ? "No license is activated on this computer: there is nothing to check."
            : _main.License.Current.Valid ? "The license was renewed." : "The license server no longer licenses this computer: the free license applies.";
    }

    /// <inheritdoc />
    public string? DeactivateQuestion => "Give the license back? Its seat can then be used on another computer, and this one asks for a license the next time it starts. The data stays where it is.";

    /// <inheritdoc />
    public async Task<string> DeactivateAsync()
    {
        // Captured before deactivating, so the reply can say there was nothing to give back.
        bool had = _main.License.Current.Licensed;
        try { await _main.License.DeactivateAsync(); }
        catch (LicenseException ex) { throw new LicenseException(ex.Code, Words(ex)); }
        if (!had) return "No license is activated on this computer: there is nothing to give back.";
        return "The license was given back. The next start asks for a license.";
    }

    /// <inheritdoc />
    public bool AutomaticUpdates
    {
        // Nothing is stored here; reads and writes go to the main form.
        get => _main.AutomaticUpdates;
        set => _main.AutomaticUpdates = value;
    }

    /// <inheritdoc />
    public string? UpdateStatus
    {
        get
        {
            // A staged install takes precedence. Otherwise "Updated to" shows only when a previous
            // version is recorded and the updater is not stalled.
            if (_main.Updates.Installed is { } staged) return "Version " + staged + " is installed and starts with the next launch.";
            return _main.Updates.UpdatedFrom is { } previous && !_main.Updates.Stalled
                ? $"Updated to version {WorkLicensing.Version} (from {previous})."
                : null;
        }
    }

    /// <inheritdoc />
    public async Task<string> CheckForUpdatesAsync(IWin32Window owner)
    {
        // The updater's answers are written to follow a colon in the log: shown alone, they start a sentence.
        string answer = await _main.CheckForUpdatesAsync(owner);
        // An empty answer is returned as is, since indexing its first character would throw. For
        // example, "no update found" becomes "No update found".
        return answer.Length == 0 ? answer : char.ToUpperInvariant(answer[0]) + answer[1..];
    }

    /// <inheritdoc />
    public IReadOnlyList<AboutDocument> Documents { get; }

    /// <summary>The window in which a license key is entered.</summary>
    public static ActivationWindow Activation(LicenseManager license, bool first) => new(
        Products.Get("work"), KeyPrefix, null, true,
        async (email, key, cancel) =>
        {
            // Failures are rethrown with advice so the activation window can show what to do.
            try { await license.ActivateAsync(email, key, "", cancel); }
            catch (LicenseException ex) { throw new LicenseException(ex.Code, Words(ex)); }
        },
        first, null, null);

    /// <summary>The error message, followed by advice on what to do where there is any.</summary>
    private static string Words(LicenseException ex)
    {
        string? advice = WorkLicensing.Advice(ex.Code);
        // For example, the message "Key rejected." with advice "Check it." gives "Key rejected.
        // Check it."; without advice, the message stands alone.
        return ex.Message + (advice is null ? "" : " " + advice);
    }

    /// <summary>
    /// Converts to local time first, then formats as the full month name, the day without a leading
    /// zero and a four-digit year.
    /// </summary>
    private static string Day(DateTimeOffset time) => time.ToLocalTime().ToString("MMMM d, yyyy");
}
