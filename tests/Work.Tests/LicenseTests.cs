/*
 * Runs LicenseManager in a temporary folder with a fixed machine identity and no stored licence.
 * The checks: activation is refused by the server, an identity with too few identifiers is refused
 * with no_fingerprint, and deactivate and refresh leave the free licence. In every case nothing is
 * written to the folder and the program may not run.
 */
using Welradex.Licensing;
using Work.Licensing;

namespace Work.Tests;

/// <summary>LicenseManager in a temporary folder: without a licence the program may not run.</summary>
public sealed class LicenseTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "work-license-" + Guid.NewGuid().ToString("N"))).FullName;

    private static readonly SystemMachineIdentity Machine = new(new Dictionary<string, string>
    {
        ["machine-id"] = "5f0c2a8e9d1b4c7f", ["host"] = "desk", ["mac"] = "02:00:00:00:00:01",
    });

    /// <summary>
    /// Each call makes a fresh manager on the same folder, so a second one shows what the first
    /// left on disk.
    /// </summary>
    private LicenseManager Manager(IMachineIdentitySource? identity = null) => new(_dir, identity: identity ?? Machine);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task WithoutALicenceTheProgramMayNotRunAndActivationIsRefused()
    {
        var manager = Manager();
        Assert.False(manager.MayRun);
        Assert.Equal((false, "free"), (manager.Current.Licensed, manager.Entitlements.Tier));

        // The server knows no such key and e-mail, so activation throws license_not_found, and the
        // advice for that code mentions the WRK- prefix.
        var refused = await Assert.ThrowsAsync<LicenseException>(() => manager.ActivateAsync("ann@example.com", "WRK-AAAA-BBBB-CCCC", "desk"));
        Assert.Equal("license_not_found", refused.Code);
        Assert.Contains("WRK-", WorkLicensing.Advice(refused.Code)!);

        Assert.False(manager.MayRun);
        Assert.False(Manager().MayRun);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task AComputerWithTooFewIdentifiersIsNotActivated()
    {
        // Only the host counts, as the mac is empty, so 1 of the 5 identifiers is found and
        // activation stops with no_fingerprint.
        var thin = new SystemMachineIdentity(new Dictionary<string, string> { ["host"] = "desk", ["mac"] = "" });
        var refused = await Assert.ThrowsAsync<LicenseException>(() => Manager(thin).ActivateAsync("ann@example.com", "WRK-AAAA", "desk"));
        Assert.Equal("no_fingerprint", refused.Code);
        Assert.StartsWith("Only 1 of the 5", refused.Message);
    }

    [Fact]
    public async Task WithNothingStoredDeactivateDoesNothingAndRefreshGivesTheFreeLicence()
    {
        var manager = Manager();
        var changes = 0;
        // Counts Changed events; with nothing stored, neither call raises one.
        manager.Changed += () => changes++;

        await manager.DeactivateAsync();
        var license = await manager.RefreshAsync();
        Assert.Equal((null, false, "free"), (license.Stored, license.Valid, license.Entitlements.Tier));
        // RefreshAsync returns the very object the manager now holds as Current.
        Assert.Same(license, manager.Current);
        Assert.Equal(0, changes);
        Assert.False(manager.MayRun);
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
