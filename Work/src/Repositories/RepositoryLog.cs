using System;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Work.Repositories;

public sealed class RepositoryLog
{
    private readonly string _cacheDirectory;
    private readonly string? _gitHubToken;
    private readonly Uri _gitHubApi;
    private readonly HttpClient _http;
    private readonly GitReader _git;

    public RepositoryLog(string cacheDirectory, string? gitHubToken = null, string git = "git", Uri? gitHubApi = null, HttpMessageHandler? handler = null, string? repositoriesFolder = null)
    {
        _cacheDirectory = cacheDirectory;
        // A blank token counts as none, so GitHub addresses are then read from a clone.
        _gitHubToken = string.IsNullOrWhiteSpace(gitHubToken) ? null : gitHubToken.Trim();
        _gitHubApi = gitHubApi ?? new Uri("https://api.github.com/");

        // Relative API paths are resolved against this base, which drops its last segment unless
        // it ends in '/'.
        if (!_gitHubApi.AbsoluteUri.EndsWith('/'))
            _gitHubApi = new Uri(_gitHubApi.AbsoluteUri + "/");

        if (handler != null)
            _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
        else
            _http = SharedHttp;

        _git = new GitReader(git, cacheDirectory, string.IsNullOrWhiteSpace(repositoriesFolder) ? null : repositoriesFolder.Trim());
    }

