using System.Text.Json;
using Welradex.Licensing;

namespace Work.Licensing;

/// <summary>
/// The licence the application is running with, and the operations that activate and renew it.
/// </summary>
/// <remarks>
/// The running copy is a single volatile reference.
/// </remarks>
public sealed class LicenseManager
{
    private readonly IMachineIdentitySource _identity;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string> _log;
    private AppLicense _current;
    private readonly SemaphoreSlim _busy = new(1, 1);

    public LicenseManager(string directory, Action<string>? log = null, IMachineIdentitySource? identity = null,
        Func<DateTimeOffset>? clock = null)
    {
        Directory = directory;
        _log = log ?? (_ => { });
        _identity = identity ?? WorkLicensing.ReadMachine();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Loaded in the constructor so Current is never null.
        _current = AppLicense.Load(directory, _identity, _clock());
    }

    public string Directory { get; }

    /// <summary>The licence in force.</summary>
    public AppLicense Current => Volatile.Read(ref _current);

    /// <summary>What may be used.</summary>
    public WorkEntitlements Entitlements => Current.Entitlements;

    /// <summary>Whether the program will run at all.</summary>
    public bool MayRun => Current.Licensed || LicenseRecord.Seen(Directory);

    /// <summary>Raised when the licence in force changes, so the window can withdraw what a licence no
    /// longer allows.</summary>
    public event Action? Changed;

    /// <summary>Rereads the folder and puts in force what a saved licence says <i>now</i>, without
    /// renewing it.</summary>
    public void Reload() => Swap(AppLicense.Load(Directory, _identity, _clock()));

