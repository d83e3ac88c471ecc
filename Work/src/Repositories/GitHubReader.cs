using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Work;

namespace Work.Repositories;

/// <summary>
/// Reads a repository's commits from the GitHub API: every commit each branch names, once however many branches
/// share it, and only when its author's timestamp falls inside the period asked for.
///
/// Comparisons against GitHub's text are ordinal, and dates sent to GitHub or read from it use the invariant
/// culture.
/// </summary>
/// <param name="http">The HTTP client, owned by the caller.</param>
/// <param name="api">GitHub's address, normally https://api.github.com, with its trailing slash.</param>
/// <param name="token">The token sent as a bearer credential, never shown.</param>
internal sealed class GitHubReader(HttpClient http, Uri api, string token)
{
	private readonly HttpClient http = http;
	private readonly Uri api = api;
	private readonly string token = token;

	/// <summary>
	/// One repository: the commits the token can name, read once however many branches share them and kept only
	/// when their author's timestamp falls inside the period.
	/// </summary>
	public async Task<IReadOnlyList<Commit>> ReadAsync(string url, string owner, string name, LocalDays period, CancellationToken cancellationToken)
	{
		string request = "repos/" + Uri.EscapeDataString(owner) + "/" + Uri.EscapeDataString(name) + "/";

		/* GitHub's answer to "every commit on a branch" is for one branch at a time, so the branches are named
		first and each is then walked for its own commits; a commit several branches carry is taken once, keyed by
		its sha. */
		List<string> names = [];
		await foreach (System.Text.Json.JsonElement item in this.PagesAsync(new Uri(this.api, request + "branches?per_page=100"), period.Zone, cancellationToken))
		{
			// Branches with a missing or empty name are skipped rather than requested as sha= with
			// nothing after it.
			if (item.TryGetProperty("name", out JsonElement property) && property.GetString() is string found && found.Length > 0)
			{
				names.Add(found);
			}
		}

		/* GitHub is asked for a range in UTC. Each end is widened a day so no commit written near either end is
		left out whatever the developer's zone; the period check below narrows it back exactly. */
		string since = period.Start.AddDays(-1).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		string until = period.End.AddDays(1).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

		Dictionary<string, (Commit Commit, SortedSet<string> Branches)> taken = new(StringComparer.Ordinal);
		foreach (string branch in names)
		{
			// The since and until values contain only digits, dashes, colons, T and Z, so they are
			// sent unescaped. The branch name is escaped because it may contain slashes or other
			// reserved characters.
			Uri page = new(this.api, request + "commits?sha=" + Uri.EscapeDataString(branch) + "&since=" + since + "&until=" + until + "&per_page=100");
			await foreach (System.Text.Json.JsonElement item in this.PagesAsync(page, period.Zone, cancellationToken))
			{
				/* A commit whose author is missing or carries no readable date is left out rather than counted
				as somebody's. */
				if (item.TryGetProperty("sha", out JsonElement hash) && hash.GetString() is string sha && sha.Length > 0
					&& item.TryGetProperty("commit", out JsonElement commit)
					&& commit.TryGetProperty("author", out JsonElement who) && who.ValueKind == JsonValueKind.Object
					&& who.TryGetProperty("date", out JsonElement stamp)
					&& DateTimeOffset.TryParse(stamp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset when)
					&& period.Contains(when))
				{
					// The first branch to name a sha builds the Commit, and later branches only
					// add their names. A commit's fields therefore come from whichever copy was
					// read first, and its branch set never holds the same name twice.
					if (!taken.TryGetValue(sha, out (Commit Commit, SortedSet<string> Branches) value))
					{
						(string Subject, string Body) text = Commit.SplitMessage(Text(commit, "message"));
						value = (new Commit(url, sha, Text(who, "name"), Text(who, "email"), when, [], text.Subject, text.Body), new SortedSet<string>(StringComparer.Ordinal));
						taken[sha] = value;
					}
					value.Branches.Add(branch);
				}
			}
		}

		// Each commit's branch list is copied from its SortedSet, so the names come out in ordinal
		// order whatever order the branches were walked in. The commits themselves come out in no
		// order this method promises.
		return [.. taken.Values.Select(entry => entry.Commit with { Branches = [.. entry.Branches] })];
	}

