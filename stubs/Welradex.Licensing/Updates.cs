// Stands in for the licence vendor's library Welradex.Licensing: update checks and installs through the licence server.
using System.Reflection;
using System.Security.Cryptography;

namespace Welradex.Licensing;

/// <summary>A release the server offers.</summary>
public sealed record ReleaseManifest(string Version, string Sha256);

/// <summary>What a check or an install came to.</summary>
public sealed record UpdateResult(bool Available, bool Installed, bool Failed, string Current, ReleaseManifest? Manifest, string Message);

/// <summary>The watch's state: the release found to install, the problem of the last check, when it ran and when the next one is due.</summary>
public sealed record UpdateState(string? Available, string? Problem, DateTimeOffset? Checked, DateTimeOffset? Due);

/// <summary>Checks for and installs a product's releases with the licence's download key.</summary>
public sealed class SelfUpdater(string product, string version, string userAgent)
{
    public string Product => product;
    public string Version => version;
    /// <summary>Releases made after this day are not this licence's.</summary>
    public DateTimeOffset? UpdatesUntil { get; init; }
    public string? DownloadKey { get; init; }
    /// <summary>What to do first when there is no download key.</summary>
    public string? WithoutKey { get; init; }
    /// <summary>The program file a release replaces.</summary>
    public string BinaryPath { get; init; } = Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry
        ? entry : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, product + ".exe");

    public bool HasKey => !string.IsNullOrWhiteSpace(DownloadKey);

    /// <summary>The answer without a download key: what to do first.</summary>
    public UpdateResult NoKey => new(false, false, true, version, null, WithoutKey ?? "this copy has no download key: activate a license first");

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!HasKey)
            return NoKey;
        try
        {
            using var client = new LicenseClient(product, userAgent);
            var release = await client.ReleaseAsync(DownloadKey!, version, cancellationToken).ConfigureAwait(false);
            if (!Release.IsNewer(version, release.Version))
                return new(false, false, false, version, release, $"version {version} is the latest");
            return Release.Covers(release.Version, UpdatesUntil)
                ? new(true, false, false, version, release, $"version {release.Version} is available")
                : new(false, false, false, version, release, $"version {release.Version} was made after this license's updates ended ({UpdatesUntil:yyyy-MM-dd})");
        }
        catch (LicenseException e)
        {
            return new(false, false, true, version, null, e.Message);
        }
    }

    /// <summary>Downloads the release a check finds and puts it in place of <see cref="BinaryPath"/> (the old one kept as .old).</summary>
    public async Task<UpdateResult> UpdateAsync(CancellationToken cancellationToken = default)
    {
        var found = await CheckAsync(cancellationToken).ConfigureAwait(false);
        if (!found.Available || found.Manifest is not { } release)
            return found;
        byte[] body;
        try
        {
            using var client = new LicenseClient(product, userAgent);
            body = await client.DownloadAsync(DownloadKey!, release, cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseException e)
        {
            return found with { Failed = true, Message = e.Message };
        }
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(body)), release.Sha256, StringComparison.OrdinalIgnoreCase))
            return found with { Failed = true, Message = $"the download of version {release.Version} was damaged" };
        Files.WriteAtomic(BinaryPath + ".new", body);
        File.Copy(BinaryPath, BinaryPath + ".old", true);
        File.Move(BinaryPath + ".new", BinaryPath, true);
        return found with { Installed = true, Message = $"version {release.Version} was installed" };
    }
}

/// <summary>Runs update checks now and on a schedule, and keeps what the last one found.</summary>
public sealed class UpdateWatch(string current, Func<CancellationToken, Task<UpdateResult>> check)
{
    public static readonly TimeSpan Every = TimeSpan.FromHours(24);
    public static readonly TimeSpan Retry = TimeSpan.FromHours(1);

    private readonly SemaphoreSlim _one = new(1, 1);
    private volatile UpdateState _state = new(null, null, null, null);

    public string Current => current;
    public UpdateState State => _state;

    /// <summary>Checks now (one check at a time); a failed check keeps the release found before and records the problem.</summary>
    public async Task<UpdateState> CheckAsync(CancellationToken cancellationToken = default)
    {
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            try
            {
                var answer = await check(cancellationToken).ConfigureAwait(false);
                _state = answer.Failed
                    ? _state with { Problem = answer.Message, Checked = now }
                    : _state with
                    {
                        Available = answer.Available && answer.Manifest is { } release && Release.IsNewer(current, release.Version) ? release.Version : null,
                        Problem = null, Checked = now,
                    };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _state = _state with { Problem = e.Message, Checked = now };
            }
            return _state;
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Checks after <paramref name="first"/>, then every <paramref name="every"/> (a day), within the hour after a
    /// problem or while <paramref name="mayAsk"/> says no; hands each state to <paramref name="found"/> until cancelled.
    /// </summary>
    public Task RunAsync(Func<UpdateState, Task> found, CancellationToken cancellationToken, TimeSpan first, TimeSpan? every = null,
        Action<Exception>? failed = null, Func<bool>? mayAsk = null) => Task.Run(async () =>
    {
        var wait = first;
        while (true)
        {
            _state = _state with { Due = DateTimeOffset.UtcNow + wait };
            try
            {
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                wait = every ?? Every;
                if (mayAsk?.Invoke() ?? true)
                {
                    var state = await CheckAsync(cancellationToken).ConfigureAwait(false);
                    if (state.Problem is not null && Retry < wait)
                        wait = Retry;
                    await found(state).ConfigureAwait(false);
                }
                else if (Retry < wait)
                {
                    wait = Retry;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
#pragma warning disable CA1031
            catch (Exception e)
            {
                failed?.Invoke(e);
            }
#pragma warning restore CA1031
        }
    }, CancellationToken.None);
}