    /// <summary>
    /// Activates this computer with the key and e-mail: proves the install to the server and saves what
    /// it answers.
    /// </summary>
    public async Task<AppLicense> ActivateAsync(string email, string key, string machineName,
        CancellationToken cancellationToken = default)
    {
        // The semaphore serialises activate, refresh and scheduled checks so two never write the
        // folder at once.
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reread from disk rather than using Current, so the fingerprint reflects this machine
            // as it is now.
            var baseline = AppLicense.Load(Directory, _identity, _clock());
            if (!baseline.CanActivate)
            {
                throw new LicenseException("no_fingerprint",
                    $"Only {baseline.ComponentCount} of the 5 machine identifiers could be read, and a fingerprint needs at least 2: this computer cannot be activated.");
            }
            using var client = WorkLicensing.Client();
            var reply = await client.ActivateWithKeyAsync(key.Trim(), email.Trim(), baseline.Fingerprint,
                WorkLicensing.Details(machineName), cancellationToken).ConfigureAwait(false);
            var license = baseline.Save(Directory, client.Server, reply, _clock());
            var now = _clock();
            // Both the last attempt and the last success are set to now, since the server has just
            // answered.
            new LicenseCheckState(now, now, LicenseSchedule.NextCheck(true, license.Signed?.Expiry, now)).Write(Directory);
            _log($"license activated: {license.Entitlements.Tier}, activation {license.Signed?.ActivationId}"
                + (license.Outdated == null ? "" : " - not in force on this version: " + WorkLicensing.Explain(license)));
            LicenseRecord.Note(Directory, "work", now);
            // Written directly instead of through Swap, so Changed is raised even when the
            // entitlements are unchanged.
            Volatile.Write(ref _current, license);
            Changed?.Invoke();
            return license;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Checks in now: the certificate is renewed, the server no longer licenses this computer (so the
    /// free licence is put back), or the server could not be reached, in which case its error is thrown.
    /// </summary>
    public async Task<AppLicense> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());
            // With nothing stored there is nothing to renew, so the folder is only reread and put
            // in force.
            if (license.Stored == null)
            {
                return Replace();
            }
            var (_, error) = await CheckAsync(license).ConfigureAwait(false);
            if (error != null)
            {
                throw error;
            }
            return Current;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Gives the licence back: the server frees this computer's seat, and the licence is removed from the
    /// folder, so the next start asks for one. An answer that the server no longer licenses this computer
    /// removes it too (as a check-in's does); any other refusal is thrown and leaves the licence as it is.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _busy.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());
            if (license.Stored is { } stored)
            {
                using var client = WorkLicensing.Client();
                try
                {
                    await client.DeactivateAsync(stored.ActivationId, stored.ActivationSecret, license.Fingerprint,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (LicenseException error) when (LicenseSchedule.IsRefusal(error.Code))
                {
                    // The server holds no seat for it any more, so there is nothing left to give back there.
                    _log($"the license server no longer licenses this computer ({error.Message})");
                }
                AppLicense.Remove(Directory);
                LicenseCheckState.Delete(Directory);
                _log("license given back: activation " + stored.ActivationId);
            }
            Replace();
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Checks in when a check is due (see <see cref="LicenseSchedule"/>); does nothing while another
    /// licence operation is running.
    /// </summary>
    public async Task RunScheduledAsync()
    {
        // A zero timeout makes the scheduled run skip rather than queue behind a user's activation
        // or refresh.
        if (!await _busy.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            var license = AppLicense.Load(Directory, _identity, _clock());
            if (license.Stored == null)
            {
                // Without a stored licence the check state is removed so that no stale due time
                // survives.
                LicenseCheckState.Delete(Directory);
                Swap(license);
                return;
            }
            if (!LicenseCheckState.Read(Directory).IsDue(_clock()))
            {
                // Swap still runs when no check is due, so a saved licence that has expired since
                // the last load is withdrawn.
                Swap(license);
                return;
            }
            var (_, error) = await CheckAsync(license).ConfigureAwait(false);
            if (error != null)
            {
                _log(license.Valid
                    ? $"the license server could not be reached; this license stays in force until {license.Payload!.Expiry:yyyy-MM-dd HH:mm} UTC ({error.Message})"
                    : $"the license server could not be reached; the free license applies until the license can be renewed ({error.Message})");
            }
        }
#pragma warning disable CA1031
        catch (Exception error)
        {
            _log($"the license check failed: {error.Message}");
        }
#pragma warning restore CA1031
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// The result of the last check: when a server last answered, and when the next attempt falls due.
    /// </summary>
    public LicenseCheckState CheckState => LicenseCheckState.Read(Directory);

    /// <returns>The license as it now stands, and the error when the server could not give an
    /// answer.</returns>
    private async Task<(AppLicense License, LicenseException? Failure)> CheckAsync(AppLicense license)
    {
        var now = _clock();
        var stored = license.Stored!;
        var state = LicenseCheckState.Read(Directory);
        try
        {
            using var client = WorkLicensing.Client();
            var reply = await client.StatusAsync(stored.ActivationId, stored.ActivationSecret,
                license.Fingerprint).ConfigureAwait(false);
            var renewed = license.Save(Directory, client.Server, reply, now);
            (state with
            {
                LastAttempt = now, LastSuccess = now,
                Due = LicenseSchedule.NextCheck(true, renewed.Signed?.Expiry, now),
            }).Write(Directory);
            _log($"license renewed until {renewed.Signed?.Expiry:yyyy-MM-dd HH:mm} UTC");
            LicenseRecord.Note(Directory, "work", now);
            Swap(renewed);
            return (renewed, null);
        }
        catch (LicenseException error) when (LicenseSchedule.IsRefusal(error.Code))
        {
            AppLicense.Remove(Directory);
            _log("the license server no longer licenses this computer: the free license is in force from now on "
                + $"({error.Message})");
            return (Replace(), null);
        }
        catch (LicenseException error)
        {
            (state with
            {
                LastAttempt = now,
                Due = LicenseSchedule.NextAfterFailure(license.Signed?.Expiry, now),
            }).Write(Directory);
            // The loaded licence is put in force so it stays valid until its own expiry while the
            // server is unreachable.
            Swap(license);
            return (license, error);
        }
    }

    /// <summary>Reads the folder again, and puts the result in force.</summary>
    private AppLicense Replace()
    {
        var license = AppLicense.Load(Directory, _identity, _clock());
        Swap(license);
        return license;
    }

    private void Swap(AppLicense license)
    {
        var before = Volatile.Read(ref _current);
        Volatile.Write(ref _current, license);
        // Changed fires only on differences that matter to the window, so a renewal that only
        // moves the expiry date stays quiet.
        if (before.Valid != license.Valid || before.Entitlements != license.Entitlements
            || before.Payload?.ActivationId != license.Payload?.ActivationId
            || before.Outdated?.UpdatesUntil != license.Outdated?.UpdatesUntil)
        {
            _log("license changed: " + license.Entitlements.Tier + (license.Reason == null ? "" : $" ({license.Reason})"));
            Changed?.Invoke();
        }
    }
}

/// <summary>
/// What a licence allows Work to do.
/// </summary>
/// <param name="Tier">Work's own name for the tier bound to the activation, as the server recorded it
/// (<c>free</c>, <c>pro</c>).</param>
public sealed record WorkEntitlements(string Tier, bool Server)
{
    public static WorkEntitlements Free { get; } = new("free", false);

    /// <summary>
    /// The tier's display name.
    /// </summary>
    public string TierName => Tier switch
    {
        "free" => "Free",
        "pro" => "Pro",
        _ when Tier.Length > 0 => char.ToUpperInvariant(Tier[0]) + Tier[1..],
        _ => Tier,
    };

    /// <summary>
    /// Server is true only for a JSON true; a missing property, a string "true" or a non-object
    /// features value all mean false.
    /// </summary>
    public static WorkEntitlements FromFeatures(string tier, JsonElement features) =>
        new(tier, features.ValueKind == JsonValueKind.Object
            && features.TryGetProperty("server", out var server) && server.ValueKind == JsonValueKind.True);
}
