using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Work.Licensing;
using Work.Mail;

namespace Work.App;

internal sealed record AppSettings
{
    public const string Local = "local", Server = "server";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Mode { get; init; } = Local;
    public string ServerAddress { get; init; } = "";
    public string ServerEmail { get; init; } = "";

    /// <summary>
    /// The session token from the last sign-in to a server, so the next start need not ask for the password.
    /// Protected with the same key as the SMTP password.
    /// </summary>
    public string ServerToken { get; init; } = "";
    public string Theme { get; init; } = "system";
    public bool AutomaticUpdates { get; init; } = true;

    // Invoicing by e-mail.
    public SmtpSettings Smtp { get; init; } = new();
    public string SmtpPassword { get; init; } = "";
    public string MailSubject { get; init; } = ClientMailer.DefaultSubject;
    public string MailBody { get; init; } = ClientMailer.DefaultBody;
    public bool AttachPeriodPicture { get; init; } = true;
    public string GitHubToken { get; init; } = "";
    public string RepositoriesFolder { get; init; } = "";
    // GitHub's API, which the repositories on GitHub are read through.
    public string GitHubApi { get; init; } = "https://api.github.com/";

    // What the window was showing, so reopening it is not starting over.
    public long ContractId { get; init; }
    public bool ShowAvailable { get; init; } = true;

    // What the window was last showing: one contract, or "all" of them (optionally "detailed").
    public string AllView { get; init; } = "detailed";

    // Whose record the window was filtered to; 0 = all. Remembered so the office is not re-filtered to
    // everyone each time.
    public long ShowUserId { get; init; }

    // Null until the window has been closed once, so the first launch decides its own position.
    public Rectangle? WindowBounds { get; init; }
    public bool WindowMaximized { get; init; }

    public static string FileOf(string directory) => Path.Combine(directory, "settings.json");

    /// <summary>
    /// Never throws for a missing, malformed or unreadable file; it falls back to defaults.
    /// </summary>
    public static AppSettings Load(string directory)
    {
        try
        {
            var file = FileOf(directory);
            // A missing file and a file holding JSON null both yield defaults, so the window keeps
            // working with a fresh record.
            return File.Exists(file) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Json) ?? new() : new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new(); // unreadable settings are not worth stopping for
        }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var file = FileOf(directory);
        // Writing to a side file and then moving it over the old one means a crash mid-write
        // leaves the previous settings whole rather than a truncated file.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>
    /// The SMTP settings held <em>with</em> their decrypted password, for the sender and the dialog. The stored
    /// record is <c>Smtp</c> with <c>SmtpPassword</c>; this joins them.
    /// </summary>
    public SmtpSettings SmtpWithPassword() => Smtp with { Password = Secrets.Unprotect(SmtpPassword) ?? "" };
}

/// <summary>
/// Keeps the SMTP password encrypted at rest with Windows data protection, tied to the user account.
/// The settings file is local per-user data, so this protects it from being read off a copied or
/// backed-up file; it does not defeat someone who already has this Windows session.
/// </summary>
internal static class Secrets
{
    /// <summary>
    /// Changing these bytes makes every stored secret unreadable; Unprotect then returns null and
    /// the user is asked again.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welradex.Work.Secret.v1");

    /// <summary>
    /// An empty secret stays empty instead of being encrypted, so "nothing stored" is still
    /// recognisable without decrypting.
    /// </summary>
    public static string Protect(string secret)
        => secret.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>Null when the stored value can no longer be read (a moved profile); the caller then asks again.</summary>
    public static string? Unprotect(string protectedSecret)
    {
        // Empty means nothing was stored; returning null here keeps it apart from a stored empty
        // string.
        if (protectedSecret.Length == 0) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
