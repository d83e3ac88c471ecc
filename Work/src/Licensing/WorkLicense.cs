using Welradex.Licensing;

namespace Work.Licensing;

/// <summary>What this product's license build knows, and the small helpers every
/// surface asks instead of repeating (reading the machine, building the client).</summary>
public static class WorkLicensing
{
    public const string Product = "work";
    public const string FingerprintVersion = "work-fp-v1";
    public static string Version { get; } = Release.VersionOf(typeof(WorkLicensing).Assembly);

    public const string ServerNeedsPaid = "Keeping the data on a Work server needs a paid license. The free license keeps it on this computer. Activate a paid license under Help, About (Change license key).";

    public static readonly LicenseFileFormat FileFormat = new LicenseFileFormat("WKLC1", "work-license-v1");

    /// <summary>
    /// The false argument is passed to the library's reader as it stands.
    /// </summary>
    public static IMachineIdentitySource ReadMachine() => SystemMachineIdentity.Read(false);
    public static LicenseClient Client() => new LicenseClient(Product, "Work/" + Version);

    /// The card a machine reports about itself: its name (this computer's when none
    /// is given), this edition and this version.
    public static ActivationDetails Details(string? machineName)
        => new ActivationDetails(string.IsNullOrEmpty(machineName) ? Environment.MachineName : machineName, null, ActivationDetails.ThisEdition, Version);

    /// <summary>The API's reasons a (usually client-side) refusal has. Reasons the
    /// verifier decides are in <see cref="Explain"/>; this is the one thing to try.</summary>
    public static string? Advice(string? code) => code switch
    {
        "seats_exhausted" => "Every computer that license covers is in use. Deactivate it on one of them (Help, About), or release it in the license portal, first.",
        "license_not_found" => "Check the e-mail address and the license key: they have to belong together, and the key has to be a Work license's (it starts with WRK-).",
        "license_inactive" => "That license has been canceled or has expired. Renew it in the license portal.",
        "rate_limited" => "Too many attempts from here. Wait a while, then try again.",
        "network" => "This computer needs to reach https://license.welradex.com (port 443). Check the connection and any proxy.",
        _ => null,
    };

    public static bool TryVerify(string blobJson, string? machineFingerprint, DateTimeOffset now, out LicensePayload? payload, out string? reason)
    {
        payload = null;
        // The false argument and the trailing null go to the library as they stand; the product
        // name makes a license for another product fail as "wrong_product".
        if (!LicenseBlob.TryVerify(blobJson, Product, false, machineFingerprint, now, out SignedLicense signed, out reason, null))
            return false;
        // Features are turned into entitlements by tier here, so every caller gets the same
        // mapping.
        payload = new LicensePayload(signed.LicenseId, signed.ActivationId, signed.Tier,
            signed.Expiry, signed.LicenseExpiresAt, WorkEntitlements.FromFeatures(signed.Tier, signed.Features),
            signed.IssuedAt, signed.MachineFingerprint, signed.Licensee, signed.UpdatesUntil);
        return true;
    }

    public static string Explain(AppLicense license)
    {
        switch (license.Reason)
        {
            // The Outdated pattern also binds the date the message needs; "updates_ended" without
            // a date falls through to the raw code.
            case "updates_ended" when license.Outdated is { UpdatesUntil: { } until }:
                return $"its updates ended on {until:yyyy-MM-dd}, and this version was made after " +
                    $"({Release.BuildDay(Version):yyyy-MM-dd}). It runs every version made up to that day: " +
                    $"get the last one from the license portal, or extend its software assurance there";
            case "expired": return "it has run out and could not be renewed";
            case "wrong_machine": return "it is another computer's";
            case "wrong_product": return "it is another product's";
            // Both reasons share one message because the user can do nothing different about
            // either.
            case "bad_signature":
            case "unreadable": return "it cannot be read";
            // Unknown reasons are shown as their raw code; a null reason gives an empty string.
            default: return license.Reason ?? "";
        }
    }
}

/// <summary>The license currently on this computer.</summary>
public sealed class AppLicense
{
    private AppLicense(string fingerprint, string rawFingerprint, int componentCount, StoredLicense? stored, LicensePayload? payload, string? reason, LicensePayload? outdated = null)
    {
        Fingerprint = fingerprint;
        RawFingerprint = rawFingerprint;
        ComponentCount = componentCount;
        Stored = stored;
        Payload = payload;
        Reason = reason;
        Outdated = outdated;
    }

