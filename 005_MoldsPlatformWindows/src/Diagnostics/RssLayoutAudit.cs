/*
 * Records that carry the results of an RSS settings audit: a rejection record with the field
 * shapes and partial data of a row that was not selected, a report record, and a scalar row
 * record. The report's SelectedLayoutEnumerationComplete property turns the report into a single
 * pass/fail flag. It first checks status, completeness flags, rejected rows, row counts and the
 * time interval, then checks every row's identity and array bounds. Row limits are fixed, and the
 * capability properties are constant false.
 */
namespace Molds.Platform.Windows.Diagnostics;

/// <summary>Structural reason why no active MSFT_NetAdapterRssSettingData row was selected.</summary>
public sealed record RssLayoutRejection(
    string Code,
    int RowOrdinal,
    System.Collections.Immutable.ImmutableArray<RssLayoutFieldShape> Fields)
{
    public RssScalarHeaderObservation? Header { get; init; }
    public RssLayoutPartialData? PartialData { get; init; }
}

/// <summary>Bounded RSS settings, interrupt, NUMA, capacity, and processor-topology audit.</summary>
public sealed record RssLayoutAuditReport(
    string ProbeStatus,
    System.Collections.Immutable.ImmutableArray<RssLayoutAuditRow> Rows,
    bool EnumerationComplete,
    System.DateTimeOffset StartedAtUtc,
    System.DateTimeOffset CompletedAtUtc,
    string ProviderReason)
{
    public RssLayoutRejection? Rejection { get; init; }

    /// <summary>Decoder-inclusive classification of every input row retained.</summary>
    public System.Collections.Immutable.ImmutableArray<RssLayoutRejection> RejectedRows { get; init; } =
        System.Collections.Immutable.ImmutableArray<RssLayoutRejection>.Empty;
    /// <summary>
    /// Must equal Rows.Length for the selected layout to count as complete.
    /// </summary>
    public int InputRowsObserved { get; init; }
    public bool InputEnumerationComplete { get; init; }
    public bool SelectedLayoutEnumerationComplete
    {
        get
        {
            // IsDefault is checked before IsEmpty and Length, because reading those on a default
            // ImmutableArray throws. Example: InputRowsObserved 3 with 2 Rows gives false, and so
            // do 65 rows against the limit of 64.
            if (Rejection is not null
                || ProbeStatus != "Succeeded"
                || !EnumerationComplete
                || !InputEnumerationComplete
                || RejectedRows.IsDefault
                || !RejectedRows.IsEmpty
                || Rows.IsDefault
                || Rows.Length > AdapterRowLimit
                || InputRowsObserved != Rows.Length
                || !RssAuditReportCompleteness.ValidInterval(StartedAtUtc, CompletedAtUtc))
            {
                return false;
            }

            // One case-insensitive set is shared across the loop, so each row's identity check can
            // see the identities of earlier rows.
            var identities = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in Rows)
            {
                // Each array must be non-default, within 4096 entries, and match its declared
                // count. For example, an IndirectionTableEntryCount of 128 with a 64-entry table
                // gives false.
                if (row is null
                    || !RssAuditReportCompleteness.ValidIdentity(row.Scalars, identities)
                    || row.IndirectionTable.IsDefault
                    || row.RssProcessorArray.IsDefault
                    || row.IndirectionTable.Length > IndirectionEntryLimit
                    || row.RssProcessorArray.Length > ProcessorEntryLimit
                    || row.IndirectionTable.Length != row.IndirectionTableEntryCount
                    || row.RssProcessorArray.Length != (int)row.RssProcessorArraySize)
                {
                    return false;
                }
            }

            // Zero rows with zero observed input still passes if every report-level check holds.
            return true;
        }
    }
    public string ObservationScope => "MSFT_NetAdapterRssSettingData / 14 scalar fields and 2 selected embedded arrays";
    public int AdapterRowLimit => 64;
    public int IndirectionEntryLimit => 4096;
    public int ProcessorEntryLimit => 4096;
    /// <summary>
    /// These claims are constant and never depend on the collected rows.
    /// </summary>
    public bool FullRssStateAcquired => false;
    public bool PhysicalAdapterIdentityKnown => false;
    public bool TrafficDistributionVerified => false;
    public bool ProvesNoRss => false;
    public bool AtomicSnapshot => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;
    public bool WindowsConfigurationChangesMade => false;
}

/// <summary>Scalar RSS and capacity state for one provider row.</summary>
public sealed record RssScalarAuditRow(
    string InstanceIdDigest,
    uint Source,
    bool Enabled,
    uint NumberOfReceiveQueues,
    uint Profile,
    ushort BaseProcessorGroup,
    byte BaseProcessorNumber,
    ushort MaxProcessorGroup,
    byte MaxProcessorNumber,
    uint MaxProcessors,
    ushort NumaNode,
    uint NumberOfInterruptMessages);
