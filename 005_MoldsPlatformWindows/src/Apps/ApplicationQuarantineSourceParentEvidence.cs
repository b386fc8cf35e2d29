/*
 * Builds and checks evidence that a source file's leaf was seen present and that its parent
 * directory's owner, group and DACL were captured in the same observation. Each Acquire overload
 * checks its root binding, then AcquireCore works from the frozen observation. It requires a
 * complete destination read, binds the parent from its before and after snapshots, acquires
 * directory security and copies the query lists. It then runs the matching Validate overload
 * before returning. Both Validate overloads reduce their root to path hash, resource digest,
 * context digest, volume serial and attributes for the shared ValidateCore. Two small records for
 * file stream observations and stream metadata follow.
 */
using System.Text.Json.Serialization;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>Reflection-neutral owner/security/DACL metadata and repeated path bytes of one exact presence parent.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineSourceParentEvidence
{
    /// <summary>
    /// ValidateCore rejects any other Coverage value, so changing this string makes records that
    /// carry the previous text fail validation.
    /// </summary>
    internal const string AcquiredCoverage = "RepeatedSourceLeafPresenceAndParentOwnerGroupDacl";
    public required int SchemaVersion { get; init; }
    public required string Coverage { get; init; }
    public required string SourcePathSha256 { get; init; }
    public required string SourceResourceSha256 { get; init; }
    public required ApplicationDirectoryFileBinding Parent { get; init; }
    public required ApplicationQuarantineSecurityEvidence ParentSecurity { get; init; }
    public required long StartedTimestamp { get; init; }
    public required long EndedTimestamp { get; init; }
    /// <summary>
    /// ValidateCore requires exactly two entries here, in time order, each matching the root's
    /// attributes.
    /// </summary>
    public required IReadOnlyList<WindowsTrustDestinationQuery> LeafQueries { get; init; }
    public required IReadOnlyList<ApplicationQuarantinePathQuery> ParentPathQueries { get; init; }
    internal static ApplicationQuarantineSourceParentEvidence Acquire(
        string sourcePath, ApplicationDirectoryFileBinding root, ApplicationQuarantineDestinationObservation observation)
    {
        // The root is checked before any observation is frozen or parsed, so an invalid root fails
        // fast.
        root.Validate(sourcePath);
        return AcquireCore(
            sourcePath, root.ResourceDigest(), observation, result => result.Validate(sourcePath, root));
    }
    internal static ApplicationQuarantineSourceParentEvidence Acquire(
        string sourcePath, ApplicationIniFileBinding root, ApplicationQuarantineDestinationObservation observation)
    {
        // INI roots get their scope check here, because this class applies the file-scope rules
        // itself rather than calling a Validate method on the binding.
        ValidateFileScope(sourcePath, root);
        return AcquireCore(sourcePath, root.ResourceDigest(), observation, result => result.Validate(sourcePath, root));
    }
    private static ApplicationQuarantineSourceParentEvidence AcquireCore(
        string sourcePath, string resource, ApplicationQuarantineDestinationObservation observation,
        Action<ApplicationQuarantineSourceParentEvidence> validate)
    {
        var frozen = ApplicationQuarantineDestinationEvidence.Freeze(observation);
        // Path.GetDirectoryName returns null for a root path such as a bare drive root, so such a
        // source is rejected rather than given an empty parent.
        string parentPath = Path.GetDirectoryName(sourcePath) ?? throw new InvalidDataException(
            "Source parent path is missing.");
        WindowsTrustDestinationRead read = frozen.Destination;
        // Every condition must hold: the state is present, with no failure stage, exception or
        // cancellation, and the handle was not closed at return. Both parent path checks matched,
        // both parent snapshots exist, and both requested hashes equal the digests of this parent
        // and source path, which binds the read to exactly these paths.
        if (read.State != WindowsTrustDestinationState.PresentObserved || read.FailureStage is not null
            || read.ExceptionType is not null || read.CancellationObserved || read.HandleClosedAtReturn
            || !read.ParentPathMatchedBefore || !read.ParentPathMatchedAfter || read.ParentBefore is null
            || read.ParentAfter is null || read.RequestedParentPathSha256 !=
                ApplicationIniFileBinding.Digest(parentPath)
            || read.RequestedDestinationPathSha256 != ApplicationIniFileBinding.Digest(sourcePath))
        {
            throw new InvalidDataException("Source leaf presence and its selected parent were not completely observed.");
        }
        var parent = ApplicationDirectoryFileBinding.Bind(parentPath,
            new ApplicationDirectoryObservation(frozen.Context, read.ParentBefore));
        // The record equality between the before and after bindings is what detects a parent that
        // changed between the two snapshots.
        if (parent != ApplicationDirectoryFileBinding.Bind(parentPath,
            new ApplicationDirectoryObservation(frozen.Context, read.ParentAfter)))
        {
            throw new InvalidDataException("Source parent changed during its observation.");
        }
        // Security comes from the frozen before and after parent security, checked against the
        // already bound parent.
        var security = ApplicationQuarantineSecurityEvidence.AcquireDirectory(
            frozen.BeforeParentSecurity, frozen.AfterParentSecurity, parent, parentPath);
        var result = new ApplicationQuarantineSourceParentEvidence
        {
            SchemaVersion = 1, Coverage = AcquiredCoverage,
            SourcePathSha256 = read.RequestedDestinationPathSha256, SourceResourceSha256 = resource, Parent = parent,
            ParentSecurity = security,
            StartedTimestamp = read.StartedTimestamp, EndedTimestamp = read.EndedTimestamp,
            LeafQueries = Array.AsReadOnly(read.LeafQueries.ToArray()),
            ParentPathQueries = Array.AsReadOnly(read.ParentPathQueries.Select(q =>
                new ApplicationQuarantinePathQuery
            {
                Capacity = q.Capacity, NativeResult = q.NativeResult, Win32Error = q.Win32Error,
                ExceptionType = q.ExceptionType, BufferIntact = q.BufferIntact
            }).ToArray()),
        };
        // If validation throws, the built record is discarded and the caller gets no evidence.
        validate(result);
        return result;
    }
    internal void Validate(string sourcePath, ApplicationDirectoryFileBinding root)
    {
        root.Validate(sourcePath);
        // Scalar root values are passed so that both root types share one core check.
        ValidateCore(sourcePath, root.PathSha256, root.ResourceDigest(), root.ContextDigest(), root.VolumeSerialNumber,
            root.Attributes);
    }
    internal void Validate(string sourcePath, ApplicationIniFileBinding root)
    {
        ValidateFileScope(sourcePath, root);
        ValidateCore(sourcePath, root.PathSha256, root.ResourceDigest(), root.ContextDigest(), root.VolumeSerialNumber,
            root.Attributes);
    }
    private static void ValidateFileScope(string path, ApplicationIniFileBinding root)
    {
        ApplicationIniFileBinding.ValidateContext(new ApplicationIniFileContext(root.MachineSha256, root.ActorSha256));
        // The requirements are schema version 1, a path hash equal to the digest of this path, a
        // path accepted by TryReadFilePath, a length from 0 to 4194304 bytes inclusive, a
        // non-negative allocation size and exactly one hard link. No attribute bit in mask
        // 0x441410 may be set.
        if (root.SchemaVersion != 1 || root.PathSha256 != ApplicationIniFileBinding.Digest(path)
            || !WindowsTrustVerifier.TryReadFilePath(path, out _) || root.Length < 0
            || root.Length > 4194304L
            || root.AllocationSize < 0 || root.HardLinkCount != 1
            || (root.Attributes & 0x441410u) != 0)
        {
            throw new InvalidDataException("Source file binding is incomplete or outside the selected ordinary file scope.");
        }
    }
    private void ValidateCore(string sourcePath, string pathHash, string resource, string context, ulong volume,
        uint attributes)
    {
        string parentPath = Path.GetDirectoryName(sourcePath) ?? throw new InvalidDataException(
            "Source parent path is missing.");
        // For example, StartedTimestamp 12 with EndedTimestamp 10 fails here, as does a record
        // holding three leaf queries.
        if (SchemaVersion != 1 || Coverage != AcquiredCoverage || SourcePathSha256 != pathHash ||
            SourceResourceSha256 != resource || Parent is null || ParentSecurity is null ||
            StartedTimestamp < 0 || EndedTimestamp < StartedTimestamp || LeafQueries is null || LeafQueries.Count != 2)
        {
            throw new InvalidDataException("Source parent evidence coverage or root pairing is incomplete.");
        }
        Parent.Validate(parentPath);
        ParentSecurity.Validate(Parent);
        ParentSecurity.ValidateInterval(StartedTimestamp, EndedTimestamp);
        // The parent must share the root's context and volume, and it must not have the same
        // resource digest as the root, since that would mean the parent is the acquired object
        // itself.
        if (Parent.ContextDigest() != context || Parent.VolumeSerialNumber != volume ||
            Parent.ResourceDigest() == resource)
        {
            throw new InvalidDataException("Source parent differs in context/volume or aliases its acquired root.");
        }
        for (int index = 0; index < LeafQueries.Count; index++)
        {
            var q = LeafQueries[index];
            // A null entry makes q?.Attributes null, which differs from attributes, so it throws
            // before q is dereferenced. With overall bounds 4 to 12, queries 5–8 then 8–11 pass
            // because touching ends are allowed, while 5–9 then 8–11 fail because they overlap.
            if (q?.Attributes != attributes || q.Win32Error is not null || q.ExceptionType is not null ||
                q.StartedTimestamp < StartedTimestamp || q.EndedTimestamp < q.StartedTimestamp ||
                q.EndedTimestamp > EndedTimestamp ||
                (index > 0 && q.StartedTimestamp < LeafQueries[index - 1].EndedTimestamp))
            {
                throw new InvalidDataException(
                    "Source presence lacks two ordered observations matching the acquired root attributes.");
            }
        }
        // Parent path queries are checked by the same helper the destination evidence uses, so
        // both sides follow one rule set.
        ApplicationQuarantineDestinationEvidence.ValidateParentPathQueries(ParentPathQueries);
    }
    /// <summary>
    /// The fixed text means logging this record never prints its hashes or timestamps.
    /// </summary>
    public override string ToString() =>
        "Acquired source parent and leaf presence (not atomic identity resolution or recovery authority)";
}

/// <summary>Selected-INI identity/content snapshot paired with two stream reads of the same file.</summary>
/// <param name="File">The stat/identity/content observation of the selected INI source.</param>
/// <param name="Before">The first stream read of the file.</param>
/// <param name="After">The second stream read of the file.</param>
internal sealed record ApplicationIniFileStreamsObservation(
    ApplicationIniFileObservation File, WindowsTrustFileStreamsRead Before, WindowsTrustFileStreamsRead After);

/// <summary>Bounded UTF-8 stream name and lengths only; stream content is intentionally not acquired.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineStreamEntry
{
    public required string Name { get; init; }
    public required long Size { get; init; }
    public required long AllocationSize { get; init; }
    /// <summary>
    /// The fixed text keeps the stream name and sizes out of string conversions and logs.
    /// </summary>
    public override string ToString() => "Captured stream metadata (content not acquired)";
}
