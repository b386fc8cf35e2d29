/*
 * Describes one bounded quarantine acquisition: its time window, any failure, the captured
 * snapshot and reads of destination and source-parent locations. The tree variant adds directory
 * previews, acquired files and directory reads under the same completeness rule. The read scope,
 * derived from a snapshot, requires directory coverage and tree limits together.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Apps;

internal record ApplicationQuarantineObservation(DateTimeOffset StartedAtUtc, DateTimeOffset CompletedAtUtc,
    ApplicationQuarantineAcquisitionFailure? Failure, ApplicationQuarantineSnapshot? Original)
{
    public IReadOnlyList<ApplicationQuarantineDestinationObservation> DestinationReads { get; init; } =
        Array.Empty<ApplicationQuarantineDestinationObservation>();

    public IReadOnlyList<ApplicationQuarantineDestinationObservation> SourceParentReads { get; init; } =
        Array.Empty<ApplicationQuarantineDestinationObservation>();

    /// <summary>
    /// False whenever a failure is recorded; otherwise the snapshot must hold a tree or file
    /// original, since the or pattern applies to Original.
    /// </summary>
    internal bool IsComplete => Failure is null && Original is { TreeOriginal: not null } or { FileOriginal: not null };
    internal bool MutationAuthorized => false;
    internal bool Atomic => false;

    /// <summary>
    /// Sealed so the tree record inherits this summary rather than a synthesized member listing.
    /// </summary>
    public sealed override string ToString() =>
        $"Bounded quarantine acquisition:complete={IsComplete};not recovery authority";
}

internal sealed record ApplicationQuarantineTreeObservation(DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc, ApplicationDirectoryPreview? Before, ApplicationDirectoryPreview? After,
    IReadOnlyList<ApplicationQuarantineTreeFileOriginal> AcquiredFiles,
    IReadOnlyList<ApplicationQuarantineDirectoryRead> DirectoryReads, ApplicationQuarantineAcquisitionFailure? Failure,
    ApplicationQuarantineSnapshot? Original) : ApplicationQuarantineObservation(StartedAtUtc, CompletedAtUtc,
    Failure, Original);

internal readonly record struct ApplicationQuarantineReadScope(bool IsDirectory,
    ApplicationQuarantineTreeLimits? TreeLimits)
{
    internal static ApplicationQuarantineReadScope For(ApplicationQuarantineSnapshot item) => new(item.IsDirectory,
        item.TreeOriginal?.Limits);

    /// <summary>
    /// A file snapshot whose TreeOriginal is set yields limits with IsDirectory false and is
    /// rejected.
    /// </summary>
    internal void Validate()
    {
        if (IsDirectory)
        {
            if (TreeLimits is null) throw new InvalidDataException("Tree acquisition limits are missing.");
            TreeLimits.Validate();
        }
        else if (TreeLimits is not null)
        {
            throw new InvalidDataException("File acquisition cannot claim directory coverage.");
        }
    }
}
