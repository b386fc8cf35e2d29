/*
 * Describes one pinned distribution: which release and archive it comes from, the archive's
 * entries with their sizes and SHA-256 hashes, where the license comes from, the runtime files
 * expected after extraction, and a set of flags. The constructor rejects null for every string and
 * sequence argument, but stores numbers and flags exactly as given, with no range checks. Each of
 * the two sequences is copied into a read-only array, so later changes to the caller's collection
 * do not show up here. The runtime file definitions are the list that bundle verification checks
 * files against, one position at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// One entry inside the archive, with both its stored and extracted sizes. Sha256 is meant to be
/// compared ordinally against Convert.ToHexString output, so it must be uppercase hex to ever
/// match.
/// </summary>
internal sealed record NvidiaProfileInspectorArchiveEntryDefinition(
    string FileName,
    NvidiaProfileInspectorArchiveEntryRole Role,
    long UncompressedByteLength,
    long CompressedByteLength,
    string Sha256);

/// <summary>
/// One expected runtime file. Verification checks that a file's byte count equals ByteLength and
/// that its uppercase hex SHA-256 equals Sha256 by ordinal comparison. For example, 10 expected
/// bytes against 9 actual bytes fails before any hash is computed.
/// </summary>
internal sealed record NvidiaProfileInspectorRuntimeFileDefinition(
    string FileName,
    NvidiaProfileInspectorArchiveEntryRole Role,
    long ByteLength,
    string Sha256);

/// <summary>
/// Immutable after construction: every property is get-only, and both lists are read-only wrappers
/// over private arrays.
/// </summary>
internal sealed class NvidiaProfileInspectorDistributionManifest
{
    /// <summary>
    /// Parameter order matters to callers because many neighbouring parameters share a type, such
    /// as the several string hashes and the six booleans in a row.
    /// </summary>
    public NvidiaProfileInspectorDistributionManifest(
        string schema, int schemaVersion, string repositoryCheckpoint, string version,
        string releaseTag, string annotatedTagObjectSha, string sourceCommitSha,
        long releaseId, long assetId, string archiveFileName, string archiveUrl,
        long archiveByteLength, string archiveSha256,
        IEnumerable<NvidiaProfileInspectorArchiveEntryDefinition> archiveEntries,
        string licenseSourceUrl, string licenseSourcePath, string licenseGitBlobSha,
        long licenseSourceByteLength, string licenseSourceSha256,
        string finalLicenseFileName, string licenseMapping,
        IEnumerable<NvidiaProfileInspectorRuntimeFileDefinition> runtimeFiles,
        bool pdbExcluded, bool runtimeAcquisitionIntegrated, bool legacyApplyEnabledByThisStage,
        bool npiExecutionAuthorized, bool productionReady, bool customerApplyAuthorized,
        string canonicalContentFingerprintSha256)
    {
        Schema = schema ?? throw new ArgumentNullException(nameof(schema));
        SchemaVersion = schemaVersion;
        RepositoryCheckpoint = repositoryCheckpoint ?? throw new ArgumentNullException(nameof(repositoryCheckpoint));
        Version = version ?? throw new ArgumentNullException(nameof(version));
        ReleaseTag = releaseTag ?? throw new ArgumentNullException(nameof(releaseTag));
        AnnotatedTagObjectSha = annotatedTagObjectSha ?? throw new ArgumentNullException(nameof(annotatedTagObjectSha));
        SourceCommitSha = sourceCommitSha ?? throw new ArgumentNullException(nameof(sourceCommitSha));
        ReleaseId = releaseId;
        AssetId = assetId;
        ArchiveFileName = archiveFileName ?? throw new ArgumentNullException(nameof(archiveFileName));
        ArchiveUrl = archiveUrl ?? throw new ArgumentNullException(nameof(archiveUrl));
        ArchiveByteLength = archiveByteLength;
        ArchiveSha256 = archiveSha256 ?? throw new ArgumentNullException(nameof(archiveSha256));
        // ToArray takes a snapshot of the sequence at this point, so a lazily built sequence is
        // enumerated exactly once, here.
        ArchiveEntries = Array.AsReadOnly((archiveEntries ?? throw new ArgumentNullException(nameof(archiveEntries))).ToArray());
        LicenseSourceUrl = licenseSourceUrl ?? throw new ArgumentNullException(nameof(licenseSourceUrl));
        LicenseSourcePath = licenseSourcePath ?? throw new ArgumentNullException(nameof(licenseSourcePath));
        LicenseGitBlobSha = licenseGitBlobSha ?? throw new ArgumentNullException(nameof(licenseGitBlobSha));
        LicenseSourceByteLength = licenseSourceByteLength;
        LicenseSourceSha256 = licenseSourceSha256 ?? throw new ArgumentNullException(nameof(licenseSourceSha256));
        FinalLicenseFileName = finalLicenseFileName ?? throw new ArgumentNullException(nameof(finalLicenseFileName));
        LicenseMapping = licenseMapping ?? throw new ArgumentNullException(nameof(licenseMapping));
        // The order of the runtime files is kept as given, and bundle verification depends on that
        // order.
        RuntimeFiles = Array.AsReadOnly((runtimeFiles ?? throw new ArgumentNullException(nameof(runtimeFiles))).ToArray());
        // The flags are copied without being checked against the file lists, so, for example,
        // PdbExcluded being true does not itself prove that no .pdb appears in RuntimeFiles.
        PdbExcluded = pdbExcluded;
        RuntimeAcquisitionIntegrated = runtimeAcquisitionIntegrated;
        LegacyApplyEnabledByThisStage = legacyApplyEnabledByThisStage;
        NpiExecutionAuthorized = npiExecutionAuthorized;
        ProductionReady = productionReady;
        CustomerApplyAuthorized = customerApplyAuthorized;
        CanonicalContentFingerprintSha256 = canonicalContentFingerprintSha256 ?? throw new ArgumentNullException(nameof(canonicalContentFingerprintSha256));
    }

    public string Schema { get; }
    public int SchemaVersion { get; }
    public string RepositoryCheckpoint { get; }
    public string Version { get; }
    public string ReleaseTag { get; }
    public string AnnotatedTagObjectSha { get; }
    public string SourceCommitSha { get; }
    public long ReleaseId { get; }
    public long AssetId { get; }
    public string ArchiveFileName { get; }
    public string ArchiveUrl { get; }
    public long ArchiveByteLength { get; }
    public string ArchiveSha256 { get; }
    /// <summary>
    /// Read-only view that callers cannot add to or remove from.
    /// </summary>
    public IReadOnlyList<NvidiaProfileInspectorArchiveEntryDefinition> ArchiveEntries { get; }
    public string LicenseSourceUrl { get; }
    public string LicenseSourcePath { get; }
    public string LicenseGitBlobSha { get; }
    public long LicenseSourceByteLength { get; }
    public string LicenseSourceSha256 { get; }
    public string FinalLicenseFileName { get; }
    public string LicenseMapping { get; }
    /// <summary>
    /// Read-only view, in the same order the constructor received.
    /// </summary>
    public IReadOnlyList<NvidiaProfileInspectorRuntimeFileDefinition> RuntimeFiles { get; }
    public bool PdbExcluded { get; }
    public bool RuntimeAcquisitionIntegrated { get; }
    public bool LegacyApplyEnabledByThisStage { get; }
    public bool NpiExecutionAuthorized { get; }
    public bool ProductionReady { get; }
    public bool CustomerApplyAuthorized { get; }
    public string CanonicalContentFingerprintSha256 { get; }
}
