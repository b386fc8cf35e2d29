/*
 * Turns a recorded Windows observation of a quarantine destination into checked evidence that the
 * destination leaf was absent and that its parent directory stayed the same. Freeze copies a raw
 * observation row into bounded read-only lists, rejecting rows whose query lists are null or too
 * long. Acquire checks the row against the requested path by digest and binds the parent directory
 * from its before and after information. It then derives parent security evidence and builds the
 * record. Acquire ends by calling Validate, the check a stored record also goes through, so new
 * and stored evidence meet the same rules.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being dropped, so a stored query
/// outcome must carry only these five properties.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantinePathQuery
{
    /// <summary>
    /// Buffer size requested by one parent path query; ValidateParentPathQueries requires 512 at
    /// the start of each observation, and after that the size the previous query reported.
    /// </summary>
    public required uint Capacity { get; init; }
    public required uint? NativeResult { get; init; }
    public required int? Win32Error { get; init; }
    public required string? ExceptionType { get; init; }
    public required bool BufferIntact { get; init; }
}

/// <summary>
/// Raw input to Acquire and Freeze: the file context used for binding, the destination read, and
/// the parent security reads taken before and after.
/// </summary>
internal sealed record ApplicationQuarantineDestinationObservation(
    ApplicationIniFileContext Context,
    Security.WindowsTrustDestinationRead Destination,
    Security.WindowsTrustFileSecurityRead BeforeParentSecurity,
    Security.WindowsTrustFileSecurityRead AfterParentSecurity);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineDestinationEvidence
{
    /// <summary>
    /// Written into Coverage when a record is built; Validate rejects any record whose Coverage
    /// differs, so changing this text invalidates existing records.
    /// </summary>
    internal const string AcquiredCoverage = "RepeatedLeafAbsenceAndParentOwnerGroupDacl";
    public required int SchemaVersion { get; init; }
    public required string Coverage { get; init; }
    public required string DestinationPathSha256 { get; init; }
    public required ApplicationDirectoryFileBinding Parent { get; init; }
    public required ApplicationQuarantineSecurityEvidence ParentSecurity { get; init; }
    public required long StartedTimestamp { get; init; }
    public required long EndedTimestamp { get; init; }
    public required IReadOnlyList<Security.WindowsTrustDestinationQuery> LeafQueries { get; init; }
    public required IReadOnlyList<ApplicationQuarantinePathQuery> ParentPathQueries { get; init; }

    internal static ApplicationQuarantineDestinationEvidence Acquire(
        string destinationPath, ApplicationQuarantineDestinationObservation row)
    {
        var parentPath = Path.GetDirectoryName(destinationPath)
            ?? throw new InvalidDataException("Destination parent path is missing.");
        var read = row.Destination;
        // Both path digests must match the requested paths, and absence and the parent path must
        // be reported as confirmed, or the read may describe some other leaf.
        if (read == null || !read.RepeatedAbsenceObserved || !read.ParentPathMatchedBefore
            || !read.ParentPathMatchedAfter || read.ParentBefore == null || read.ParentAfter == null
            || read.RequestedParentPathSha256 != ApplicationIniFileBinding.Digest(parentPath)
            || read.RequestedDestinationPathSha256 != ApplicationIniFileBinding.Digest(destinationPath))
        {
            throw new InvalidDataException("Destination query is not a complete observation of the selected leaf.");
        }
        var parent = ApplicationDirectoryFileBinding.Bind(
            parentPath, new ApplicationDirectoryObservation(row.Context, read.ParentBefore));
        // The parent is bound twice, from the information read before and after the leaf queries;
        // records compare by value, so any differing bound field counts as a changed parent.
        if (parent != ApplicationDirectoryFileBinding.Bind(
            parentPath, new ApplicationDirectoryObservation(row.Context, read.ParentAfter)))
        {
            throw new InvalidDataException("Destination parent changed.");
        }
        var security = ApplicationQuarantineSecurityEvidence.AcquireDirectory(
            row.BeforeParentSecurity, row.AfterParentSecurity, parent, parentPath);
        security.Validate(parent);
        security.ValidateInterval(read.StartedTimestamp, read.EndedTimestamp);
        // Lists are cut to one more than their allowed maximum (3 and 7), so an oversized list
        // stays visible to Validate's count checks without being copied whole; parent queries are
        // copied into this file's record type.
        var result = new ApplicationQuarantineDestinationEvidence
        {
            SchemaVersion = 1,
            Coverage = AcquiredCoverage,
            DestinationPathSha256 = read.RequestedDestinationPathSha256,
            Parent = parent,
            ParentSecurity = security,
            StartedTimestamp = read.StartedTimestamp,
            EndedTimestamp = read.EndedTimestamp,
            LeafQueries = Array.AsReadOnly(read.LeafQueries.Take(3).ToArray()),
            ParentPathQueries = Array.AsReadOnly(read.ParentPathQueries.Take(7).Select(q => new ApplicationQuarantinePathQuery
            {
                Capacity = q.Capacity,
                NativeResult = q.NativeResult,
                Win32Error = q.Win32Error,
                ExceptionType = q.ExceptionType,
                BufferIntact = q.BufferIntact
            }).ToArray())
        };
        // Running Validate on the new record applies the count, interval and ordering rules that
        // the checks above do not cover.
        result.Validate(destinationPath);
        return result;
    }

    internal void Validate(string destinationPath)
    {
        var parentPath = Path.GetDirectoryName(destinationPath)
            ?? throw new InvalidDataException("Destination parent path is missing.");
        if (SchemaVersion != 1 || Coverage != AcquiredCoverage
            || DestinationPathSha256 != ApplicationIniFileBinding.Digest(destinationPath)
            || Parent == null || ParentSecurity == null
            || StartedTimestamp < 0 || EndedTimestamp < StartedTimestamp
            || LeafQueries == null || LeafQueries.Count != 2 || ParentPathQueries == null
            || ParentPathQueries.Count is < 2 or > 6)
        {
            throw new InvalidDataException("Destination evidence coverage or query scope is incomplete.");
        }
        Parent.Validate(parentPath);
        ParentSecurity.Validate(Parent);
        ParentSecurity.ValidateInterval(StartedTimestamp, EndedTimestamp);
        // Exactly two leaf queries are required; each must report the all-ones attribute value
        // with Win32 error 2 and no exception, fall inside the evidence interval, and start no
        // earlier than the previous one ended. With an interval of 100–200, queries 110–120 then
        // 120–150 pass, but 110–130 then 125–150 fail.
        for (var i = 0; i < LeafQueries.Count; i++)
        {
            var q = LeafQueries[i];
            if (q == null || q.Attributes != uint.MaxValue || q.Win32Error != 2
                || q.ExceptionType != null || q.StartedTimestamp < StartedTimestamp
                || q.EndedTimestamp < q.StartedTimestamp || q.EndedTimestamp > EndedTimestamp
                || (i > 0 && q.StartedTimestamp < LeafQueries[i - 1].EndedTimestamp))
            {
                throw new InvalidDataException("Destination leaf absence is not supported by two ordered successful query outcomes.");
            }
        }
        ValidateParentPathQueries(ParentPathQueries);
    }

    internal static void ValidateParentPathQueries(IReadOnlyList<ApplicationQuarantinePathQuery> queries)
    {
        if (queries == null || queries.Count is < 2 or > 6)
        {
            throw new InvalidDataException("Parent nominal-path outcomes are missing or exceed their bound.");
        }
        // Each observation starts at capacity 512. A result below the capacity completes the
        // observation and resets both capacity and attempts; otherwise the next query must use the
        // reported size as its capacity. At most three attempts per observation and two
        // observations give the bound of six. Example: 512→700, 700→650, 512→90 is two completions
        // in three queries.
        var capacity = 512U;
        var complete = 0;
        var attempts = 0;
        foreach (var q in queries)
        {
            if (++attempts > 3 || q == null || q.Capacity != capacity || q.Capacity > 32767U
                || q.NativeResult is null or 0U or > 32767U || q.Win32Error != null
                || q.ExceptionType != null || !q.BufferIntact)
            {
                throw new InvalidDataException("Parent nominal-path observations are incomplete or malformed.");
            }
            if (q.NativeResult < q.Capacity)
            {
                complete++;
                capacity = 512U;
                attempts = 0;
            }
            else
            {
                capacity = q.NativeResult.Value;
            }
        }
        // Ending on a capacity other than 512 means the last query asked for a larger buffer and
        // no retry followed.
        if (complete != 2 || capacity != 512U)
        {
            throw new InvalidDataException("Parent nominal path lacks two completed observations.");
        }
    }

    internal static ApplicationQuarantineDestinationObservation Freeze(
        ApplicationQuarantineDestinationObservation row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var read = row.Destination ?? throw new InvalidDataException("Destination observation is missing.");
        if (read.LeafQueries == null || read.ParentPathQueries == null)
        {
            throw new InvalidDataException("Destination query outcomes are missing.");
        }
        // Taking one beyond each limit lets an overlong list be detected, and comparing the copied
        // length with Count also catches a list whose enumeration yields a different number of
        // items than its Count reports.
        var leafQueries = read.LeafQueries.Take(3).ToArray();
        var parentQueries = read.ParentPathQueries.Take(7).ToArray();
        if (leafQueries.Length > 2 || parentQueries.Length > 6
            || leafQueries.Length != read.LeafQueries.Count
            || parentQueries.Length != read.ParentPathQueries.Count)
        {
            throw new InvalidDataException("Destination query outcomes exceed their declared enumeration/bound.");
        }
        // The with-expressions build new records whose lists are read-only wrappers over freshly
        // made arrays, so later changes to the caller's lists do not reach the returned row.
        return row with
        {
            Destination = read with
            {
                ParentBefore = FreezeInformation(read.ParentBefore),
                ParentAfter = FreezeInformation(read.ParentAfter),
                LeafQueries = Array.AsReadOnly(leafQueries),
                ParentPathQueries = Array.AsReadOnly(parentQueries)
            },
            BeforeParentSecurity = FreezeSecurity(row.BeforeParentSecurity),
            AfterParentSecurity = FreezeSecurity(row.AfterParentSecurity)
        };
    }

    internal static Security.WindowsTrustFileSecurityRead FreezeSecurity(Security.WindowsTrustFileSecurityRead read)
    {
        if (read?.Queries == null)
        {
            throw new InvalidDataException("Security query outcomes are missing.");
        }
        // Security reads allow at most four queries, checked with the same one-extra take and
        // count comparison.
        var queries = read.Queries.Take(5).ToArray();
        if (queries.Length > 4 || queries.Length != read.Queries.Count)
        {
            throw new InvalidDataException("Security query outcomes exceed their declared bound.");
        }
        return read with
        {
            Before = FreezeInformation(read.Before),
            After = FreezeInformation(read.After),
            Queries = Array.AsReadOnly(queries)
        };
    }

    /// <summary>
    /// A null information read passes through as null, but a non-null one without steps is
    /// rejected; only the first four steps are kept.
    /// </summary>
    private static Security.WindowsTrustFileInformationRead? FreezeInformation(
        Security.WindowsTrustFileInformationRead? info)
    {
        return info == null ? null : info with
        {
            Steps = Array.AsReadOnly((info.Steps
                ?? throw new InvalidDataException("Object information steps are missing.")).Take(4).ToArray())
        };
    }
    /// <summary>
    /// The fixed text means string formatting of the record shows none of its digests, timestamps
    /// or query outcomes.
    /// </summary>
    public override string ToString() => "Acquired destination observations (not a reservation or mutation authority)";
}
