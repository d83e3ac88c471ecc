// Stands in for the licence vendor's library Welradex.Licensing: the verifier, the (always refusing) licence server,
// the check state and schedule, the activation record, release versions and legal texts.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welradex.Licensing;

/// <summary>A refusal or failure of the licence server, with its machine-readable <see cref="Code"/>.</summary>
public sealed class LicenseException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>What a signed licence says.</summary>
public sealed record SignedLicense(string Product, long LicenseId, long ActivationId, string Tier, DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt, JsonElement Features, DateTimeOffset IssuedAt, string MachineFingerprint,
    string? Licensee = null, DateTimeOffset? UpdatesUntil = null);

/// <summary>
/// A licence blob as the server sends it: <c>{"license": {...}, "signature": "..."}</c>, the licence's fields in
/// snake_case.
/// </summary>
public static class LicenseBlob
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>
    /// Checks a blob for the product, this machine (when <paramref name="machineFingerprint"/> is given) and the
    /// time, then its signature. The vendor's public key is not part of this build, so no signature checks out:
    /// the result is always false, with the first thing wrong in <paramref name="reason"/> ("unreadable",
    /// "wrong_product", "wrong_machine", "expired", else "bad_signature").
    /// </summary>
    public static bool TryVerify(string blobJson, string product, bool acceptExpired, string? machineFingerprint,
        DateTimeOffset now, out SignedLicense signed, out string? reason, TimeSpan? clockSkew = null)
    {
        // Null when false, as callers only read it after a true.
        signed = null!;
        Blob? blob;
        try
        {
            blob = JsonSerializer.Deserialize<Blob>(blobJson, Json);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            blob = null;
        }
        if (blob?.License is not { } license)
        {
            reason = "unreadable";
            return false;
        }
        reason = license.Product != product ? "wrong_product"
            : machineFingerprint is not null && !string.Equals(license.MachineFingerprint, machineFingerprint, StringComparison.OrdinalIgnoreCase) ? "wrong_machine"
            : !acceptExpired && license.Expiry + (clockSkew ?? TimeSpan.FromMinutes(5)) < now ? "expired"
            : "bad_signature";
        return false;
    }

    private sealed record Blob(SignedLicense License, string? Signature);
}

/// <summary>The server's answer to an activation or a status check.</summary>
public sealed record LicenseReply(string BlobJson, long ActivationId, string? ActivationSecret, string? DownloadKey);

/// <summary>The card a machine reports about itself when it is activated.</summary>
public sealed record ActivationDetails(string? MachineName, string? Note, string Edition, string Version)
{
    /// <summary>The platform this copy runs on.</summary>
    public static string ThisEdition { get; } =
        $"{RuntimeInformation.FrameworkDescription.Trim()} on {RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.ProcessArchitecture})";
}

/// <summary>
/// The licence server. This stand-in contacts no address: it checks what it is given, then refuses every request
/// as a server that knows none of this product's licences, activations or download keys would.
/// </summary>
public sealed class LicenseClient(string product, string userAgent) : IDisposable
{
    private bool _disposed;

    public string Server => "license.welradex.com";
    public string Product => product;
    public string UserAgent => userAgent;

    public Task<LicenseReply> ActivateWithKeyAsync(string key, string email, string fingerprint, ActivationDetails details,
        CancellationToken cancellationToken = default) =>
        Refuse<LicenseReply>(cancellationToken, Missing(("license key", key), ("e-mail address", email), ("machine fingerprint", fingerprint), ("machine name", details.MachineName))
            ?? new LicenseException("license_not_found", $"The license server knows no {product} license with that key and e-mail address."));

    public Task<LicenseReply> StatusAsync(long activationId, string secret, string fingerprint, CancellationToken cancellationToken = default) =>
        Refuse<LicenseReply>(cancellationToken, Unknown(activationId, secret, fingerprint));

    /// <summary>Gives an activation back, so its seat is free for another computer.</summary>
    public Task DeactivateAsync(long activationId, string secret, string fingerprint, CancellationToken cancellationToken = default) =>
        Refuse<object>(cancellationToken, Unknown(activationId, secret, fingerprint));

    /// <summary>The latest release the download key may fetch.</summary>
    public Task<ReleaseManifest> ReleaseAsync(string downloadKey, string currentVersion, CancellationToken cancellationToken = default) =>
        Refuse<ReleaseManifest>(cancellationToken, Missing(("download key", downloadKey), ("current version", currentVersion)) ?? UnknownKey());

    public Task<byte[]> DownloadAsync(string downloadKey, ReleaseManifest release, CancellationToken cancellationToken = default) =>
        Refuse<byte[]>(cancellationToken, Missing(("download key", downloadKey), ("version", release.Version)) ?? UnknownKey());

    public void Dispose() => _disposed = true;