    public string Fingerprint { get; }
    internal string RawFingerprint { get; }
    public int ComponentCount { get; }
    /// <summary>
    /// Activation needs at least two readable machine components; with fewer, the fingerprint is
    /// too thin to bind a license to this computer.
    /// </summary>
    public bool CanActivate => ComponentCount >= 2;
    public StoredLicense? Stored { get; }
    public LicensePayload? Payload { get; }
    public string? Reason { get; }
    /// A valid license whose updates end before this build; Payload stays null then.
    public LicensePayload? Outdated { get; }
    /// The signed payload of whatever file this computer holds, in force or not.
    public LicensePayload? Signed => Payload ?? Outdated;
    public bool Valid => Payload is not null;
    /// A license file exists.
    public bool Licensed => Stored is not null;
    /// The download key stored with this license; null for a license with none.
    public string? DownloadKey => Stored?.DownloadKey;
    /// <summary>
    /// Anything not in force, outdated included, falls back to the free entitlements.
    /// </summary>
    public WorkEntitlements Entitlements => Payload?.Entitlements ?? WorkEntitlements.Free;

    public static AppLicense Load(string directory, IMachineIdentitySource identity, DateTimeOffset now, string? buildVersion = null)
    {
        // The raw string, not its hash, keys the file read and write, so a file copied from
        // another machine does not read here.
        string raw = MachineFingerprint.RawString(identity, WorkLicensing.FingerprintVersion);
        string hash = MachineFingerprint.Hash(raw);
        int components = MachineFingerprint.ComponentCount(identity);

        StoredLicense? stored = LicenseFile.TryRead(LicenseFile.PathIn(directory), WorkLicensing.FileFormat, raw, out string? readProblem);
        if (stored is null)
            return new AppLicense(hash, raw, components, stored: null, payload: null, reason: readProblem);

        // The file was read, but its signature, product, machine or expiry check failed; Stored
        // stays set, so Licensed is true while Valid is false and Reason says why.
        if (!WorkLicensing.TryVerify(stored.BlobJson, hash, now, out LicensePayload? payload, out string? reason))
            return new AppLicense(hash, raw, components, stored, payload: null, reason);

        // A verified payload is not yet in force: it must still cover this build, and a test can
        // ask about a different build version than the one running.
        return InForce(hash, raw, components, stored, payload!, buildVersion ?? WorkLicensing.Version);
    }

    /// Updates are <b>relative to build time</b>: the license's cover must reach the
    /// queried build's release, otherwise the license is kept as outdated.
    private static AppLicense InForce(string fingerprint, string raw, int components, StoredLicense stored, LicensePayload payload, string buildVersion)
        => !Release.Covers(buildVersion, payload.UpdatesUntil)
            ? new AppLicense(fingerprint, raw, components, stored, payload: null,
                reason: "updates_ended", outdated: payload)
            : new AppLicense(fingerprint, raw, components, stored, payload, reason: null);

    /// Save a successful activation's blob for this machine, replacing the stored
    /// state; throws when the server's blob does not verify here, so a bad reply is
    /// never written. The server's download key is stored with the blob.
    public AppLicense Save(string directory, string server, LicenseReply response, DateTimeOffset now)
    {
        // The blob is checked against this computer's fingerprint and the current time before
        // anything touches disk, so a reply for another machine throws and the old file stays.
        if (!WorkLicensing.TryVerify(response.BlobJson, Fingerprint, now, out LicensePayload? payload, out string? reason))
            throw new LicenseException("invalid_request", $"The license {server} returned could not be verified ({reason}).");

        StoredLicense next = new StoredLicense(
                server,
                response.BlobJson,
                response.ActivationId != 0 ? response.ActivationId : payload!.ActivationId,
                response.ActivationSecret ?? Stored?.ActivationSecret ?? "",
                now,
                // A reply without a secret (a renewal) keeps the extra data this
                // computer's own file already had.
                response.ActivationSecret is null ? Stored?.Extra : null)
            .WithDownloadKey(response.DownloadKey);

        // The directory may not exist on a first activation.
        Directory.CreateDirectory(directory);
        LicenseFile.Write(LicenseFile.PathIn(directory), WorkLicensing.FileFormat, RawFingerprint, next);
        // A fresh activation can still come back outdated when its updates end before this build.
        return InForce(Fingerprint, RawFingerprint, ComponentCount, next, payload!, WorkLicensing.Version);
    }

    public static bool Remove(string directory)
    {
        // The check state goes first, and the result reports only whether the license file itself
        // was deleted.
        LicenseCheckState.Delete(directory);
        return LicenseFile.Delete(LicenseFile.PathIn(directory));
    }
}

/// <summary>Where the license agreement is published, and the third-party notices
/// this build carries.</summary>
public static class LicenseAgreement
{
    public const string Url = "https://welradex.com/legal/work";

    public static LegalText ThirdParty => ThirdPartyOnce.Value;

    /// <summary>
    /// The resource is read on first use only, then shared.
    /// </summary>
    private static readonly Lazy<LegalText> ThirdPartyOnce = new Lazy<LegalText>(
        () => LegalText.FromResource(typeof(LicenseAgreement).Assembly, "Work.legal.third-party.md"));
}