	/// <summary>
	/// Every JSON element of a paged answer. GitHub paginates and names the following page in its <c>Link</c>
	/// header, so "every commit on a branch" is not one request.
	/// </summary>
	private async IAsyncEnumerable<System.Text.Json.JsonElement> PagesAsync(Uri first, TimeZoneInfo zone, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		Uri? page = first;
		int pages = 0;
		while (page is not null)
		{
			// The count is checked before it is incremented, so pages 1 to 1000 are fetched and
			// the request for page 1001 throws.
			if (pages++ == 1_000)
			{
				/* A thousand pages is a hundred thousand commits on one branch; a bug in GitHub's answer must not be
				paid for in an unbounded number of requests. */
				throw new FetchException("GitHub kept naming another page; it was asked for 1000 and no more");
			}
			using HttpRequestMessage request = new(HttpMethod.Get, page);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.token);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
			request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
			request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Welradex-Work", "1"));
			HttpResponseMessage response;
			try
			{
				response = await this.http.SendAsync(request, cancellationToken);
			}
			catch (HttpRequestException wrong)
			{
				throw new FetchException("GitHub could not be reached: " + wrong.Message.TrimEnd('.'));
			}
			catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
			{
				throw new FetchException("GitHub did not answer in time");
			}
			using (response)
			{
				string text = await response.Content.ReadAsStringAsync(cancellationToken);
				if (!response.IsSuccessStatusCode)
				{
					throw new FetchException(Explain(response, text, zone));
				}
				JsonDocument document;
				try
				{
					document = JsonDocument.Parse(text);
				}
				catch (JsonException)
				{
					throw new FetchException("GitHub's answer could not be read");
				}
				using (document)
				{
					if (document.RootElement.ValueKind != JsonValueKind.Array)
					{
						throw new FetchException("GitHub's answer was not a list");
					}
					foreach (System.Text.Json.JsonElement item in document.RootElement.EnumerateArray())
					{
						// Each element is cloned because the JsonDocument is disposed when this
						// block ends. An uncloned element would be read from returned memory once
						// the caller resumed.
						yield return item.Clone();
					}
				}

				// The next address is read only after the whole page has been yielded. Stopping
				// the enumeration early therefore disposes the response and never requests another
				// page.
				page = NextPage(response);
			}
		}
	}

	/// <summary>
	/// The address the <c>Link</c> header names as "next", or null on the last page. GitHub writes
	/// <c>&lt;https://api.github.com/repositories/1/commits?page=2&gt;; rel="next", …</c>.
	/// </summary>
	internal static Uri? NextPage(HttpResponseMessage response)
	{
		if (!response.Headers.TryGetValues("Link", out IEnumerable<string>? lines))
		{
			return null;
		}
		foreach (string line in lines.SelectMany(value => value.Split(',')))
		{
			string[] parts = line.Split(';').Select(p => p.Trim()).ToArray();
			// Spaces are stripped before comparing, so rel = "next" and rel="next" both match. The
			// comparison ignores case.
			if (parts.Length > 1 && parts[0].StartsWith('<') && parts[0].EndsWith('>') && parts.Skip(1).Any(part => part.Replace(" ", "").Equals("rel=\"next\"", StringComparison.OrdinalIgnoreCase)))
			{
				string target = parts[0][1..^1];
				// An entry whose target is not an absolute address is skipped, and the search
				// continues with the other entries in the header.
				if (Uri.TryCreate(target, UriKind.Absolute, out Uri? next))
				{
					return next;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Names what GitHub answered. A 403 is a limit only when its headers say so; otherwise it is a repository a
	/// token cannot see, which is a different thing to tell the developer.
	/// </summary>
	private static string Explain(HttpResponseMessage response, string text, TimeZoneInfo zone)
	{
		int status = (int)response.StatusCode;
		if (status == 403 || status == 429)
		{
			DateTimeOffset? resets = null;
			// The window is treated as used up only when the remaining count reads exactly "0". A
			// 403 without that header and without Retry-After falls through to the refusal message
			// below. For example, a reset of 1700000000 seconds becomes that UTC instant and is
			// shown as HH:mm in the developer's zone.
			if (Header(response, "x-ratelimit-remaining") == "0" && long.TryParse(Header(response, "x-ratelimit-reset"), out long epoch))
			{
				resets = DateTimeOffset.FromUnixTimeSeconds(epoch);
			}
			else if (response.Headers.RetryAfter is RetryConditionHeaderValue wait)
			{
				// A Retry-After delta is counted from the local clock at the moment the message is
				// built. For example, a delta of 60 seconds shown at 14:05 reads as 14:06 in the
				// zone's time.
				resets = wait.Date ?? (wait.Delta is TimeSpan span ? DateTimeOffset.UtcNow + span : null);
			}
			if (resets is DateTimeOffset when)
			{
				return $"GitHub's rate limit was reached; try again after {TimeZoneInfo.ConvertTime(when, zone):HH:mm}";
			}
			// A 429 with no usable reset time still names the limit. A bare 403 goes on to be
			// described as a refused token.
			if (status == 429)
			{
				return "GitHub's rate limit was reached; try again later";
			}
		}
		string message = "";
		try
		{
			using JsonDocument document = JsonDocument.Parse(text);
			// A body that is not JSON, or not an object, leaves the message empty, so the status
			// text stands without a parenthesised detail.
			message = document.RootElement.ValueKind == JsonValueKind.Object ? Text(document.RootElement, "message").TrimEnd('.') : "";
		}
		catch (JsonException)
		{
		}
		return response.StatusCode switch
		{
			HttpStatusCode.Unauthorized => "GitHub refused the token (it may have expired or been revoked)",
			HttpStatusCode.Forbidden => "GitHub refused the token for this repository" + (message.Length > 0 ? " (" + message + ")" : ""),
			HttpStatusCode.NotFound => "not found on GitHub, or the token cannot see it",
			_ => "GitHub answered " + status + " " + response.ReasonPhrase + (message.Length > 0 ? " (" + message + ")" : ""),
		};
	}

	private static string? Header(HttpResponseMessage response, string name) => response.Headers.TryGetValues(name, out IEnumerable<string>? values) ? values.FirstOrDefault()?.Trim() : null;

	/// <summary>
	/// Returns an empty string whenever the property is absent or is not a JSON string, so callers
	/// never receive null.
	/// </summary>
	private static string Text(JsonElement element, string name) => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