    private LicenseException Unknown(long activationId, string secret, string fingerprint) =>
        Missing(("activation secret", secret), ("machine fingerprint", fingerprint))
        ?? new LicenseException("activation_not_found", $"The license server has no activation {activationId} of a {product} license for this computer.");

    private LicenseException UnknownKey() =>
        new("license_not_found", $"The license server knows no {product} license with this download key.");

    private static LicenseException? Missing(params (string Name, string? Value)[] fields) =>
        fields.FirstOrDefault(f => string.IsNullOrWhiteSpace(f.Value)) is { Name: { } name }
            ? new LicenseException("invalid_request", $"The {name} is missing.")
            : null;

    private Task<T> Refuse<T>(CancellationToken cancellationToken, LicenseException refusal)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(LicenseClient));
        return cancellationToken.IsCancellationRequested ? Task.FromCanceled<T>(cancellationToken) : Task.FromException<T>(refusal);
    }
}

/// <summary>When the server last answered a check, when it was last asked, and when the next check is due.</summary>
public sealed record LicenseCheckState(DateTimeOffset? LastAttempt, DateTimeOffset? LastSuccess, DateTimeOffset? Due)
{
    private static string PathIn(string directory) => Path.Combine(directory, "license-check.json");

    public bool IsDue(DateTimeOffset now) => Due is not { } due || now >= due;

    /// <summary>The state saved in the folder; an empty state (due now) when there is none or it does not read.</summary>
    public static LicenseCheckState Read(string directory)
    {
        try
        {
            if (File.Exists(PathIn(directory)) && JsonSerializer.Deserialize<LicenseCheckState>(File.ReadAllText(PathIn(directory))) is { } state)
                return state;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return new LicenseCheckState(null, null, null);
    }

    public void Write(string directory) => Files.WriteAtomic(PathIn(directory), JsonSerializer.SerializeToUtf8Bytes(this));

    public static void Delete(string directory)
    {
        if (File.Exists(PathIn(directory)))
            File.Delete(PathIn(directory));
    }
}

/// <summary>When to check in with the licence server, and which answers withdraw a licence.</summary>
public static class LicenseSchedule
{
    public static readonly TimeSpan Every = TimeSpan.FromDays(7);
    public static readonly TimeSpan Retry = TimeSpan.FromHours(1);
    public static readonly TimeSpan Soon = TimeSpan.FromMinutes(15);

    private static readonly HashSet<string> Refusals =
        ["activation_not_found", "activation_revoked", "license_not_found", "license_inactive", "wrong_machine"];

    /// <summary>After a check: a week on, but no later than halfway to the certificate's expiry (and not within the hour).</summary>
    public static DateTimeOffset NextCheck(bool succeeded, DateTimeOffset? expiry, DateTimeOffset now)
    {
        if (!succeeded)
            return NextAfterFailure(expiry, now);
        var wait = expiry is { } end ? TimeSpan.FromTicks(Math.Clamp((end - now).Ticks / 2, Retry.Ticks, Every.Ticks)) : Every;
        return now + wait;
    }

    /// <summary>After the server could not be reached: in an hour, or in a quarter of one when the certificate ends within a day.</summary>
    public static DateTimeOffset NextAfterFailure(DateTimeOffset? expiry, DateTimeOffset now) =>
        now + (expiry is { } end && end - now < TimeSpan.FromDays(1) ? Soon : Retry);

    /// <summary>Whether the server's answer means it no longer licenses this computer (not that it could not answer).</summary>
    public static bool IsRefusal(string? code) => code is not null && Refusals.Contains(code);
}

/// <summary>The record, kept in the folder, that a licence server once accepted this computer. Each line is sealed
/// with a key from this machine's identity, so a line written by hand, or copied from another computer, is not seen.</summary>
public static class LicenseRecord
{
    private static string PathIn(string directory) => Path.Combine(directory, "license-record");

