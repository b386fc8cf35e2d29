/*
 * Reports a read of selected scalar fields from MSFT_NetAdapterRssSettingData and decides whether
 * that read counts as complete. ScalarEnumerationComplete requires a "Succeeded" status, the
 * enumeration flag, a valid time interval and valid rows, each checked by
 * RssAuditReportCompleteness.
 */
using System.Collections.Immutable;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>Provider-neutral MSFT_NetAdapterRssSettingData scalar enumeration.</summary>
public sealed record RssScalarAuditReport(
    string ProbeStatus,
    ImmutableArray<RssScalarAuditRow> Rows,
    bool EnumerationComplete,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string ProviderReason)
{
    /// <summary>Scalar-only completeness: not RSS proof, full state, or apply capability.</summary>
    public bool ScalarEnumerationComplete =>
        ProbeStatus == "Succeeded" && EnumerationComplete &&
        RssAuditReportCompleteness.ValidInterval(StartedAtUtc, CompletedAtUtc) &&
        RssAuditReportCompleteness.ValidScalarRows(Rows);
    /// <summary>
    /// These are constant values, and the false properties below state what this report never
    /// establishes, whatever the rows hold.
    /// </summary>
    public string ObservationScope => "MSFT_NetAdapterRssSettingData / 12 selected scalar fields";
    public bool FullRssStateAcquired => false;
    public bool IndirectionTableAcquired => false;
    public bool ProcessorArrayAcquired => false;
    public bool TrafficDistributionVerified => false;
    public bool ProvesNoRss => false;
    public bool AtomicSnapshot => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;
    public bool WindowsConfigurationChangesMade => false;
}

internal static class RssAuditReportCompleteness
{
    /// <summary>
    /// Unset timestamps fail, while equal start and completion times pass.
    /// </summary>
    internal static bool ValidInterval(DateTimeOffset started, DateTimeOffset completed)
        => started != default && completed != default && completed >= started;

    internal static bool ValidScalarRows(ImmutableArray<RssScalarAuditRow> rows)
    {
        // A default array or more than 64 rows fails, while an empty array passes.
        if (rows.IsDefault || rows.Length > 64)
            return false;
        // The set ignores case, so digests that differ only in letter case count as duplicates.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (!ValidIdentity(row, identities))
                return false;
        }
        return true;
    }

    internal static bool ValidIdentity(RssScalarAuditRow row, HashSet<string> identities)
    {
        var digest = row?.InstanceIdDigest;
        // The digest must be exactly 64 hex characters; a null row or digest fails, and Add
        // rejects a repeat.
        return digest?.Length == 64 && digest.All(char.IsAsciiHexDigit) && identities.Add(digest);
    }
}
