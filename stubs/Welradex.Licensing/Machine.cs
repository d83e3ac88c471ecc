// Stands in for the licence vendor's library Welradex.Licensing: this machine's identity, its fingerprint and the licence file.
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welradex.Licensing;

/// <summary>The identifiers a machine is known by, by name; only those that could be read.</summary>
public interface IMachineIdentitySource
{
    IReadOnlyDictionary<string, string> Components { get; }
}

/// <summary>This computer's identifiers: machine id, host name, network card, board or processor, disk.</summary>
public sealed class SystemMachineIdentity(IReadOnlyDictionary<string, string> components) : IMachineIdentitySource
{
    private static SystemMachineIdentity? _read;

    public IReadOnlyDictionary<string, string> Components => components;

    /// <summary>Reads the identifiers once per process; <paramref name="again"/> reads them anew.</summary>
    public static SystemMachineIdentity Read(bool again)
    {
        if (!again && Volatile.Read(ref _read) is { } known)
            return known;
        var found = new Dictionary<string, string>();
        void Add(string name, Func<string?> read)
        {
            try
            {
                if (read()?.Trim() is { Length: > 0 } value)
                    found[name] = value;
            }
#pragma warning disable CA1031
            catch (Exception) { }
#pragma warning restore CA1031
        }
        Add("machine", () => Text("/etc/machine-id") ?? Text("/var/lib/dbus/machine-id")
            ?? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string);
        Add("host", () => Environment.MachineName);
        Add("mac", Mac);
        Add("board", () => Text("/sys/class/dmi/id/product_uuid") ?? Text("/sys/class/dmi/id/board_serial") ?? Cpu());
        Add("disk", Disk);
        var identity = new SystemMachineIdentity(found);
        Volatile.Write(ref _read, identity);
        return identity;
    }

    private static string? Text(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } t ? t : null : null;