    private static string Seal(string line)
    {
        using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(
            MachineFingerprint.RawString(SystemMachineIdentity.Read(false), "license-record")));
        return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(line)));
    }

    /// <summary>Whether the folder records an activation or a renewal the server accepted.</summary>
    public static bool Seen(string directory)
    {
        try
        {
            return File.Exists(PathIn(directory)) && File.ReadAllLines(PathIn(directory)).Select(l => l.Split('\t'))
                .Any(p => p.Length == 3 && p[0].Length > 0 && DateTimeOffset.TryParse(p[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out _)
                    && p[2] == Seal(p[0] + "\t" + p[1]));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Records that the server accepted <paramref name="product"/> on this computer at <paramref name="when"/>.</summary>
    public static void Note(string directory, string product, DateTimeOffset when)
    {
        Directory.CreateDirectory(directory);
        string line = product + "\t" + when.ToString("o");
        File.AppendAllText(PathIn(directory), line + "\t" + Seal(line) + "\n");
    }
}

/// <summary>
/// Release versions: <c>major.minor.build</c>, where the build is the day made, as <c>yyyy.M.d</c> or as days since
/// 2000-01-01 (the .NET <c>1.0.*</c> numbering).
/// </summary>
public static class Release
{
    /// <summary>The assembly's informational version (without build metadata after '+'), else its file version.</summary>
    public static string VersionOf(Assembly assembly)
    {
        var text = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
            ?? assembly.GetName().Version?.ToString() ?? "0.0";
        return text.Split('+')[0];
    }

    /// <summary>Whether <paramref name="candidate"/> is a later version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string current, string candidate) =>
        Parse(candidate) is { } later && Parse(current) is { } now && Full(later) > Full(now);

    public static DateTimeOffset? BuildDay(string? version)
    {
        if (Parse(version) is not { } v)
            return null;
        if (v.Major is >= 2000 and <= 9999 && v.Minor is >= 1 and <= 12 && v.Build >= 1 && v.Build <= DateTime.DaysInMonth(v.Major, v.Minor))
            return new DateTimeOffset(v.Major, v.Minor, v.Build, 0, 0, 0, TimeSpan.Zero);
        return v.Build > 0 ? new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(v.Build) : null;
    }

    /// <summary>Whether a licence whose updates end <paramref name="updatesUntil"/> runs this version; a version
    /// without a build day, or a licence without an end, is covered.</summary>
    public static bool Covers(string version, DateTimeOffset? updatesUntil) =>
        updatesUntil is not { } until || BuildDay(version) is not { } day || day.UtcDateTime <= until.UtcDateTime.Date;

    private static Version? Parse(string? version) =>
        Version.TryParse(version?.Split('+', '-')[0].Trim(), out var parsed) ? parsed : null;

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}

/// <summary>A legal text in Markdown, as a product carries it.</summary>
public sealed class LegalText(string name, string markdown)
{
    public string Name => name;
    public string Markdown => markdown;

    public static LegalText FromResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException($"{assembly.GetName().Name} carries no resource {name}.", name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return new LegalText(name, reader.ReadToEnd());
    }

    /// <summary>The text without Markdown's marks, its paragraphs and list items wrapped to <paramref name="width"/> characters.</summary>
    public string ToPlainText(int width)
    {
        var output = new StringBuilder();
        var paragraph = new List<string>();
        string first = "", indent = "";
        var code = false;
        void Flush()
        {
            if (paragraph.Count > 0)
                Wrap(output, Inline(string.Join(" ", paragraph)), Math.Max(width, 20), first, indent);
            paragraph.Clear();
            first = indent = "";
        }
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                Flush();
                code = !code;
                continue;
            }
            if (code)
            {
                output.Append(line).Append('\n');
                continue;
            }
            if (line.Trim().Length == 0)
            {
                Flush();
                if (output.Length > 0 && !output.ToString().EndsWith("\n\n", StringComparison.Ordinal))
                    output.Append('\n');
                continue;
            }
            var heading = Regex.Match(line, @"^(#{1,6})\s+(.*?)\s*#*$");
            var item = Regex.Match(line, @"^(\s*)([-*+]|\d+[.)])\s+(.*)$");
            if (heading.Success)
            {
                Flush();
                var title = Inline(heading.Groups[2].Value);
                output.Append(title).Append('\n')
                    .Append(heading.Groups[1].Length == 1 ? '=' : '-', Math.Min(title.Length, width)).Append('\n');
            }
            else if (item.Success)
            {
                Flush();
                var mark = item.Groups[2].Value;
                first = item.Groups[1].Value + (mark.Length == 1 && !char.IsDigit(mark[0]) ? "-" : mark) + " ";
                indent = new string(' ', first.Length);
                paragraph.Add(item.Groups[3].Value);
            }
            else
            {
                paragraph.Add(line.Trim());
            }
        }
        Flush();
        return output.ToString().TrimEnd('\n').Replace("\n", Environment.NewLine);
    }

    private static string Inline(string text)
    {
        text = Regex.Replace(text, @"\[([^\]]+)\]\(([^)\s]+)[^)]*\)", m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[1].Value : $"{m.Groups[1].Value} ({m.Groups[2].Value})");
        text = Regex.Replace(text, @"<((?:https?|mailto):[^>]+)>", "$1");
        text = Regex.Replace(text, @"(\*\*|__|`)(.+?)\1", "$2");
        return Regex.Replace(text, @"(?<![\w*])\*(\S(?:.*?\S)?)\*(?![\w*])", "$1");
    }

    private static void Wrap(StringBuilder output, string text, int width, string first, string indent)
    {
        var line = new StringBuilder(first);
        var empty = true;
        foreach (var word in text.Split([' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!empty && line.Length + 1 + word.Length > width)
            {
                output.Append(line).Append('\n');
                line.Clear().Append(indent);
                empty = true;
            }
            line.Append(empty ? "" : " ").Append(word);
            empty = false;
        }
        output.Append(line).Append('\n');
    }
}
