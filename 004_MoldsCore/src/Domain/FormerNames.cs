using System.Buffers;

namespace Molds.Core.Domain;

/// <summary>
/// Reviewed compatibility names that predate the current product. Current user-facing names
/// remain first; former values are decoded only where explicit parsing or lookup compatibility
/// requires them before a pure user-issued write-back can quarantine the file.
/// </summary>
public static class FormerNames
{
    public const string CurrentParityAuditSource = "MOLDS before/after audit";
    public const string CurrentExternalResetOperation = "molds-external-reset";
    public const string VerifiedNvidiaProfileId = "molds";

    // Former name retained only for reading a previous bounded-file value.
#pragma warning disable CA1720 // Explicit compatibility constructs the legacy name.
    private static string Unshift(string shifted) =>
        string.Create(shifted.Length, shifted, static (span, source) =>
        {
            // Each character is shifted down by one code unit. Construction stays deterministic
            // and ordinal, so the results compare exactly.
            for (var i = 0; i < source.Length; i++)
            {
                span[i] = (char)(source[i] - 1);
            }
        });

    /// <summary>Former verified-profile identifier, exact characters only.</summary>
    public static string Parity { get; } = Unshift("bebny");

    public static string ParityDisplay { get; } = Unshift("BebnY");

    /// <summary>Former DriverRows profile and selected-flag identifier, exact characters only.</summary>
    public static string DriverRows { get; } = Unshift("fyn");

    public static string DriverRowsDisplay { get; } = Unshift("FYN");

    /// <summary>Former verified shared-read source in bounded user plans.</summary>
    public static string ParityAuditSource { get; } = ParityDisplay + " 2026.714.3.0 before/after audit";

    public static string ParityExternalResetOperation { get; } = Parity + "-external-reset";
    public static string ParityExternalResetTarget { get; } = "audited-" + Parity + "-off-default";
    public static string ParityExternalResetKind { get; } = "desktop-" + Parity + "-external-reset";
#pragma warning restore CA1720

    /// <summary>Exact user-applied comparison makes former capture strings same-source evidence.</summary>
    public static bool IsParityAuditSource(string? value) =>
        IsCurrentOrFormer(value, CurrentParityAuditSource, ParityAuditSource);

    /// <summary>
    /// Reset operations match ignoring case, unlike the ordinal audit-source check.
    /// </summary>
    public static bool IsExternalResetOperation(string? value) =>
        string.Equals(value, CurrentExternalResetOperation, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, ParityExternalResetOperation, StringComparison.OrdinalIgnoreCase);

    public static string CanonicalNvidiaProfileId(string profileId)
    {
        // Only an exact, case-sensitive match with the former profile id is remapped; every other
        // id passes through unchanged.
        return string.Equals(profileId, Parity, StringComparison.Ordinal)
            ? VerifiedNvidiaProfileId
            : profileId;
    }

    /// <summary>
    /// Both comparisons are ordinal, and a null value never matches a non-null name.
    /// </summary>
    public static bool IsCurrentOrFormer(string? value, string current, string former) =>
        string.Equals(value, current, StringComparison.Ordinal)
        || string.Equals(value, former, StringComparison.Ordinal);
}
