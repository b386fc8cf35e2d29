/*
 * Declares the enums for handling a Profile Inspector distribution: archive entry roles,
 * verification statuses for the archive, entries and license, materialization statuses, and the
 * cleanup disposition of leftover files.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaProfileInspectorArchiveEntryRole
{
    RuntimeRequired,
    RuntimeLicense,
    DebugSymbolDiscarded
}

internal enum NvidiaProfileInspectorDistributionStatus
{
    Verified,
    EmptyArchive,
    ArchiveLengthMismatch,
    ArchiveSha256Mismatch,
    MalformedArchive,
    ArchiveEntrySetMismatch,
    UnsafeArchiveEntryPath,
    DuplicateArchiveEntry,
    ArchiveEntryLengthMismatch,
    ArchiveEntrySha256Mismatch,
    ArchiveEntryUnreadable,
    EmptyLicense,
    LicenseLengthMismatch,
    LicenseSha256Mismatch,
    /// <summary>
    /// Kept apart from LicenseSha256Mismatch because a Git blob SHA is computed over a "blob"
    /// header plus the content, so it differs from a plain hash of the same bytes.
    /// </summary>
    LicenseGitBlobShaMismatch,
    InvalidLicenseEncoding,
    RuntimeBundleMismatch
}

internal enum NvidiaProfileInspectorMaterializationStatus
{
    Materialized,
    InvalidDistributionResult,
    ProductionManifestMismatch,
    UnsafeDestination,
    DestinationAlreadyExists,
    DirectoryProtectionFailed,
    FileWriteFailed,
    FileProtectionFailed,
    FileVerificationFailed,
    ExactStoreVerificationFailed,
    CleanupFailedProtectedResidue
}

internal enum NvidiaProfileInspectorCleanupDisposition
{
    NotRequired,
    Removed,
    Quarantined,
    ProtectedResidue
}
