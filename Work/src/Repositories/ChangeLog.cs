using System.Globalization;
using System.Text;

namespace Work.Repositories;

/// <summary>
/// One commit in a repository, as it arrived: the author and the time are the
/// ones Git recorded, not ours.
/// </summary>
public sealed record Commit(
    string Repository, string Sha, string Author, string Email,
    DateTimeOffset When, IReadOnlyList<string> Branches, string Subject, string Body)
{
    /// <summary>
    /// Splits a full commit message into its subject — its first line — and what
    /// follows. A message written over several lines should not be read back as
    /// one run-on sentence.
    /// </summary>
    internal static (string Subject, string Body) SplitMessage(string message)
    {
        // Turns Windows and lone carriage-return line endings into plain newlines first, so the
        // split below sees each line once.
        var lines = message.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // The subject is the first line with any text, so leading blank lines never give an empty
        // subject.
        var first = Array.FindIndex(lines, line => line.Trim().Length > 0);
        // A message that is empty or only whitespace gives an empty subject and body.
        if (first < 0) return ("", "");

        // Trailing spaces go from each body line, and blank lines at either end are dropped; blank
        // lines inside the body stay.
        var rest = string.Join("\n", lines.Skip(first + 1).Select(line => line.TrimEnd())).Trim('\n');
        return (lines[first].Trim(), rest);
    }
}

/// <summary>A repository we could not get the log from — an ordinary outcome, not a failure.</summary>
public sealed record RepositoryProblem(string Repository, string Message);

/// <summary>
/// What changed across the watched repositories, in the window asked for.
/// </summary>
public sealed record ChangeLog(
    IReadOnlyList<Commit> Commits,
    IReadOnlyList<RepositoryProblem> Problems,
    IReadOnlyDictionary<string, DateTimeOffset> FetchedAt)
{
    /// <summary>The commits, one group per day, oldest day first — in the timezone asked for.</summary>
    public IReadOnlyList<(DateOnly Day, IReadOnlyList<Commit> Commits)> ByDay(TimeZoneInfo zone) =>
        Commits.GroupBy(commit => LocalDay(commit.When, zone))
            .OrderBy(day => day.Key)
            .Select(day => (Day: day.Key,
                Commits: (IReadOnlyList<Commit>)day.OrderBy(commit => commit.When)
                    .ThenBy(commit => commit.Repository, StringComparer.Ordinal)
                    .ThenBy(commit => commit.Sha, StringComparer.Ordinal).ToList()))
            .ToList();

    /// <summary>
    /// The window as plain text, for reading aloud or pasting into a summary: the
    /// day, then each commit's repository in square brackets, its branches in
    /// parentheses, its subject, and — indented under it — whatever the message
    /// said more than that first line.
    /// </summary>
    public string ToText(TimeZoneInfo zone)
    {
        var text = new StringBuilder();
        foreach (var (day, commits) in ByDay(zone))
        {
            // Puts one blank line between days, but none before the first.
            if (text.Length > 0) text.Append('\n');
            text.Append(day.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture)).Append('\n');
            foreach (var commit in commits)
            {
                text.Append("- [").Append(RepositoryLog.ShortName(commit.Repository)).Append("] ");
                if (commit.Branches.Count > 0)
                    text.Append('(').Append(string.Join(", ", commit.Branches)).Append(") ");
                text.Append(commit.Subject).Append('\n');
                // An empty body adds no lines. A blank line inside the body is written empty,
                // without the four-space indent.
                foreach (var line in commit.Body.Length > 0 ? commit.Body.Split('\n') : [])
                    text.Append(line.Length > 0 ? "    " + line : "").Append('\n');
            }
        }

        // This depends on the commits alone, so a window with problems but no commits shows both
        // this line and the problems.
        if (Commits.Count == 0) text.Append("No changes were found.\n");
        if (Problems.Count > 0)
        {
            text.Append("\nProblems:\n");
            foreach (var problem in Problems)
                text.Append("- [").Append(RepositoryLog.ShortName(problem.Repository)).Append("] ")
                    .Append(problem.Message).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// The day is taken after converting into the zone. For example, 23:30 at -05:00 is 04:30 UTC,
    /// and falls on the earlier local day.
    /// </summary>
    internal static DateOnly LocalDay(DateTimeOffset when, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(when, zone).DateTime);
}
