// Stands in for GitHub's REST API: the branches and commits routes GitHubReader asks for, read from local git repositories with git.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GitHubApi;

/// <summary>
/// GET /repos/{owner}/{repo}/branches and /repos/{owner}/{repo}/commits?sha=&amp;since=&amp;until=, paged by per_page and
/// page with a Link header naming the next page, for the repository at ROOT/owner/repo (or repo.git).
/// </summary>
public static class Server
{
    public static void Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is int at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        string root = Option("--root", "");
        int port = int.TryParse(Option("--port", "8123"), out int number) ? number : 0;
        if (root.Length == 0 || port == 0)
        {
            Console.Error.WriteLine("GitHubApi --root FOLDER [--port 8123] [--token TOKEN] [--page-size 100]");
            Environment.Exit(2);
        }
        using var listener = Start(port, root, Option("--token", ""), int.Parse(Option("--page-size", "100")));
        Console.WriteLine($"Answering as https://api.github.com/ on http://127.0.0.1:{port}/ for the repositories under {Path.GetFullPath(root)}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Answers on 127.0.0.1:port until the listener is closed. A blank token takes any bearer token; pages hold at
    /// most pageSize items, as GitHub's hold at most 100.
    /// </summary>
    public static HttpListener Start(int port, string root, string token = "", int pageSize = 100)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                _ = Task.Run(() => Answer(context, root, token, pageSize));
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string root, string token, int pageSize)
    {
        var request = context.Request;
        var response = context.Response;
        (int Status, object Body) answer;
        try
        {
            string[] path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string folder = path.Length == 4 ? Path.Combine(root, path[1], path[2]) : "";
            if (!Directory.Exists(folder)) folder += ".git";
            string authorization = request.Headers["Authorization"] ?? "";
            // Here every request needs a Bearer header or it gets 401, and with a blank token any
            // bearer passes. GitHub answers anonymous requests for public repositories and rejects
            // an unknown token with 401.
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || token.Length > 0 && authorization != "Bearer " + token)
                answer = (401, new { message = "Bad credentials" });
            else if (request.HttpMethod != "GET" || path.Length != 4 || path[0] != "repos" || path.Skip(1).Take(2).Any(part => part is "" or "." or "..")
                     || path[3] is not ("branches" or "commits") || !Directory.Exists(folder))
                answer = (404, new { message = "Not Found" });
            else
            {
                var query = request.QueryString;
                int perPage = Math.Clamp(int.TryParse(query["per_page"], out int asked) ? asked : 30, 1, pageSize);
                int page = Math.Max(int.TryParse(query["page"], out int number) ? number : 1, 1);
                var items = path[3] == "branches" ? Branches(folder, perPage, page) : Commits(folder, query["sha"], query["since"], query["until"], perPage, page);
                if (items.Count > perPage)
                {
                    // One item more than a page was read, so a next page exists; its address keeps the other parameters.
                    items.RemoveAt(perPage);
                    string others = string.Join("&", request.Url.Query.TrimStart('?').Split('&').Where(part => part.Length > 0 && !part.StartsWith("page=", StringComparison.Ordinal)));
                    // Only rel="next" is given, while GitHub's Link header also names other pages
                    // such as rel="last".
                    response.AddHeader("Link", $"<{request.Url.GetLeftPart(UriPartial.Path)}?{others}{(others.Length > 0 ? "&" : "")}page={page + 1}>; rel=\"next\"");
                }
                answer = (200, items);
            }
        }
        catch (ArgumentException wrong)
        {
            answer = (422, new { message = wrong.Message });
        }
        catch (Exception wrong)
        {
            // git refuses a sha or branch it cannot find, as GitHub does with a 404.
            answer = (404, new { message = wrong.Message });
        }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer.Body);
        response.StatusCode = answer.Status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    /// <summary>
    /// protected is always false here and commit holds only sha, while GitHub reports a branch's
    /// real protection and gives the commit a url too.
    /// </summary>
    private static List<object> Branches(string folder, int perPage, int page)
        => Git(folder, "for-each-ref", "--format=%(refname:short)%00%(objectname)", "refs/heads/")
            .Split('\n').Where(line => line.Length > 0).Skip((page - 1) * perPage).Take(perPage + 1)
            .Select(line => line.Split('\0')).Select(part => (object)new { name = part[0], commit = new { sha = part[1] }, @protected = false }).ToList();

    private static List<object> Commits(string folder, string? sha, string? since, string? until, int perPage, int page)
    {
        List<string> arguments = ["log", "--format=%H%x00%an%x00%ae%x00%aI%x00%cn%x00%ce%x00%cI%x00%P%x00%B%x1e", $"--skip={(page - 1) * perPage}", $"--max-count={perPage + 1}"];
        if (since != null) arguments.Add("--since=" + Instant(since, "since"));
        if (until != null) arguments.Add("--until=" + Instant(until, "until"));
        arguments.AddRange(["--end-of-options", string.IsNullOrEmpty(sha) ? "HEAD" : sha!, "--"]);
        string log;
        try { log = Git(folder, [.. arguments]); }
        catch (InvalidOperationException) { throw new InvalidOperationException($"No commit found for SHA: {sha}"); }
        // Each commit carries only sha, author, committer, message and parents. GitHub's also hold
        // fields such as url, html_url, the tree and the linked user accounts.
        return log.Split('\x1e').Select(entry => entry.TrimStart('\n').Split('\0')).Where(field => field.Length == 9).Select(field => (object)new
        {
            sha = field[0],
            commit = new
            {
                author = new { name = field[1], email = field[2], date = Utc(field[3]) },
                committer = new { name = field[4], email = field[5], date = Utc(field[6]) },
                message = field[8].TrimEnd('\n'),
            },
            parents = field[7].Split([' '], StringSplitOptions.RemoveEmptyEntries).Select(parent => new { sha = parent }),
        }).ToList();
    }

    // GitHub takes ISO 8601 instants; git is given them in UTC in a form it reads whatever its zone.
    private static string Instant(string text, string name)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss '+0000'", CultureInfo.InvariantCulture)
            : throw new ArgumentException($"Invalid value for '{name}': {text}");

    private static string Utc(string iso) => DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string Git(string folder, params string[] arguments)
    {
        var info = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
        info.ArgumentList.Add("-C");
        info.ArgumentList.Add(folder);
        foreach (string argument in arguments) info.ArgumentList.Add(argument);
        using var git = Process.Start(info)!;
        var error = git.StandardError.ReadToEndAsync();
        string output = git.StandardOutput.ReadToEnd();
        git.WaitForExit();
        return git.ExitCode == 0 ? output : throw new InvalidOperationException(error.Result.Trim());
    }
}