    // The lowest address of a physical network card (one with a device behind it, not a virtual one).
    private static string? Mac()
    {
        var cards = Directory.Exists("/sys/class/net")
            ? Directory.GetDirectories("/sys/class/net").Where(d => Directory.Exists(Path.Combine(d, "device")))
                .Select(d => Text(Path.Combine(d, "address")))
            : NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(n => string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2"))));
        return cards.Where(a => a is { Length: > 0 } && a.Any(c => c is not ('0' or ':'))).OrderBy(a => a, StringComparer.Ordinal).FirstOrDefault();
    }

    private static string? Cpu()
    {
        if (!File.Exists("/proc/cpuinfo"))
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        var fields = File.ReadAllLines("/proc/cpuinfo").Select(l => l.Split([':'], 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        return new[] { "Serial", "model name", "Hardware", "cpu model", "cpu" }.Select(fields.GetValueOrDefault).FirstOrDefault(v => v is { Length: > 0 });
    }

    // A serial number of a real disk, else the first file system id the system lists.
    private static string? Disk()
    {
        if (Directory.Exists("/sys/block"))
        {
            foreach (var disk in Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(disk);
                if (name.StartsWith("loop", StringComparison.Ordinal) || name.StartsWith("ram", StringComparison.Ordinal)
                    || name.StartsWith("zram", StringComparison.Ordinal) || name.StartsWith("sr", StringComparison.Ordinal))
                    continue;
                if ((Text(Path.Combine(disk, "serial")) ?? Text(Path.Combine(disk, "device", "serial")) ?? Text(Path.Combine(disk, "device", "wwid"))) is { } serial)
                    return serial;
            }
        }
        return Directory.Exists("/dev/disk/by-uuid")
            ? Directory.GetFileSystemEntries("/dev/disk/by-uuid").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault()
            : null;
    }
}

/// <summary>The fingerprint a licence is bound to: a raw string of the machine's identifiers, and its hash.</summary>
public static class MachineFingerprint
{
    public static string RawString(IMachineIdentitySource identity, string version) =>
        version + "|" + string.Join("|", identity.Components.Where(c => c.Value.Length > 0)
            .OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value));

    /// <summary>SHA-256 of the raw string, lower-case hex.</summary>
    public static string Hash(string raw) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    public static int ComponentCount(IMachineIdentitySource identity) => identity.Components.Count(c => c.Value.Length > 0);
}

/// <summary>How a product's licence file starts (<paramref name="Magic"/>) and what its keys are derived for.</summary>
public sealed record LicenseFileFormat(string Magic, string Purpose);

/// <summary>What the licence file holds: the server's signed licence and this activation's credentials.</summary>
public sealed record StoredLicense(string Server, string BlobJson, long ActivationId, string ActivationSecret,
    DateTimeOffset SavedAt, string? Extra = null)
{
    public string? DownloadKey { get; init; }

    public StoredLicense WithDownloadKey(string? downloadKey) => this with { DownloadKey = downloadKey };
}

/// <summary>
/// The licence file: magic, IV, the stored licence encrypted with AES-256 and an HMAC-SHA256 over all of it, both
/// keys derived from the raw machine fingerprint, so a file copied from another computer does not read.
/// </summary>
public static class LicenseFile
{
    public static string PathIn(string directory) => Path.Combine(directory, "license.dat");

    public static void Write(string path, LicenseFileFormat format, string rawFingerprint, StoredLicense license)
    {
        var (key, macKey) = Keys(format, rawFingerprint);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        var plain = JsonSerializer.SerializeToUtf8Bytes(license);
        using var encryptor = aes.CreateEncryptor();
        var body = Encoding.ASCII.GetBytes(format.Magic).Concat(aes.IV).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
        using var mac = new HMACSHA256(macKey);
        Files.WriteAtomic(path, body.Concat(mac.ComputeHash(body)).ToArray());
    }

    /// <returns>The stored licence, or null with <paramref name="problem"/> saying why ("unreadable",
    /// "wrong_machine"); a missing file is no problem.</returns>
    public static StoredLicense? TryRead(string path, LicenseFileFormat format, string rawFingerprint, out string? problem)
    {
        problem = null;
        byte[] data;
        try
        {
            if (!File.Exists(path))
                return null;
            data = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            problem = "unreadable";
            return null;
        }
        var magic = Encoding.ASCII.GetBytes(format.Magic);
        if (data.Length < magic.Length + 16 + 16 + 32 || !data.Take(magic.Length).SequenceEqual(magic))
        {
            problem = "unreadable";
            return null;
        }
        var (key, macKey) = Keys(format, rawFingerprint);
        var body = data.Take(data.Length - 32).ToArray();
        using var mac = new HMACSHA256(macKey);
        if (!CryptographicOperations.FixedTimeEquals(mac.ComputeHash(body), data.Skip(body.Length).ToArray()))
        {
            // Sound in form but not sealed with this computer's key: another computer's, or altered.
            problem = "wrong_machine";
            return null;
        }
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = body.Skip(magic.Length).Take(16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            var secret = body.Skip(magic.Length + 16).ToArray();
            var license = JsonSerializer.Deserialize<StoredLicense>(decryptor.TransformFinalBlock(secret, 0, secret.Length));
            if (license is { BlobJson: not null, Server: not null, ActivationSecret: not null })
                return license;
        }
        catch (Exception e) when (e is CryptographicException or JsonException) { }
        problem = "unreadable";
        return null;
    }

    public static bool Delete(string path)
    {
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    private static (byte[] Key, byte[] MacKey) Keys(LicenseFileFormat format, string rawFingerprint)
    {
        using var root = new HMACSHA256(Encoding.UTF8.GetBytes(rawFingerprint));
        using var derive = new HMACSHA256(root.ComputeHash(Encoding.UTF8.GetBytes(format.Purpose)));
        return (derive.ComputeHash([1]), derive.ComputeHash([2]));
    }
}

internal static class Files
{
    /// <summary>Writes a file whole or not at all: a temporary file beside it is moved over it.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, true);
    }
}
