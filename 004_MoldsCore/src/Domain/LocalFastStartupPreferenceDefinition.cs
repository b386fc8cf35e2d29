/*
 * Describes a local Fast Startup preference candidate and the machine context that must be
 * recorded before any write or restore. Scope evaluation is a chain of tri-state checks, where any
 * unknown answer counts as a refusal. The context record round-trips through JSON. Parse and
 * ReadOriginal accept only an exact, closed set of fields and metadata keys, and they always
 * finish with Validate, so a context that comes back from a backup meets the same rules as one
 * that was serialized.
 */
namespace Molds.Core.Domain;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Closed Microsoft-sourced local Registry candidate; it is intentionally never activated or native.</summary>
public static class LocalFastStartupPreferenceDefinition
{
    public const string Id = "power.disable-local-fast-startup";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    public const string ValueName = "HiberbootEnabled";
    public const int DesiredDword = 0;
    public const int ProductMinimumBuild = 19041;
    public const string EvidenceUrl = "https://learn.microsoft.com/windows/configuration/unified-write-filter/hibernate-once-resume-many-horm";
    public const string PolicyEvidenceUrl = "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-admx-wininit#hiberboot";
    public const string QualificationPendingReason = "Local Fast Startup preference requires fresh client/capability, policy delegation, native machine/view and owned restore qualification before activation. No value will be changed.";

    /// <summary>
    /// Each nullable flag must be positively established, and null never counts as satisfied. The
    /// first failing check decides the message. For example, build 19045 on a client with
    /// fastStartupAvailable null returns the availability refusal, whatever the policy flags say.
    /// </summary>
    public static LocalFastStartupCandidateScope EvaluateCandidateScope(
        int build,
        bool? isWindowsClient,
        bool? fastStartupAvailable,
        bool? policyUsesLocalSetting,
        bool? managedConfigurationConflict)
    {
        if (isWindowsClient != true || build < ProductMinimumBuild) return new(false, "An eligible Windows 10/11 client within the product build scope must be established. No value will be changed.");
        if (fastStartupAvailable != true) return new(false, "Fast Startup availability is absent or unknown; a hibernation Registry flag alone is not a capability receipt. No value will be changed.");
        if (policyUsesLocalSetting != true) return new(false, "The Fast Startup policy must be known to delegate to the local preference. Required or unknown policy state is not local authority. No value will be changed.");
        // This check inverts the others: a conflict must be known to be absent, so both true and
        // null refuse.
        if (managedConfigurationConflict != false) return new(false, "Configuration management is conflicting or unknown. No value will be changed.");
        return new(true, "Local preference candidate scope only; native context, freshness, ownership and qualification checks remain required.");
    }
}
/// <summary>
/// Carries the outcome of the scope evaluation; a true value only allows the next qualification
/// steps.
/// </summary>
public sealed record LocalFastStartupCandidateScope(bool IsSupported, string Message);

/// <summary>Immutable machine-wide acquisition/restore context; stored as interoperable schema-2 primitives.</summary>
public sealed record LocalMachineRegistryPreferenceContext(
    string Transport, string MachineNameSha256, string WindowsVersion, string Architecture, LocalMachineRegistryView View,
    string ExecutionSidSha256, string AccountDomainSidSha256, string SelectedKeysSha256)
{
    /// <summary>Enforces exact environment relationships and ASCII SHA256 identity bounds.</summary>
    public void Validate()
    {
        // Architecture and view must agree. X64 or Arm64 requires Registry64, and X86 or Arm
        // requires Registry32, so an X64 context with a Registry32 view fails. Every hash field
        // must pass IsHash.
        bool Bad = Transport is not ("Native" or "Synthetic") || WindowsVersion is not { Length: > 0 and <= 128 } || !Version.TryParse(WindowsVersion, out _) ||
            Architecture is not ("X64" or "Arm64" or "X86" or "Arm") || View is not (LocalMachineRegistryView.Registry32 or LocalMachineRegistryView.Registry64) ||
            (Architecture is "X64" or "Arm64") != (View is LocalMachineRegistryView.Registry64) || !IsHash(MachineNameSha256) || !IsHash(ExecutionSidSha256) ||
            !IsHash(AccountDomainSidSha256) || !IsHash(SelectedKeysSha256);
        if (Bad) throw new InvalidDataException("Machine preference context is incomplete or incompatible.");
    }

    /// <summary>
    /// Validation runs before serializing so that an invalid context is never written out.
    /// </summary>
    public string Serialize()
    {
        Validate();
        return JsonSerializer.Serialize(this);
    }

    /// <summary>Parses a closed finite object; extra/partial metadata cannot authorize a write.</summary>
    public static LocalMachineRegistryPreferenceContext Parse(string payload)
    {
        // The 4096-character limit is checked before any JSON parsing.
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > 4096) throw new InvalidDataException("Machine preference context is missing or exceeds its bound.");
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            // Property names must match these eight names exactly by ordinal comparison. A name
            // differing only in case counts as an extra field, and a repeated name fails the set
            // insertion.
            string[] required = ["Transport", "MachineNameSha256", "WindowsVersion", "Architecture", "View", "ExecutionSidSha256", "AccountDomainSidSha256", "SelectedKeysSha256"];
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Machine context is not an object.");
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
                if (!required.Contains(property.Name, StringComparer.Ordinal) || !names.Add(property.Name)) throw new InvalidDataException("Machine context has extra,ambiguous or duplicate fields.");
            // Extras and duplicates are already rejected above, so a count below eight can only
            // mean a field is missing.
            if (names.Count != required.Length) throw new InvalidDataException("Machine context has missing fields.");
            // Deserialization runs only after the shape check, and its result is validated again
            // because a type mismatch such as an invalid View can still reach here.
            LocalMachineRegistryPreferenceContext? context = JsonSerializer.Deserialize<LocalMachineRegistryPreferenceContext>(payload);
            if (context is null) throw new InvalidDataException("Machine context is unavailable.");
            context.Validate();
            return context;
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here; the InvalidDataException throws above pass
            // through unchanged.
            throw new InvalidDataException("Machine preference context is malformed.", exception);
        }
    }

    public static LocalMachineRegistryPreferenceContext ReadOriginal(BackupArtifact backup)
    {
        // The backup must be schema 2 and hold exactly two metadata keys, "scope" and
        // "registry-context", with scope set to this exact value. The case-insensitive Distinct
        // count rejects key pairs that differ only in case.
        if (backup.SchemaVersion != 2 ||
            backup.Metadata is null || backup.Metadata.Count != 2 ||
            !backup.Metadata.TryGetValue("scope", out string? scope) || scope != "LocalMachineRegistryPreferences" ||
            !backup.Metadata.TryGetValue("registry-context", out string? payload) ||
            backup.Metadata.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
            backup.Metadata.Keys.Any(key => key is not ("scope" or "registry-context")))
            throw new InvalidDataException("The original has no exact acquired machine preference context.");
        // The stored payload goes through the same strict Parse as any other input.
        return Parse(payload);
    }

    /// <summary>
    /// Accepts exactly 64 characters of uppercase ASCII hex. Lowercase a–f is rejected, so a digest
    /// written in lowercase fails.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(static c => char.IsAsciiHexDigit(c) && c is not >= 'a' and <= 'f');
}
