// Stands in for the vendor's About library (Welradex.About): what the About window asks of the program.
namespace Welradex.About;

public interface IAboutHost
{
    ProductInfo Product { get; }
    string Version { get; }
    DateTimeOffset? Built { get; }
    string Details { get; }

    /// <summary>The license as it stands now; asked again after each change.</summary>
    AboutLicense License();

    /// <summary>Shows the window in which a new key is entered; true when one was activated.</summary>
    bool ChangeKey(IWin32Window owner);

    /// <summary>Checks in with the license server now: the answer to show, or throws with the reason.</summary>
    Task<string> CheckLicenseAsync();

    /// <summary>Asked before the license is given back; null gives it back without asking.</summary>
    string? DeactivateQuestion { get; }

    /// <summary>Gives the license back: the answer to show, or throws with the reason.</summary>
    Task<string> DeactivateAsync();

    /// <summary>Whether new versions are installed without asking.</summary>
    bool AutomaticUpdates { get; set; }

    /// <summary>A line about an installed or a staged update; null shows none.</summary>
    string? UpdateStatus { get; }

    /// <summary>Looks for a newer version: the answer to show.</summary>
    Task<string> CheckForUpdatesAsync(IWin32Window owner);

    /// <summary>The texts the About window offers, one button each.</summary>
    IReadOnlyList<AboutDocument> Documents { get; }
}

/// <summary>A text the About window offers; it is made each time it is read.</summary>
public sealed class AboutDocument(string title, Func<string> text)
{
    public string Title { get; } = title;
    public string Text => text();
}

/// <summary>The license as the About window shows it; a record, so a host can adjust it with <c>with</c>.</summary>
public sealed record AboutLicense
{
    public AboutLicense(bool registered, string edition, string machine, string? licensedTo, string? key, string? term,
        IReadOnlyList<string> features, DateTimeOffset? lastCheck, DateTimeOffset? nextCheck, string? note = null)
        => (Registered, Edition, Machine, LicensedTo, Key, Term, Features, LastCheck, NextCheck, Note)
            = (registered, edition, machine, licensedTo, key, term, features, lastCheck, nextCheck, note);

    public bool Registered { get; init; }
    public string Edition { get; init; }
    public string Machine { get; init; }
    public string? LicensedTo { get; init; }
    public string? Key { get; init; }
    /// <summary>How long the license lasts, in words.</summary>
    public string? Term { get; init; }
    public IReadOnlyList<string> Features { get; init; }
    public DateTimeOffset? LastCheck { get; init; }
    public DateTimeOffset? NextCheck { get; init; }
    public string? Note { get; init; }

    /// <summary>The license as lines of text, in the order the About window shows them.</summary>
    public override string ToString()
    {
        List<string> lines = [Edition + " license, " + (Registered ? "activated" : "not activated"), Machine];
        if (LicensedTo is { } to) lines.Add("Licensed to " + to);
        if (Key is { } key) lines.Add("Key " + key);
        if (Term is { } term) lines.Add(term);
        lines.AddRange(Features.Select(f => "- " + f));
        if (LastCheck is { } last) lines.Add("Last checked " + When(last));
        if (NextCheck is { } next) lines.Add("Next check " + When(next));
        return string.Join(Environment.NewLine, lines);
    }

    private static string When(DateTimeOffset time) => time.ToLocalTime().ToString("MMMM d, yyyy, HH:mm");
}
