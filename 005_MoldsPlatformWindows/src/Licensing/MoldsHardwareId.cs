/*
 * Derives a hardware fingerprint from four Windows facts: the registry MachineGuid, plus the
 * SMBIOS UUID, baseboard serial and processor id read through WMI. ReadSources gathers the raw
 * strings, and any source that fails becomes null without affecting the others. Compute normalizes
 * each value and discards known vendor filler strings. It then joins the values in a fixed order,
 * using "-" for missing ones, and HMAC-SHA256 hashes that versioned string into a hex digest and a
 * short display form. Each surviving source also gets its own keyed hash in Components.
 * ComputeCurrent caches the first result for the process lifetime, while ComputeFresh reads the
 * hardware again.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Licensing;

/// <summary>Stable HMAC digest of the Windows hardware facts MOLDS licensing binds to.</summary>
public sealed record MoldsHardwareIdentity(string Digest, string Display, int SourcesRead, MoldsHardwareComponents? Components = null)
{
    public string Label => $"HWID · {Display}";
}

/// <summary>Per-source HMAC-SHA256 parts of the hardware identity.</summary>
public sealed record MoldsHardwareComponents(
    string? MachineGuid,
    string? SmbiosUuid,
    string? BoardSerial,
    string? CpuId);

/// <summary>The raw hardware facts read from Windows; an unread source is null.</summary>
public sealed record HardwareIdSources(
    string? MachineGuid,
    string? SmbiosUuid,
    string? BaseBoardSerial,
    string? ProcessorId);

/// <summary>
/// Entitlement HWID: HMAC-SHA256 over canonical Windows hardware facts.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MoldsHardwareId
{
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("HWID-HMAC-KEY-PLACEHOLDER");
    /// <summary>
    /// ExecutionAndPublication lets only one thread run the slow registry and WMI reads; later
    /// callers reuse that identity even if the hardware changes.
    /// </summary>
    private static readonly Lazy<MoldsHardwareIdentity> Current = new(() => Compute(ReadSources()), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Normalize trims and upper-cases a value before an ordinal comparison, so every entry here
    /// must be written in upper case to ever match.
    /// </summary>
    private static readonly string[] Placeholders =
    [
        "TO BE FILLED BY O.E.M.", "DEFAULT STRING", "NONE", "NOT APPLICABLE", "N/A", "SYSTEM SERIAL NUMBER",
        "BASE BOARD SERIAL NUMBER", "0", "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "03000200-0400-0500-0006-000700080009",
    ];

    public static MoldsHardwareIdentity ComputeCurrent() => Current.Value;
    /// <summary>
    /// Skips the cache and queries the OS again on every call.
    /// </summary>
    public static MoldsHardwareIdentity ComputeFresh() => Compute(ReadSources());

    public static MoldsHardwareIdentity Compute(HardwareIdSources sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var parts = new[]
        {
            Normalize(sources.MachineGuid), Normalize(sources.SmbiosUuid), Normalize(sources.BaseBoardSerial), Normalize(sources.ProcessorId),
        };
        // The order of the parts is fixed, so reordering changes every digest. Example: only
        // MachineGuid "abc" read gives "molds-hwid-v1|ABC|-|-|-".
        var material = "molds-hwid-v1|" + string.Join("|", parts.Select(part => part ?? "-"));
        var digest = HMACSHA256.HashData(HmacKey, Encoding.UTF8.GetBytes(material));
        var hex = Convert.ToHexString(digest);
        // Takes the first 16 of the 64 uppercase hex characters as four groups of four, for
        // example "1A2B-3C4D-5E6F-7A8B".
        var display = string.Join("-", Enumerable.Range(0, 4).Select(index => hex.Substring(index * 4, 4)));
        var components = new MoldsHardwareComponents(Part("machine-guid", parts[0]), Part("smbios-uuid", parts[1]), Part("board-serial", parts[2]), Part("cpu-id", parts[3]));
        // SourcesRead counts the parts that survived normalization, from 0 to 4.
        return new MoldsHardwareIdentity(hex, display, parts.Count(part => part is not null), components);
    }

    /// <summary>
    /// The source name is part of the hashed text, so an identical value in two sources still
    /// yields different hashes; an absent part stays null.
    /// </summary>
    private static string? Part(string name, string? normalized) => normalized is null ? null : Convert.ToHexString(HMACSHA256.HashData(HmacKey, Encoding.UTF8.GetBytes($"molds-hwid-part-v1|{name}|{normalized}")));

    internal static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var upper = value.Trim().ToUpperInvariant();
        if (Array.Exists(Placeholders, placeholder => string.Equals(placeholder, upper, StringComparison.Ordinal))) return null;
        // Rejects values made only of spaces, dashes and zeros, such as "0000-0000".
        return upper.All(ch => ch is ' ' or '-' or '0') ? null : upper;
    }

    /// <summary>Best-effort OS reads. Each source failing simply omits that part.</summary>
    public static HardwareIdSources ReadSources() => new(
        ReadMachineGuid(),
        ReadWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"),
        ReadWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
        ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")
    );

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same hive as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value or a non-string value all yield null.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? ReadWmi(string query, string property) => ManagementThreadTokenGuard.Run(() =>
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(@"root\cimv2", query);
            // A query that hangs is cut off after five seconds; the resulting TimeoutException is
            // caught below.
            searcher.Options.Timeout = TimeSpan.FromSeconds(5);
            foreach (System.Management.ManagementBaseObject entry in searcher.Get())
            {
                // Disposes every enumerated entry, including those that are skipped.
                using var value = entry;
                // Returns the raw text of the first entry that survives normalization; Compute
                // normalizes it again. On a machine with several processors, only that first
                // usable id counts.
                if (value[property] is string text && Normalize(text) is not null) return text;
            }
        }
        catch (Exception exception) when (exception is System.Management.ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or TimeoutException)
        {
            // Absent or denied WMI producer: omit this contribution.
        }
        return null;
    });
}
