#pragma warning disable IDE0046 // these helpers are existing conditional or natural-language expressions; the copy would obscure rather than clarify
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Work.Repositories;

/// <summary>
/// Reads the commits of a period from every branch of a repository, through git.
///
/// A commit is identified by its SHA, so a commit found on several branches is listed once, with the
/// name of every branch it was found on.
///
/// Without a repositories folder the repository is kept as a bare clone without blobs in the cache folder
/// and fetched into; with one, the clone there that holds the address is fetched into, or a clone is made.
/// </summary>
internal sealed class GitReader
{
	private readonly string      git;
	private readonly string      cacheDirectory;
	private readonly string?     folder;
	private readonly HashSet<string> _cloning; // the absolute paths a clone is being made into

	/// <summary>
	/// How long a fetch, or a clone into the cache folder, may take before git is stopped.
	/// </summary>
	internal static TimeSpan FetchTimeout { get; set; } = TimeSpan.FromMinutes(5);

	/// <summary>
	/// How long a clone into the repositories folder may take before git is stopped: far longer than a fetch,
	/// since it transfers the whole history with its files.
	/// </summary>
	internal static TimeSpan CloneTimeout { get; set; } = TimeSpan.FromMinutes(20);

	private static readonly TimeSpan ReadTimeout = TimeSpan.FromMinutes(2);

	public GitReader(string git, string cacheDirectory, string? folder = null)
	{
		this.git            = git;
		this.cacheDirectory = cacheDirectory;
		this.folder         = folder;
		_cloning = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	}

