/*
 * Builds a throwaway git repository in a temporary folder and checks RepositoryLog against it
 * twice: once read as a local path, and once through a local GitHub API server that returns one
 * item a page. The constructor makes empty commits with fixed author dates: two fall outside
 * March's period, and one sits on a second branch with a different author. Each test reads the
 * period and checks the subjects, branches and problems, mostly through AssertMarch. Dispose
 * clears the read-only flags git leaves, then deletes the whole root, including the cache folder
 * the logs write into.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Work.Repositories;
using Work.Time;

namespace Work.Tests;

/// <summary>
/// A period's changes through RepositoryLog, from a repository made with git: main and feature share "Shared",
/// "Old" and "Later" fall outside the period.
/// </summary>
public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// Monday 4 to Sunday 10 March 2024: the commits of the 5th, 6th and 7th fall inside it, while
    /// those of 20 February and 20 March fall outside.
    /// </summary>
    private static readonly Period March = new(new DateOnly(2024, 3, 4), new DateOnly(2024, 3, 10));
    /// <summary>
    /// A new GUID for each instance, and xunit makes an instance per test, so every test gets its
    /// own repository and cache.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "work-repositories-" + Guid.NewGuid().ToString("N"));
    private readonly string _repository;

    public RepositoryTests()
    {
        // The two levels under the root match the owner and name in the GitHub address the paging
        // test asks for.
        _repository = Path.Combine(_root, "acme", "tool");
        Directory.CreateDirectory(_repository);
        // The first branch is named outright, so "main" does not depend on the machine's git
        // default.
        Git(null, "init", "-q", "-b", "main");
        Git(null, "config", "user.name", "Alice A");
        Git(null, "config", "user.email", "alice@example.org");
        Commit("2024-02-20T12:00:00Z", "Old");
        Commit("2024-03-05T12:00:00Z", "Shared");
        // Feature branches off after Shared, so Shared is reachable from both branches and Feature
        // only from feature. Main and Later go onto main after switching back.
        Git(null, "checkout", "-q", "-b", "feature");
        Commit("2024-03-06T12:00:00Z", "Feature", author: "Bob B <bob@example.org>");
        Git(null, "checkout", "-q", "main");
        Commit("2024-03-07T12:00:00Z", "Main");
        Commit("2024-03-20T12:00:00Z", "Later");
    }

    [Fact]
    public async Task LocalRepository_GivesThePeriodsChangesOnceWithEveryBranch()
    {
        var log = new RepositoryLog(Path.Combine(_root, "cache"));

        // The missing folder must become one problem in the result rather than an exception, while
        // the real repository still gives its changes.
        var changes = await log.FetchChangesAsync(March, [_repository, Path.Combine(_root, "none")], keepFetched: true, CancellationToken.None);

        AssertMarch(changes);
        Assert.StartsWith("It could not be fetched: git said:", Assert.Single(changes.Problems).Message);
    }

    [Fact]
    public async Task GitHub_GivesTheSameChangesThroughItsPages()
    {
        // Port 0 lets the operating system pick a free port, which is read and released so the
        // GitHub server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // One item a page, so every answer names its next page.
        using var server = GitHubApi.Server.Start(port, _root, "secret", pageSize: 1);
        var log = new RepositoryLog(Path.Combine(_root, "cache"), "secret", gitHubApi: new Uri($"http://127.0.0.1:{port}"));

        var changes = await log.FetchChangesAsync(March, ["https://github.com/acme/tool", "git@github.com:acme/none.git"], keepFetched: true, CancellationToken.None);

        AssertMarch(changes);
        Assert.Equal("It could not be fetched: not found on GitHub, or the token cannot see it.", Assert.Single(changes.Problems).Message);
    }

    [Fact]
    public async Task TheAuthorsDateDecides_NotTheCommitters()
    {
        Commit("2024-03-08T12:00:00Z", "Rebased after the period", committed: "2024-03-25T12:00:00Z");
        Commit("2024-02-25T12:00:00Z", "Written before the period", committed: "2024-03-08T12:00:00Z");

        var changes = await new RepositoryLog(Path.Combine(_root, "cache")).FetchChangesAsync(March, [_repository], keepFetched: true, CancellationToken.None);

        // Only the author date counts. The commit authored 8 March but committed 25 March is in;
        // the one authored 25 February but committed 8 March is out. Order is newest first by
        // author date.
        Assert.Equal(["Rebased after the period", "Main", "Feature", "Shared"], changes.Commits.Select(commit => commit.Subject));
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 0)]
    public async Task ACancelIsNoticedBetweenRepositories(bool keepFetched, int kept)
    {
        using var cancel = new CancellationTokenSource();
        var log = new RepositoryLog(Path.Combine(_root, "cache"));
        // The same repository named twice, as a path and as a file URL, so the log treats it as
        // two repositories.
        string[] both = [_repository, "file://" + _repository];

        // Cancelled as the first repository's fetch begins: kept, it runs to its end; otherwise it stops too.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => log.FetchChangesAsync(March, both, keepFetched, cancel.Token, new Step(cancel.Cancel)));

        // Cached reads only what the cache holds. When fetches are kept, the first repository's
        // three March commits are there and only the second says "Not fetched yet"; otherwise both
        // do and no commits are cached.
        var cached = log.Cached(both, March.Start, March.End, TimeZoneInfo.Local);
        Assert.Equal(kept, cached.Commits.Count);
        Assert.Equal(keepFetched ? 1 : 2, cached.Problems.Count(problem => problem.Message == "Not fetched yet."));
    }

    public void Dispose()
    {
        // git writes its objects read-only.
        foreach (string file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_root, true);
    }

    private static void AssertMarch(ChangeLog changes)
    {
        // Each commit appears once, listing every branch that reaches it.
        Assert.Equal(["Main: main", "Feature: feature", "Shared: feature, main"], changes.Commits.Select(commit => $"{commit.Subject}: {string.Join(", ", commit.Branches)}"));
        // Index 1 is Feature, the only commit made with the second author.
        Assert.Equal(("Bob B", "bob@example.org"), (changes.Commits[1].Author, changes.Commits[1].Email));
    }

    private void Commit(string authored, string subject, string? committed = null, string author = "Alice A <alice@example.org>")
        => Git(new() { ["GIT_AUTHOR_DATE"] = authored, ["GIT_COMMITTER_DATE"] = committed ?? authored },
            "commit", "-q", "--allow-empty", "-m", subject, "--author", author);

    private void Git(Dictionary<string, string>? environment, params string[] arguments)
    {
        // Each argument is wrapped in double quotes so subjects and author strings with spaces
        // stay single arguments.
        var info = new ProcessStartInfo("git", string.Join(" ", arguments.Select(argument => "\"" + argument + "\"")))
        {
            WorkingDirectory = _repository, UseShellExecute = false, RedirectStandardError = true,
        };
        foreach (var variable in environment ?? []) info.EnvironmentVariables[variable.Key] = variable.Value;
        using var git = Process.Start(info)!;
        // The error stream is read to its end before waiting, so git cannot block on a full pipe.
        string error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        // A non-zero exit fails the test with git's error text as the message.
        Assert.True(git.ExitCode == 0, error);
    }

    /// <summary>
    /// The reported text is ignored; the action runs on every report.
    /// </summary>
    private sealed class Step(Action report) : IProgress<string>
    {
        public void Report(string value) => report();
    }
}
