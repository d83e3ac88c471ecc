namespace Work.Licensing;

// What a verified, signed license grants: who may keep using this on which computer, which
// features and how much quota.
/// <summary>What a verified license grants.</summary>
public sealed record LicensePayload(
    long LicenseId,
    long ActivationId,
    string Tier,
    DateTimeOffset Expiry,
    DateTimeOffset? LicenseExpiresAt,
    WorkEntitlements Entitlements,
    DateTimeOffset IssuedAt,
    string MachineFingerprint,
    string? Licensee = null,
    /// Which updates this license runs, or null when they are not limited.
    DateTimeOffset? UpdatesUntil = null);
