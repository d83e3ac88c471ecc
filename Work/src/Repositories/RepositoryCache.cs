using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Work.Repositories;

/// <summary>
/// What one repository already knows about its own log: every commit read
/// from it, and the stretches of its timeline that have been read at all.
/// Remembering which stretches were read is what lets a changed period ask
/// git for only the part nothing has looked at.
/// </summary>
internal sealed class RepositoryCache
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>Where this repository is read from</summary>
    public string Url { get; set; } = "";

    /// <summary>
    /// Every sweep of the log, each a stretch of the timeline, oldest first
    /// and kept disjoint: overlapping sweeps merge, so two sweeps of the
    /// same stretch are still one entry. A commit is exhaustive only inside
    /// a stretch.
    /// </summary>
    public List<Stretch> Fetched { get; set; } = [];

    /// <summary>Every commit read from the log, each once</summary>
    public List<CachedCommit> Commits { get; set; } = [];

    /// <summary>When the last read of the log completed</summary>
    public DateTimeOffset FetchedAt { get; set; }

    /// <summary>
    /// The name of the file holding one URL's answers. The name is a digest
    /// of the URL, so a remote is never copied into a path.
    /// </summary>
    public static string Key(string url)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(url));

        // Sixteen hex characters keep the first eight bytes of the digest as the name.
        return Convert.ToHexStringLower(digest)[..16];
    }

    public static string PathOf(string directory, string url)
    {
        return Path.Combine(directory, Key(url) + ".json");
    }

    /// <summary>The cache for a URL, or nothing when there is none.</summary>
    public static RepositoryCache? Load(string directory, string url)
    {
        var path = PathOf(directory, url);

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var cache = JsonSerializer.Deserialize<RepositoryCache>(File.ReadAllText(path), Json);

            // A file whose stored URL differs from the one asked for counts as no cache, so two
            // URLs sharing a name never read each other's commits.
            return cache?.Url == url ? cache : null;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);

        var path = PathOf(directory, Url);
        var temporary = path + ".tmp";

        // Writing beside the target and moving over it means a reader sees either the old file or
        // the whole new one, never a half-written one.
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Records one read of the log over the whole of a stretch. Every commit
    /// in the stretch is the log's word: the held ones inside it are
    /// replaced, commits the log no longer holds there are dropped, and
    /// commits new to the log are added. The stretch becomes known; a sweep
    /// that overlaps another becomes one with it.
    /// </summary>
    /// <param name="start">First instant covered, inclusive</param>
    /// <param name="end">First instant not covered</param>
    /// <param name="found">What the log holds within the stretch</param>
    /// <param name="now">When the read completed</param>
    public void Take(
        DateTimeOffset start, DateTimeOffset end, IEnumerable<Commit> found, DateTimeOffset now
    )
    {
        // Held commits inside the stretch are dropped first, so a commit the log no longer has
        // there does not survive the sweep.
        Commits.RemoveAll(commit => commit.When >= start && commit.When < end);

        // Only commits inside the stretch are kept; anything the log returned outside it is
        // ignored.
        Commits.AddRange(
            found.Where(commit => commit.When >= start && commit.When < end)
                .Select(commit => new CachedCommit(
                    commit.Sha,
                    commit.Author,
                    commit.Email,
                    commit.When,
                    commit.Branches.ToList(),
                    commit.Subject,
                    commit.Body))
        );

        // Ties on time fall back to the sha, so equal instants keep one fixed order between saves.
        Commits.Sort((a, b) => a.When != b.When
            ? a.When.CompareTo(b.When)
            : string.CompareOrdinal(a.Sha, b.Sha));

        // Bounds go to UTC so stretches compare and merge the same whatever offset the caller
        // used.
        var swept = Fetched.Append(new Stretch(start.ToUniversalTime(), end.ToUniversalTime()))
            .OrderBy(stretch => stretch.From)
            .ToList();
        Fetched = [];

        foreach (var stretch in swept)
        {
            // A stretch starting exactly where the last ends also merges, since To is exclusive:
            // [1,3) and [3,5) become [1,5).
            if (Fetched.Count > 0 && stretch.From <= Fetched[^1].To)
            {
                Fetched[^1] = Fetched[^1] with
                {
                    To = stretch.To > Fetched[^1].To ? stretch.To : Fetched[^1].To,
                };

                continue;
            }

            Fetched.Add(stretch);
        }

        FetchedAt = now;
    }

    /// <summary>True when a sweep covers this whole stretch.</summary>
    public bool Covers(DateTimeOffset start, DateTimeOffset end)
    {
        // Two separate stretches that together span the range do not count; one stretch must hold
        // it all.
        return Fetched.Any(stretch => stretch.From <= start && stretch.To >= end);
    }

    /// <summary>The cached commits falling on counted days</summary>
    public IEnumerable<Commit> In(LocalDays period)
    {
        return Commits
            .Where(commit => period.Contains(commit.When))
            .Select(commit => new Commit(
                Url, commit.Sha, commit.Author, commit.Email,
                commit.When, commit.Branches, commit.Subject, commit.Body));
    }

    /// <summary>
    /// A stretch of the timeline the log has been read over, from From
    /// inclusive to To exclusive.
    /// </summary>
    internal sealed record Stretch(DateTimeOffset From, DateTimeOffset To);

    /// <summary>
    /// A commit as the cache holds it: everything the log says about it,
    /// and nothing tying it to the repository it was read from.
    /// </summary>
    internal sealed record CachedCommit(
        string Sha,
        string Author,
        string Email,
        DateTimeOffset When,
        List<string> Branches,
        string Subject,
        string Body
    );
}