	public async Task<IReadOnlyList<Commit>> ReadAsync(string url, LocalDays period, CancellationToken cancellationToken)
	{
		string[] repository;
		string   refPrefix;

		if (folder == null)
		{
			string mirror = await UpdateAsync(url, cancellationToken);
			// The cache copy is bare, so git is pointed at it with --git-dir rather than -C.
			repository = ["--git-dir", mirror];
			// The refspec set at clone time makes fetches write straight into refs/heads, so
			// branches are listed there.
			refPrefix  = "refs/heads/";
		}
		else
		{
			(repository, refPrefix) = await UpdateInFolderAsync(url, folder, cancellationToken);
		}

		var listed = await RunAsync([.. repository, "for-each-ref", "--format=%(refname)", refPrefix],
			null, ReadTimeout, cancellationToken);

		// --since only narrows what git walks, with a day to spare; each commit's author date is checked
		// against the period itself
		DateTimeOffset lower     = period.Start.AddDays(-1).ToUniversalTime();
		// The lower bound is written in UTC with an explicit +0000, so git reads it the same
		// whatever the machine's time zone or culture. For a period starting 2 March at 00:00 in
		// +02:00, the bound is 28 February 22:00 UTC.
		string         sinceText = lower.ToString("yyyy-MM-dd HH:mm:ss '+0000'", CultureInfo.InvariantCulture);

		// a commit reachable from several branches is listed once, with every branch it was found on
		var seen = new Dictionary<string, (Commit Commit, SortedSet<string> Branches)>(StringComparer.Ordinal);

		foreach (string reference in listed.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
		{
			// Every listed reference starts with refPrefix, as for-each-ref was given that prefix,
			// so cutting it off leaves the branch name.
			string branch = reference[refPrefix.Length..];
			// A remote's symbolic HEAD reference points at another branch, whose commits are
			// already read under that branch's own name.
			if (branch == "HEAD") continue;

			// %x00 separates fields and %x1e ends each commit, so a message body with newlines
			// stays whole; the encoding is pinned to UTF-8 to match how the output is read, and
			// the trailing "--" keeps a branch name from being taken as a path.
			string log = await RunAsync([.. repository, "-c", "i18n.logOutputEncoding=UTF-8", "log", "--no-show-signature", "--no-color", $"--since={sinceText}",
				"--format=%H%x00%an%x00%ae%x00%aI%x00%B%x1e", reference, "--"], null, ReadTimeout, cancellationToken);

			foreach (string entry in log.Split('\x1e'))
			{
				// Each record after the first starts with the newline git writes after %x1e, which
				// would otherwise stick to the SHA.
				string[] fields = entry.TrimStart('\n', '\r').Split('\0');
				// The piece after the last separator is empty or whitespace and has fewer than
				// five fields, so it is skipped here.
				if (fields.Length < 5) continue;

				if (!DateTimeOffset.TryParse(fields[3], CultureInfo.InvariantCulture, DateTimeStyles.None, out var authored)) continue;
				if (!period.Contains(authored)) continue;

				// The first branch a commit is found on supplies its fields; later branches only
				// add their names to the set.
				if (!seen.TryGetValue(fields[0], out var known))
				{
					var (title, body) = Commit.SplitMessage(fields[4]);
					known = (new Commit(url, fields[0], fields[1], fields[2], authored, [], title, body), new SortedSet<string>(StringComparer.Ordinal));
					seen[fields[0]] = known;
				}

				known.Branches.Add(branch);
			}
		}

		var commits = new List<Commit>();
		// Branch names come out in ordinal order, since each set is a SortedSet with ordinal
		// comparison.
		commits.AddRange(seen.Values.Select(entry => entry.Commit with { Branches = [.. entry.Branches] }));
		return commits;
	}

	/// <summary>
	/// The copy a repository is read from, created when needed and fetched into when already there.
	/// An unreachable repository says so, and leaves any copy of it fetched earlier in place.
	/// </summary>
	private async Task<string> UpdateAsync(string url, CancellationToken cancellationToken)
	{
		string mirror = Path.Combine(cacheDirectory, RepositoryCache.Key(url) + ".git");
		Directory.CreateDirectory(cacheDirectory);

		if (Directory.Exists(mirror))
		{
			await RunAsync(["--git-dir", mirror, "fetch", "--prune", "--no-tags", "--quiet", "origin"],
				null, FetchTimeout, cancellationToken);
			return mirror;
		}

		await CloneAsync(["--bare", "--filter=blob:none", "--no-tags"], url, mirror,
			"the cache folder", FetchTimeout,
			partial => RunAsync(["--git-dir", partial, "config", "remote.origin.fetch", "+refs/heads/*:refs/heads/*"], null, ReadTimeout, cancellationToken),
			cancellationToken);

		return mirror;
	}

	/// <summary>
	/// The clone in the repositories folder whose remotes hold this address, fetched into under that remote's
	/// name; otherwise a new clone made there. When the repository's name is already taken in the folder, the
	/// new clone's name carries the start of the address's key as well.
	/// </summary>
	private async Task<(string[] Repository, string RefPrefix)> UpdateInFolderAsync(string url, string folder, CancellationToken cancellationToken)
	{
		if (Find(folder, url) is var (path, remote))
		{
			// Fetching into refs/remotes under the matched remote's name, with an explicit
			// refspec, works whatever fetch settings that clone has and leaves its local branches
			// untouched.
			await RunAsync(["-C", path, "fetch", "--prune", "--no-tags", "--quiet", remote, $"+refs/heads/*:refs/remotes/{remote}/*"],
				null, FetchTimeout, cancellationToken);
			return (["-C", path], $"refs/remotes/{remote}/");
		}

		try { Directory.CreateDirectory(folder); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new FetchException($"the repositories folder {folder} could not be made: {exception.Message.TrimEnd('.')}");
		}

		// the repository's short name, made fit for a file name; the address's key when nothing is left of it
		string name   = string.Concat(RepositoryLog.ShortName(url).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
		if (name.Length == 0) name = RepositoryCache.Key(url);

		string target;

		lock (_cloning) // two workers may clone at once, into names that may coincide
		{
			target = Path.Combine(folder, name);
			if (Directory.Exists(target) || File.Exists(target) || _cloning.Contains(target))
			{
				// The first eight characters of the key separate two repositories whose short
				// names coincide.
				target = Path.Combine(folder, $"{name}-{RepositoryCache.Key(url)[..8]}");
			}

			// Fails only when the suffixed name is also being cloned, which means the same address
			// is being cloned by another worker.
			if (!_cloning.Add(target))
			{
				throw new FetchException("it is being cloned into the repositories folder already");
			}
		}

		try
		{
			await CloneAsync([], url, target, "the repositories folder", CloneTimeout, null, cancellationToken);
		}
		finally
		{
			lock (_cloning)
			{
				_cloning.Remove(target);
			}
		}

		// A new clone has only the remote named origin.
		return (["-C", target], "refs/remotes/origin/");
	}

	/// <summary>
	/// Clones into a directory beside the target and moves it into place only once it is cloned and
	/// <paramref name="then"/> has set it up, so the target never holds a clone half made.
	/// Whatever an earlier clone left beside the target is deleted first, and the partial directory
	/// is deleted at the end in any case.
	/// </summary>
	private async Task CloneAsync(IReadOnlyList<string> options, string url, string target, string where, TimeSpan timeout, Func<string, Task>? then, CancellationToken cancellationToken)
	{
		// Names ending in .tmp are skipped by Find, so a partial clone is never taken for a
		// finished one.
		string partial = target + ".tmp";

		try
		{
			DeleteTree(partial);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new FetchException($"what an earlier clone left in {where} could not be deleted: {exception.Message.TrimEnd('.')}");
		}

		try
		{
			// The parent directory as working directory keeps git from seeing whatever repository
			// the process itself is run in.
			await RunAsync(["clone", .. options, "--quiet", "--", url, partial], Path.GetDirectoryName(target), timeout, cancellationToken);

			if (then != null) await then(partial);

			Directory.Move(partial, target);
		}
		finally
		{
			try
			{
				// A failure to clean up is swallowed so it does not hide the failure of the clone
				// itself; what is left is deleted at the next attempt.
				DeleteTree(partial);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}
		}
	}

	/// <summary>
	/// The folder under <paramref name="folder"/> one of whose remotes holds <paramref name="url"/>, with the
	/// name of that remote, origin when it is one of them. A folder named like the repository is looked at
	/// first; partial clones, whose names end in .tmp, are skipped.
	/// </summary>
	internal static (string Path, string Remote)? Find(string folder, string url)
	{
		string[] candidates;
		try { candidates = Directory.Exists(folder) ? Directory.GetDirectories(folder) : []; }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new FetchException($"the repositories folder {folder} could not be read: {exception.Message.TrimEnd('.')}");
		}

		string name = RepositoryLog.ShortName(url);

		foreach (string path in candidates
			.Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
			.OrderBy(path =>
			{
				string own = Path.GetFileName(path);
				return own.Equals(name, StringComparison.OrdinalIgnoreCase) || own.Equals(name + ".git", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
			}))
		{
			var matching = Remotes(path)
				.Where(remote => RepositoryLog.SameRepository(remote.Url, url))
				.Select(remote => remote.Name)
				.ToList();

			// origin is preferred when several remotes hold the address
			if (matching.Count > 0)
			{
				return (path, matching.Contains("origin") ? "origin" : matching[0]);
			}
		}

		return null;
	}

	/// <summary>
	/// Each remote's name and url as the repository's config file spells them: the [remote "NAME"] sections
	/// and their url lines, with quotes, escapes and trailing comments handled. None when there is no
	/// repository or its config can't be read.
	/// </summary>
	internal static IEnumerable<(string Name, string Url)> Remotes(string repository)
	{
		static string ConfigValue(string text)
		{
			var value   = new StringBuilder();
			bool quoted = false;

			for (int ch = 0; ch < text.Length; ch++)
			{
				char character = text[ch];

				// A backslash at the very end has nothing to escape and is kept as it is.
				if (character == '\\' && ch + 1 < text.Length)
				{
					char escaped = text[++ch];
					value.Append(escaped switch { 'n' => '\n', 't' => '\t', 'b' => '\b', _ => escaped });
				}
				else if (character == '"')
				{
					quoted = !quoted;
				}
				else if (!quoted && character is '#' or ';')
				{
					break;
				}
				else
				{
					value.Append(character);
				}
			}

			return value.ToString().Trim();
		}

		string? config = GitConfig(repository);
		if (config == null) return [];

		string[] lines;
		try { lines = File.ReadAllLines(config); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return [];
		}

		var remotes = new List<(string Name, string Url)>();
		string? name = null;

		foreach (string text in lines)
		{
			string line = text.Trim();

			if (line.StartsWith('['))
			{
				string heading = line.TrimEnd(']').TrimStart('[').Trim();
				int    quote   = heading.StartsWith("remote ", StringComparison.OrdinalIgnoreCase) && heading.EndsWith('"')
					? heading.IndexOf('"') : -1;
				// Any other section, or a remote heading with no name between its quotes, sets the
				// name to null so its url lines are ignored.
				name = quote > 0 && quote < heading.Length - 1 ? heading[(quote + 1)..^1] : null;
				continue;
			}

			int equals = line.IndexOf('=');
			if (name == null || equals < 0 || !line[..equals].Trim().Equals("url", StringComparison.OrdinalIgnoreCase)) continue;

			string url = ConfigValue(line[(equals + 1)..]);
			if (url.Length > 0) remotes.Add((name, url));
		}

		return remotes;
	}

	/// <summary>
	/// The config file of the repository at a path: in its .git folder, in the path itself when it is a bare
	/// repository, or where a .git file points; for a linked worktree, the common directory's config.
	/// </summary>
	internal static string? GitConfig(string path)
	{
		string admin      = Path.Combine(path, ".git");
		string? directory = Directory.Exists(admin) ? admin
			: File.Exists(Path.Combine(path, "HEAD")) && Directory.Exists(Path.Combine(path, "objects")) ? path : null;

		if (directory == null && File.Exists(admin))
		{
			try
			{
				string link = File.ReadLines(admin).FirstOrDefault() ?? "";
				directory = link.StartsWith("gitdir:", StringComparison.Ordinal)
					? Path.GetFullPath(link["gitdir:".Length..].Trim(), path) : null;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
			{
				return null;
			}
		}

		if (directory == null) return null;

		string common = Path.Combine(directory, "commondir");
		// commondir may be relative, so it is resolved against the worktree's git directory; a
		// blank first line resolves to that directory itself.
		try { if (File.Exists(common)) directory = Path.GetFullPath(File.ReadLines(common).FirstOrDefault()?.Trim() ?? ".", directory); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return null;
		}
			
		string config = Path.Combine(directory, "config");

		return File.Exists(config) ? config : null;
	}

	/// <summary>
	/// The standard output of one git run, a run that outlasts its timeout stopped - and given its failure - and one that exits non-zero explained.
	/// </summary>
	internal async Task<string> RunAsync(IReadOnlyList<string> arguments, string? directory, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var info = new ProcessStartInfo(git)
		{
			RedirectStandardInput  = true, // none of git's own prompts wait for an answer that would never come
			RedirectStandardOutput = true,
			RedirectStandardError  = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding  = Encoding.UTF8,
			UseShellExecute        = false,
			CreateNoWindow         = true
		};

		if (directory != null) info.WorkingDirectory = directory;
		foreach (string argument in arguments) info.ArgumentList.Add(argument);

		// no prompt of git's or its credential helper's own, for a password or otherwise; never a lazy fetch of
		// a partial clone's own promised objects; no inherited GIT_DIR or the like points git elsewhere
		info.Environment["GIT_TERMINAL_PROMPT"] = "0";
		info.Environment["GCM_INTERACTIVE"]     = "never";
		info.Environment["GIT_NO_LAZY_FETCH"]   = "1";
		// The cast makes the collection expression an array to loop over.
		foreach (string variable in (string[]) ["GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES"])
			info.Environment.Remove(variable);

		Process process;
		try { process = Process.Start(info) ?? throw new FetchException($"git is not installed, or not on the PATH ({git} could not be started)"); }
		catch (Win32Exception exception)
		{
			// The message is made afresh from the native code, so it names the system error alone
			// and not the exception's own wording.
			throw new FetchException($"git is not installed, or not on the PATH ({git}: {new Win32Exception(exception.NativeErrorCode).Message.TrimEnd('.').ToLowerInvariant()})");
		}

		using (process)
		{
			// Input is closed at once, so anything waiting to read from it gets end of input
			// rather than hanging.
			process.StandardInput.Close();
			var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None); // read to the end even on cancellation, so the process never blocks on a full pipe
			var error  = process.StandardError.ReadToEndAsync(CancellationToken.None);

			using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			limit.CancelAfter(timeout);

			try { await process.WaitForExitAsync(limit.Token); }
			catch (OperationCanceledException)
			{
				try { process.Kill(entireProcessTree: true); }
				catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
				// A cancellation from the caller is raised as such; only the timeout becomes a
				// FetchException.
				cancellationToken.ThrowIfCancellationRequested();
				throw new FetchException($"git took longer than {timeout.TotalMinutes:0} minutes and was stopped");
			}

			// Output is awaited only after exit; after a kill the reads still run to the end,
			// since they ignore cancellation.
			string result = await output;

			if (process.ExitCode != 0) throw new FetchException(Explain(await error, process.ExitCode));

			return result;
		}
	}

	/// <summary>
	/// git's failure in one line: the first fatal: or error: line, or the line before it when that one explains
	/// a "Could not read from remote repository"; otherwise the last line. Warnings are left out.
	/// </summary>
	internal static string Explain(string error, int exitCode)
	{
		static bool Marked(string line) => line.StartsWith("fatal:", StringComparison.Ordinal) || line.StartsWith("error:", StringComparison.Ordinal);

		var lines = error.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Where(line => !line.StartsWith("warning:", StringComparison.Ordinal)).ToList();
		int index = lines.FindIndex(Marked);
		// "Could not read from remote repository" is general, so an unmarked line before it, which
		// usually names the cause, is shown instead.
		if (index > 0 && lines[index].Contains("Could not read from remote repository", StringComparison.Ordinal) && !Marked(lines[index - 1])) index--;
		string? message = index >= 0 ? lines[index] : lines.LastOrDefault();
		if (message == null) return $"git stopped with exit code {exitCode}";
		// The fatal: or error: prefix is cut off and the trailing full stop dropped, so the
		// message reads as one clause.
		return $"git said: {(Marked(message) ? message[(message.IndexOf(':') + 1)..] : message).Trim().TrimEnd('.')}";
	}

	/// <summary>
	/// Deletes a directory tree, clearing file attributes first: git writes some of its files read-only,
	/// which a plain recursive delete fails on.
	/// </summary>
	internal static void DeleteTree(string path)
	{
		if (!Directory.Exists(path)) return;

		// Attributes are cleared on every file first, since the recursive delete fails on
		// read-only ones.
		foreach (string item in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
			File.SetAttributes(item, FileAttributes.Normal);

		Directory.Delete(path, true);
	}
}

/// <summary>
/// Why reading a repository failed, in words for a person.
/// </summary>
internal sealed class FetchException(string reason) : Exception(reason);
