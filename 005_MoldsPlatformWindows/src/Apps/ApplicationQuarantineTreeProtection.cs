/*
 * Holds timestamped security evidence for an acquired directory tree, for the quarantine
 * destination parent and, in schema 2, for the source parent, and Validate checks that evidence
 * against the tree and snapshot. Validate runs in order: schema and coverage agreement with phase
 * ordering, then each directory's security against the two walks, then each file's security, then
 * destination parent consistency and timing, and finally the source parent checks. Any failed
 * check throws InvalidDataException. ApplicationQuarantineRootReference is a separate record of
 * four digest strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// System.Text.Json rejects any JSON property that does not map to a member, so unknown fields fail
/// deserialization.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineTreeProtection
{
    /// <summary>
    /// Pairs only with SchemaVersion 1, where both source parent fields must be null.
    /// </summary>
    internal const string AcquiredCoverage =
        "OwnerGroupDaclSubsetsAndRepeatedDestinationAbsence";
    /// <summary>
    /// Pairs only with SchemaVersion 2, where both source parent fields must be present.
    /// </summary>
    internal const string SourceParentCoverage =
        "OwnerGroupDaclSubsetsAndSourceParentAndDestinationObservations";
    public required int SchemaVersion { get; init; }
    public required string Coverage { get; init; }
    public required long StartedTimestamp { get; init; }
    public required long BeforeWalkStartedTimestamp { get; init; }
    public required long BeforeWalkEndedTimestamp { get; init; }
    public required long AfterWalkStartedTimestamp { get; init; }
    public required long AfterWalkEndedTimestamp { get; init; }
    public required long EndedTimestamp { get; init; }
    public required IReadOnlyList<ApplicationQuarantineDirectoryProtection>
        Directories { get; init; }
    public required ApplicationQuarantineDestinationEvidence DestinationBefore
    { get; init; }
    public required ApplicationQuarantineDestinationEvidence DestinationAfter
    { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineSourceParentEvidence? SourceParentBefore { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineSourceParentEvidence? SourceParentAfter { get; init; }
    internal void Validate(
        ApplicationQuarantineTreeOriginal tree,
        ApplicationQuarantineSnapshot item)
    {
        // Exactly one of these two shapes must hold; a mixed shape, such as schema 2 without
        // SourceParentAfter, matches neither and is rejected.
        bool acquired = SchemaVersion == 1
            && Coverage == AcquiredCoverage
            && SourceParentBefore is null
            && SourceParentAfter is null;
        bool withSourceParent = SchemaVersion == 2
            && Coverage == SourceParentCoverage
            && SourceParentBefore is not null
            && SourceParentAfter is not null;
        // The six timestamps must be non-decreasing, for example 0, 5, 9, 9, 12, 15 passes but
        // AfterWalkStartedTimestamp 8 fails; && binds tighter than ||, so the first term rejects
        // only when both shapes fail.
        if (!acquired && !withSourceParent || StartedTimestamp < 0
            || BeforeWalkStartedTimestamp < StartedTimestamp
            || BeforeWalkEndedTimestamp < BeforeWalkStartedTimestamp
            || AfterWalkStartedTimestamp < BeforeWalkEndedTimestamp
            || AfterWalkEndedTimestamp < AfterWalkStartedTimestamp
            || EndedTimestamp < AfterWalkEndedTimestamp || Directories is null
            || Directories.Count != tree.Directories.Count || Directories.Count > 128
            || DestinationBefore is null || DestinationAfter is null)
        {
            throw new InvalidDataException(
                "Tree protection coverage or phase intervals are incomplete.");
        }
        // ToDictionary throws ArgumentException if two tree paths differ only by case.
        var directoriesByPath = tree.Directories.ToDictionary(
            d => d.RelativePath, StringComparer.OrdinalIgnoreCase);
        // Equal counts, no case-insensitive repeats and every path found in the tree together mean
        // each tree directory is matched exactly once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directories)
        {
            if (directory is null || string.IsNullOrEmpty(directory.RelativePath)
                || !seen.Add(directory.RelativePath)
                || !directoriesByPath.TryGetValue(directory.RelativePath,
                    out var original) || directory.Security is null)
            {
                throw new InvalidDataException(
                    "Directory security selection is incomplete or duplicated.");
            }
            // After the nested check against the directory's first observation, the before read
            // must fall inside the before walk and the after read inside the after walk.
            directory.Security.Validate(original.Before);
            var before = directory.Security.BeforeContent;
            var after = directory.Security.AfterContent;
            if (before.StartedTimestamp < BeforeWalkStartedTimestamp
                || before.EndedTimestamp > BeforeWalkEndedTimestamp
                || after.StartedTimestamp < AfterWalkStartedTimestamp
                || after.EndedTimestamp > AfterWalkEndedTimestamp)
            {
                throw new InvalidDataException(
                    "Directory security is outside its acquired membership phases.");
            }
        }
        // Each file's evidence must sit between the walks: its before content starts no earlier
        // than the before walk's end, and its after content ends no later than the after walk's
        // start.
        foreach (var file in tree.Files)
        {
            var security = file.Original.SecurityEvidence;
            if (file.Original.SchemaVersion != 3 || security is null
                || security.BeforeContent.StartedTimestamp < BeforeWalkEndedTimestamp
                || security.AfterContent.EndedTimestamp > AfterWalkStartedTimestamp)
            {
                throw new InvalidDataException(
                    "Tree file security coverage is missing or outside the acquired content phase.");
            }
        }
        DestinationBefore.Validate(item.QuarantinePath);
        DestinationAfter.Validate(item.QuarantinePath);
        var parent = DestinationBefore.Parent;
        // The indexer throws KeyNotFoundException if the tree has no "." directory.
        var root = directoriesByPath["."].Before;
        // The destination parent must be the same in both observations, share the root's context
        // and volume, match no tree directory or file by resource digest, and keep an unchanged
        // descriptor from the first read to the last.
        if (parent != DestinationAfter.Parent
            || parent.ContextDigest() != root.ContextDigest()
            || parent.VolumeSerialNumber != root.VolumeSerialNumber
            || tree.Directories.Any(d => d.Before.ResourceDigest()
                == parent.ResourceDigest()) || tree.Files.Any(
            f => f.Original.FileBinding.ResourceDigest() == parent.ResourceDigest())
            || DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64
            != DestinationAfter.ParentSecurity.AfterContent.DescriptorBase64)
        {
            throw new InvalidDataException(
                "Destination parent identity,context,volume or security conflicts with the acquired tree.");
        }
        // Destination observations must bracket the walks: the first lies between StartedTimestamp
        // and the before walk's start, and the second between the after walk's end and
        // EndedTimestamp.
        if (DestinationBefore.ParentSecurity.BeforeContent.StartedTimestamp
            < StartedTimestamp || DestinationBefore.ParentSecurity.AfterContent
                .EndedTimestamp > BeforeWalkStartedTimestamp || DestinationAfter
                .ParentSecurity.BeforeContent.StartedTimestamp
                < AfterWalkEndedTimestamp || DestinationAfter.ParentSecurity
                .AfterContent.EndedTimestamp > EndedTimestamp)
        {
            throw new InvalidDataException(
                "Destination evidence does not bracket the tree acquisition phases.");
        }
        var sourceBefore = SourceParentBefore;
        var sourceAfter = SourceParentAfter;
        // Only schema 2 reaches this block, because the shape check at the top requires both
        // values there.
        if (sourceBefore is not null && sourceAfter is not null)
        {
            sourceBefore.Validate(item.OriginalPath, root);
            sourceAfter.Validate(item.OriginalPath, root);
            var sourceParent = sourceBefore.Parent;
            // When the source and destination parents share a resource digest, they must compare
            // equal and show the same first descriptor, so one directory cannot carry two
            // different security readings.
            if (sourceParent != sourceAfter.Parent
                || sourceBefore.ParentSecurity.BeforeContent.DescriptorBase64
                != sourceAfter.ParentSecurity.AfterContent.DescriptorBase64
                || tree.Directories.Any(d => d.Before.ResourceDigest()
                    == sourceParent.ResourceDigest()) || tree.Files.Any(
                f => f.Original.FileBinding.ResourceDigest()
                    == sourceParent.ResourceDigest())
                || (sourceParent.ResourceDigest() == parent.ResourceDigest()
                    && (sourceParent != parent
                        || sourceBefore.ParentSecurity.BeforeContent.DescriptorBase64
                        != DestinationBefore.ParentSecurity.BeforeContent.DescriptorBase64)))
            {
                throw new InvalidDataException(
                    "Source parent identity/security changed or conflicts with the acquired tree/destination parent.");
            }
            // Source observations wrap the destination ones, giving the nesting source,
            // destination, walks, destination, source; for example a source-before read ending at
            // 4 passes only if the destination-before read starts at 4 or later.
            if (sourceBefore.ParentSecurity.BeforeContent.StartedTimestamp
                < StartedTimestamp || sourceBefore.ParentSecurity.AfterContent
                    .EndedTimestamp > DestinationBefore.ParentSecurity
                    .BeforeContent.StartedTimestamp
                || sourceAfter.ParentSecurity.BeforeContent.StartedTimestamp
                < DestinationAfter.ParentSecurity.AfterContent.EndedTimestamp
                || sourceAfter.ParentSecurity.AfterContent.EndedTimestamp
                > EndedTimestamp)
            {
                throw new InvalidDataException(
                    "Source parent observations do not bracket destination and tree acquisition.");
            }
        }
    }
    /// <summary>
    /// A fixed label replaces the record's generated ToString, so timestamps and digests do not
    /// appear in string output.
    /// </summary>
    public override string ToString() =>
        "Acquired tree protection evidence (not full security,ownership or movement authority)";
}

/// <summary>
/// Positional record, so equality compares all four digest strings.
/// </summary>
internal sealed record ApplicationQuarantineRootReference(
    string MachineSha256,
    string ActorSha256,
    string ResourceSha256,
    string ContextSha256)
{
    /// <summary>
    /// Both accessors return the stored strings unchanged.
    /// </summary>
    internal string ResourceDigest() => ResourceSha256;
    internal string ContextDigest() => ContextSha256;
}