    // The HttpClient is shared between instances, not disposed with one.
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Checks each repository, a few at a time. Every change over the period comes back in one list, newest first,
    /// together with a note for each repository that could not be checked.
    /// A repository with a GitHub address is asked of GitHub itself when a personal access token is given; any
    /// other address, or one of GitHub's without the token, is read straight from a clone of that repository.
    /// </summary>
    public async Task<ChangeLog> FetchAsync(IEnumerable<string> repositories, DateOnly from, DateOnly to, TimeZoneInfo zone, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var period = PeriodOf(from, to, zone);
        // Addresses are trimmed and blank ones dropped; duplicates are only removed when they
        // match exactly, case included.
        var list = Distinct(repositories);
        // At most four repositories are fetched at once; the rest queue on this gate.
        using var gate = new SemaphoreSlim(4);

        var results = await Task.WhenAll(list.Select(async url =>
        {
            // Waiting happens inside the try's caller but before it, so a cancelled wait never
            // reaches Release and the count stays balanced.
            await gate.WaitAsync(cancellationToken);

            try
            {
                return await FetchOneAsync(url, period, progress, cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        }));

        return Assemble(period, results);
    }

    /// <summary>
    /// Everything found when each repository was last fetched, without contacting anyone. A repository that was
    /// never fetched, or whose last fetch did not cover all of this period, is noted as needing a fetch.
    /// </summary>
    public ChangeLog Cached(IEnumerable<string> repositories, DateOnly from, DateOnly to, TimeZoneInfo zone)
    {
        var period = PeriodOf(from, to, zone);
        var results = Distinct(repositories).Select(url =>
        {
            var cache = RepositoryCache.Load(_cacheDirectory, url);
            // A cache that exists but does not cover the period still contributes what it holds;
            // the note says so.
            var problem = cache == null
                ? new RepositoryProblem(url, "Not fetched yet.")
                : !cache.Covers(period.Start, period.End)
                    ? new RepositoryProblem(url, $"Not fetched for all of this period yet (last fetched {When(cache.FetchedAt, zone)}).")
                    : null;

            return (url, cache, problem);
        }).ToList();

        return Assemble(period, results);
    }

    /// <summary>
    /// The period's changes in this computer's zone, fetched one repository after another. A cancel is noticed
    /// between repositories and then thrown; with <paramref name="keepFetched"/> the repository being fetched when
    /// it comes runs to its end and keeps what it found, otherwise the cancel stops that fetch as well.
    /// </summary>
    public async Task<ChangeLog> FetchChangesAsync(Time.Period period, IEnumerable<string> repositories, bool keepFetched, CancellationToken cancellationToken, IProgress<string>? progress = null)
    {
        var days = PeriodOf(period.Start, period.End, TimeZoneInfo.Local);
        var results = new List<(string Url, RepositoryCache? Cache, RepositoryProblem? Problem)>();
        foreach (var url in Distinct(repositories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await FetchOneAsync(url, days, progress, keepFetched ? CancellationToken.None : cancellationToken));
        }
        return Assemble(days, results);
    }

    /// <summary>
    /// Writes the log. Each repository's fetch is written to its cache as that fetch ends, so a cancel or a crash
    /// loses none of it, and nothing is left to write here.
    /// </summary>
    public Task Save() => Task.CompletedTask;

    /// <summary>
    /// Whether <paramref name="url"/> is a GitHub repository address, and which one. If it is not, <paramref name="owner"/>
    /// and <paramref name="name"/> are empty.
    /// </summary>
    public static bool TryGitHub(string url, out string owner, out string name)
    {
        owner = name = "";
        var address = url.Trim();

        string path;
        if (address.StartsWith("git@github.com:", StringComparison.OrdinalIgnoreCase))
        {
            path = address["git@github.com:".Length..];
        }
        else
        {
            var scheme = address.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                var protocol = address[..scheme].ToLowerInvariant();
                if (protocol is not ("https" or "http" or "ssh" or "git"))
                    return false;

                address = address[(scheme + 3)..];
            }

            var slash = address.IndexOf('/');
            if (slash < 0)
                return false;

            var authority = address[..slash];
            authority = authority[(authority.LastIndexOf('@') + 1)..];
            var port = authority.IndexOf(':');
            if (port >= 0)
                authority = authority[..port];

            if (!authority.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                && !authority.Equals("www.github.com", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            path = address[(slash + 1)..];
        }

        // Exactly owner and name must remain; "github.com/o/r/tree/main" has four parts and is
        // refused.
        var parts = path.TrimEnd('/').Split('/');
        if (parts.Length != 2)
            return false;

        var repository = parts[1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? parts[1][..^4]
            : parts[1];

        if (!Valid(parts[0]) || !Valid(repository))
            return false;

        owner = parts[0];
        name = repository;
        return true;

        // Only letters, digits, '-', '.' and '_' are allowed, and "." or ".." never pass, so owner
        // and name can go into an API path as they are.
        static bool Valid(string part)
            => part.Length > 0
               && part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
               && part is not "." and not "..";
    }

    /// <summary>
    /// Whether <paramref name="a"/> and <paramref name="b"/> name the same repository once the protocol, the user
    /// and a trailing .git are put aside. An HTTPS and an SSH address of one repository name the same one.
    /// </summary>
    public static bool SameRepository(string a, string b)
        => string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);

    private static string Plain(string url)
    {
        var address = url.Trim().Replace('\\', '/');
        var scheme = address.IndexOf("://", StringComparison.Ordinal);

        if (scheme >= 0)
        {
            var isLocal = address[..scheme].Equals("file", StringComparison.OrdinalIgnoreCase);
            address = address[(scheme + 3)..];
            if (isLocal)
            {
                // File addresses keep no host, so leading slashes are dropped to compare them with
                // plain paths.
                address = address.TrimStart('/');
            }
            else
            {
                var slash = address.IndexOf('/');
                var authority = slash < 0 ? address : address[..slash];
                authority = authority[(authority.LastIndexOf('@') + 1)..];
                var port = authority.IndexOf(':');
                authority = port >= 0 ? authority[..port] : authority;
                address = authority + (slash < 0 ? "" : address[slash..]);
            }
        }
        else
        {
            var colon = address.IndexOf(':');
            var slash = address.IndexOf('/');
            // A colon before any slash, and past the second character, is taken as the scp form;
            // "C:/src/repo" has its colon at 1 and stays a path.
            if (colon > 1 && (slash < 0 || colon < slash))
            {
                // git@github.com:owner/repo
                var authority = address[..colon];
                address = authority[(authority.LastIndexOf('@') + 1)..] + '/' + address[(colon + 1)..].TrimStart('/');
            }
        }

        address = address.TrimEnd('/');
        if (address.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            address = address[..^4];

        // Trimming again covers "repo/.git", which leaves a slash behind once ".git" is cut.
        return address.TrimEnd('/');
    }

    /// <summary>
    /// The repository's folder name, without any .git on the end.
    /// </summary>
    public static string ShortName(string url)
    {
        var trimmed = url.Trim().TrimEnd('/', '\\');
        // The last '/', '\\' or ':' ends the folder name, so "git@host:repo.git" gives "repo".
        var last = trimmed[(trimmed.LastIndexOfAny(['/', '\\', ':']) + 1)..];
        var name = last.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? last[..^4] : last;
        // When nothing follows the last separator, the whole trimmed address is used so the name
        // is never empty.
        return name.Length > 0 ? name : trimmed;
    }

    private async Task<(string Url, RepositoryCache? Cache, RepositoryProblem? Problem)> FetchOneAsync(string url, LocalDays period, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var shortName = ShortName(url);
        progress?.Report("Fetching " + shortName + "...");
        var cache = RepositoryCache.Load(_cacheDirectory, url);

        try
        {
            IReadOnlyList<Commit> commits;

            if (_gitHubToken != null && TryGitHub(url, out var owner, out var name))
                commits = await new GitHubReader(_http, _gitHubApi, _gitHubToken)
                    .ReadAsync(url, owner, name, period, cancellationToken);
            else
                commits = await _git.ReadAsync(url, period, cancellationToken);

            // A repository never fetched before gets a fresh cache here; one that fails is left
            // without a cache and so contributes no changes.
            cache ??= new RepositoryCache { Url = url };
            // The cache is saved before the result is returned, so a later Cached call sees this
            // fetch even if the caller stops reading.
            cache.Take(period.Start, period.End, commits, DateTimeOffset.UtcNow);
            cache.Save(_cacheDirectory);
            progress?.Report($"{shortName}: {commits.Count} {(commits.Count == 1 ? "change" : "changes")} in the period.");
            return (url, cache, null);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A FetchException message is kept as written; other messages lose a trailing period
            // because one is appended below, so "timed out." does not become "timed out..".
            var reason = error is FetchException ? error.Message : error.Message.TrimEnd('.');
            var stale = cache == null
                ? ""
                : cache.Covers(period.Start, period.End)
                    ? $" What was found when it was last fetched, {When(cache.FetchedAt, period.Zone)}, is shown."
                    : $" It was last fetched {When(cache.FetchedAt, period.Zone)}, but not for all of this period: what was found then is shown.";
            var problem = "It could not be fetched: " + reason + "." + stale;
            progress?.Report(shortName + ": " + problem);
            return (url, cache, new RepositoryProblem(url, problem));
        }
    }

    private static ChangeLog Assemble(LocalDays period, IReadOnlyList<(string Url, RepositoryCache? Cache, RepositoryProblem? Problem)> results)
    {
        // Equal timestamps are ordered by repository, then sha, so the list comes out the same
        // every time.
        var commits = results.Where(result => result.Cache != null)
            .SelectMany(result => result.Cache!.In(period))
            .OrderByDescending(commit => commit.When)
            .ThenBy(commit => commit.Repository, StringComparer.Ordinal)
            .ThenBy(commit => commit.Sha, StringComparer.Ordinal)
            .ToList();

        var problems = results.Where(result => result.Problem != null).Select(result => result.Problem!).ToList();

        // Caches whose FetchedAt is still default were never filled by a fetch and are left out of
        // the fetch times.
        var fetched = results.Where(result => result.Cache != null && result.Cache.FetchedAt != default)
            .ToDictionary(result => result.Url, result => result.Cache!.FetchedAt, StringComparer.Ordinal);

        return new ChangeLog(commits, problems, fetched);
    }

    private static LocalDays PeriodOf(DateOnly from, DateOnly to, TimeZoneInfo zone)
    {
        if (to < from)
            throw new ArgumentException($"The period ends ({to:yyyy-MM-dd}) before it begins ({from:yyyy-MM-dd}).", nameof(to));

        return new LocalDays(from, to, zone);
    }

    private static List<string> Distinct(IEnumerable<string> repositories)
        => repositories.Select(url => url.Trim()).Where(url => url.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    private static string When(DateTimeOffset when, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(when, zone).ToString("'on' MMMM d, yyyy 'at' HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
