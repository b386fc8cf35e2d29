/*
 * Checks a downloaded release archive and a separately supplied license file against a manifest of
 * pinned names, lengths and hashes, and builds a runtime bundle only when every check passes.
 * Validate passes the pinned production manifest to ValidateAgainstManifest. That method first
 * checks that the manifest is internally consistent, including a fingerprint over its canonical
 * text form. It then checks the archive's length and SHA-256, opens it in memory through
 * ReadAndVerifyArchive and ReadAndVerifyEntry, checks the license bytes, and finally builds and
 * rechecks the bundle. A failed check returns a failed result carrying a status and message
 * instead of throwing, and the debug-symbol entry is read and hashed but never placed in the
 * bundle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Molds.Platform.Windows.Gpu;

internal static class NvidiaProfileInspectorDistributionTrust
{
    /// <summary>
    /// Archive entry names in the order the manifest must list them. ManifestIsInternallyConsistent
    /// compares ArchiveEntries against this sequence ordinally, so reordering one without the other
    /// fails the check.
    /// </summary>
    private static readonly string[] ExpectedArchiveFileNames =
    [
        ReferenceFileName,
        ExecutableFileName,
        ConfigFileName,
        PdbFileName
    ];

    /// <summary>
    /// Runtime file names in their required manifest order, with the license first. The runtime
    /// files are built in this order, and RuntimeBundleMatchesManifest pairs bundle files with
    /// manifest definitions by index.
    /// </summary>
    private static readonly string[] ExpectedRuntimeFileNames =
    [
        RuntimeLicenseFileName,
        ReferenceFileName,
        ExecutableFileName,
        ConfigFileName
    ];

    /// <summary>
    /// Pinned values behind the production manifest. SHA-256 values are 64 uppercase hex characters
    /// and Git SHA-1 values are 40 lowercase ones. These are exactly the forms IsUpperSha256 and
    /// IsLowerSha1 accept and that ComputeSha256 and ComputeGitBlobSha produce, so hashes are
    /// compared ordinally with no case folding.
    /// </summary>
    internal const string Schema = "molds.nvidia.npi-distribution-trust";
    internal const int SchemaVersion = 1;
    internal const string RepositoryCheckpoint = "4116634513910acc357e2914923df409de9014c0";
    internal const string Version = "3.0.2.1";
    internal const string ReleaseTag = "v3.0.2.1";
    internal const string AnnotatedTagObjectSha = "d29294810a59f9e76ea71c358caa2d5bebebff44";
    internal const string SourceCommitSha = "bedb800569384eda737cb7aa596fbd97b5d6863c";
    internal const long ReleaseId = 349111084L;
    internal const long AssetId = 466969280L;
    internal const string ArchiveFileName = "nvidiaProfileInspector.zip";
    internal const string ArchiveUrl = "https://github.com/Orbmu2k/nvidiaProfileInspector/releases/download/v3.0.2.1/nvidiaProfileInspector.zip";
    internal const long ArchiveByteLength = 433354L;
    internal const string ArchiveSha256 = "88DCF3514111E8DE630688467C03C36D8C2A8AD9EBC8073F27C069F82B75BB40";
    internal const string LicenseSourceUrl = "https://raw.githubusercontent.com/Orbmu2k/nvidiaProfileInspector/bedb800569384eda737cb7aa596fbd97b5d6863c/LICENSE";
    internal const string LicenseSourcePath = "LICENSE";
    internal const string LicenseGitBlobSha = "f8ebc81293c90fcff1b0c7af1035eaf38350fe96";
    internal const long LicenseSourceByteLength = 1074L;
    internal const string RuntimeLicenseFileName = "LICENSE.txt";
    internal const string LicenseMapping = "FilenameOnlyByteIdentical";
    /// <summary>
    /// Serves both as the manifest's source-license hash and as the runtime license file's hash.
    /// ManifestIsInternallyConsistent requires the two to be equal because the runtime license is
    /// the source license bytes, unchanged.
    /// </summary>
    internal const string RuntimeLicenseSha256 = "0B116ABACB4C7DCAAE7C32784627D0501A23931759B504BABF2D3CA979D1EEAC";
    internal const string ReferenceFileName = "Reference.xml";
    internal const long ReferenceByteLength = 873663L;
    internal const long ReferenceCompressedByteLength = 90009L;
    internal const string ReferenceSha256 = "0EA7B055AEE5C543047243D2DD7ABDD1B8C6D96F5D2B7BB5FE17BE8130E005EF";
    internal const string ExecutableFileName = "nvidiaProfileInspector.exe";
    internal const long ExecutableByteLength = 1043456L;
    internal const long ExecutableCompressedByteLength = 246068L;
    internal const string ExecutableSha256 = "1EBD8129B3C564BF226291FB3344819FD59668066F0C5E03334A69A04A62859E";
    internal const string ConfigFileName = "nvidiaProfileInspector.exe.config";
    internal const long ConfigByteLength = 174L;
    internal const long ConfigCompressedByteLength = 129L;
    internal const string ConfigSha256 = "051099983B896673909E01A1F631B6652ABB88DA95C9F06F3EFEF4BE033091FA";
    internal const string PdbFileName = "nvidiaProfileInspector.pdb";
    internal const long PdbByteLength = 174352L;
    internal const long PdbCompressedByteLength = 96418L;
    internal const string PdbSha256 = "030AD196F65455D900D82FD3942BA9FADB815EF9C457F3EB69CB94C5540CF0B4";
    /// <summary>
    /// Must equal ComputeCanonicalContentFingerprint of the production manifest. If any other
    /// pinned value changes without recomputing this, every Validate call fails the consistency
    /// check and returns RuntimeBundleMismatch.
    /// </summary>
    internal const string CanonicalContentFingerprintSha256 = "34CAF44C5DCAEB7135E6C8C0FC9DDE2F5FD15DE9CFD0376B8D5BBF1B6FC97729";

    /// <summary>
    /// Built once when the type is initialized. Every Validate call checks this same instance,
    /// whose authority and readiness flags are all false.
    /// </summary>
    internal static NvidiaProfileInspectorDistributionManifest Manifest { get; } =
        CreateProductionManifest();

    /// <summary>
    /// Entry point for the production manifest. The archive and license are passed as separate
    /// buffers because the license is not inside the archive and is checked against its own pinned
    /// identity.
    /// </summary>
    internal static NvidiaProfileInspectorDistributionResult Validate(
        ReadOnlyMemory<byte> archiveBytes,
        ReadOnlyMemory<byte> licenseBytes)
    {
        return ValidateAgainstManifest(Manifest, archiveBytes, licenseBytes);
    }

    internal static NvidiaProfileInspectorDistributionResult ValidateAgainstManifest(
        NvidiaProfileInspectorDistributionManifest manifest,
        ReadOnlyMemory<byte> archiveBytes,
        ReadOnlyMemory<byte> licenseBytes)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The manifest is checked before any input bytes are examined, so an inconsistent manifest
        // is reported even for correct inputs. That case reuses the RuntimeBundleMismatch status.
        if (!ManifestIsInternallyConsistent(manifest))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.RuntimeBundleMismatch,
                "The NVIDIA Profile Inspector distribution manifest is internally inconsistent.");
        }

        if (archiveBytes.IsEmpty)
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.EmptyArchive,
                "The NVIDIA Profile Inspector release archive is empty.");
        }

        // Length is compared before hashing, so a wrong-sized archive is rejected cheaply. An
        // empty archive would also fail here, but it gets its own status above.
        if (archiveBytes.Length != manifest.ArchiveByteLength)
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.ArchiveLengthMismatch,
                "The NVIDIA Profile Inspector release archive length does not match the pinned manifest.");
        }

        // The bytes are copied once. The whole-archive hash, the zip reader and the payloads taken
        // into the bundle all come from this copy, so later writes to the caller's memory cannot
        // change what was verified.
        var archiveCopy = archiveBytes.ToArray();
        if (!ComputeSha256(archiveCopy).Equals(
                manifest.ArchiveSha256,
                StringComparison.Ordinal))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.ArchiveSha256Mismatch,
                "The NVIDIA Profile Inspector release archive hash does not match the pinned manifest.");
        }

        // The zip is opened only after the whole-archive hash matches, so the parser only sees
        // bytes that hash to the manifest's pinned value.
        var archiveRead = ReadAndVerifyArchive(manifest, archiveCopy);
        if (archiveRead.Failure is { } archiveFailure)
        {
            return archiveFailure;
        }

        // The license is examined only after the archive passes, so an archive failure is reported
        // first even when the license is also wrong.
        if (licenseBytes.IsEmpty)
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.EmptyLicense,
                "The NVIDIA Profile Inspector source license is empty.");
        }

        if (licenseBytes.Length != manifest.LicenseSourceByteLength)
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.LicenseLengthMismatch,
                "The NVIDIA Profile Inspector source license length does not match the pinned manifest.");
        }

        var licenseCopy = licenseBytes.ToArray();
        if (!ComputeSha256(licenseCopy).Equals(
                manifest.LicenseSourceSha256,
                StringComparison.Ordinal))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.LicenseSha256Mismatch,
                "The NVIDIA Profile Inspector source license hash does not match the pinned manifest.");
        }

        // The same bytes must also match the pinned Git blob hash, which ties them to the file as
        // stored in the source repository. See ComputeGitBlobSha for how it is derived.
        if (!ComputeGitBlobSha(licenseCopy).Equals(
                manifest.LicenseGitBlobSha,
                StringComparison.Ordinal))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.LicenseGitBlobShaMismatch,
                "The NVIDIA Profile Inspector source license Git blob identity does not match the pinned manifest.");
        }

        // An encoding check runs on top of the hashes, rejecting CR, a BOM, a missing final LF or
        // invalid UTF-8.
        if (!LicenseEncodingIsExact(licenseCopy))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.InvalidLicenseEncoding,
                "The NVIDIA Profile Inspector source license encoding is not the pinned UTF-8 LF form.");
        }

        // Runtime files are built in manifest order. The license name takes the verified license
        // copy, and every other name must map to a payload read from the archive. The debug-symbol
        // payload is not named in RuntimeFiles, so it is dropped here.
        var runtimeFiles = new List<NvidiaProfileInspectorRuntimeFile>(
            manifest.RuntimeFiles.Count);
        foreach (var definition in manifest.RuntimeFiles)
        {
            byte[] payload;
            if (definition.FileName.Equals(
                    manifest.FinalLicenseFileName,
                    StringComparison.Ordinal))
            {
                payload = licenseCopy;
            }
            else if (!archiveRead.Payloads.TryGetValue(
                         definition.FileName,
                         out payload!))
            {
                return Failed(
                    NvidiaProfileInspectorDistributionStatus.RuntimeBundleMismatch,
                    "The verified NVIDIA Profile Inspector archive cannot satisfy the runtime bundle manifest.");
            }

            // Each payload is checked again against its runtime definition, and a null result is
            // treated as a mismatch for the whole validation.
            var runtimeFile = NvidiaProfileInspectorRuntimeFile.TryCreateVerified(
                definition,
                payload);
            if (runtimeFile is null)
            {
                return Failed(
                    NvidiaProfileInspectorDistributionStatus.RuntimeBundleMismatch,
                    "The verified NVIDIA Profile Inspector runtime file does not match the pinned manifest.");
            }

            runtimeFiles.Add(runtimeFile);
        }

        // The bundle is checked twice: once by its own factory against the manifest's definitions,
        // then by RuntimeBundleMatchesManifest, which rehashes every file and checks the bundle's
        // flags.
        var bundle = NvidiaProfileInspectorRuntimeBundle.TryCreateVerified(
            runtimeFiles,
            manifest.RuntimeFiles);
        if (bundle is null || !RuntimeBundleMatchesManifest(manifest, bundle))
        {
            return Failed(
                NvidiaProfileInspectorDistributionStatus.RuntimeBundleMismatch,
                "The verified NVIDIA Profile Inspector runtime bundle does not match the pinned manifest.");
        }

        return NvidiaProfileInspectorDistributionResult.Verified(bundle);
    }

    /// <summary>
    /// Writes the manifest as one name=value line per field, each ending in LF, in a fixed order,
    /// and returns the uppercase SHA-256 of that UTF-8 text. The stored fingerprint is not part of
    /// the input. Each archive entry and runtime file adds its own line with fields joined by '|';
    /// for example, the config entry becomes
    /// archiveEntry=&lt;name&gt;|RuntimeRequired|174|129|&lt;hash&gt;. Reordering or renaming any
    /// line changes every fingerprint.
    /// </summary>
    internal static string ComputeCanonicalContentFingerprint(
        NvidiaProfileInspectorDistributionManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var builder = new StringBuilder();
        AppendField(builder, "schema", manifest.Schema);
        AppendField(
            builder,
            "schemaVersion",
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, "repositoryCheckpoint", manifest.RepositoryCheckpoint);
        AppendField(builder, "version", manifest.Version);
        AppendField(builder, "releaseTag", manifest.ReleaseTag);
        AppendField(builder, "annotatedTagObjectSha", manifest.AnnotatedTagObjectSha);
        AppendField(builder, "sourceCommitSha", manifest.SourceCommitSha);
        AppendField(
            builder,
            "releaseId",
            manifest.ReleaseId.ToString(CultureInfo.InvariantCulture));
        AppendField(
            builder,
            "assetId",
            manifest.AssetId.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, "archiveFileName", manifest.ArchiveFileName);
        AppendField(builder, "archiveUrl", manifest.ArchiveUrl);
        AppendField(
            builder,
            "archiveByteLength",
            manifest.ArchiveByteLength.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, "archiveSha256", manifest.ArchiveSha256);
        // Entries are written in list order, so two manifests holding the same entries in a
        // different order give different fingerprints.
        foreach (var entry in manifest.ArchiveEntries)
        {
            AppendField(
                builder,
                "archiveEntry",
                string.Join(
                    '|',
                    entry.FileName,
                    entry.Role,
                    entry.UncompressedByteLength.ToString(CultureInfo.InvariantCulture),
                    entry.CompressedByteLength.ToString(CultureInfo.InvariantCulture),
                    entry.Sha256));
        }

        AppendField(builder, "licenseSourceUrl", manifest.LicenseSourceUrl);
        AppendField(builder, "licenseSourcePath", manifest.LicenseSourcePath);
        AppendField(builder, "licenseGitBlobSha", manifest.LicenseGitBlobSha);
        AppendField(
            builder,
            "licenseSourceByteLength",
            manifest.LicenseSourceByteLength.ToString(CultureInfo.InvariantCulture));
        AppendField(builder, "licenseSourceSha256", manifest.LicenseSourceSha256);
        AppendField(builder, "finalLicenseFileName", manifest.FinalLicenseFileName);
        AppendField(builder, "licenseMapping", manifest.LicenseMapping);
        foreach (var runtimeFile in manifest.RuntimeFiles)
        {
            AppendField(
                builder,
                "runtimeFile",
                string.Join(
                    '|',
                    runtimeFile.FileName,
                    runtimeFile.Role,
                    runtimeFile.ByteLength.ToString(CultureInfo.InvariantCulture),
                    runtimeFile.Sha256));
        }

        // FormatBoolean writes lowercase true/false, so the text does not depend on bool.ToString,
        // which gives True/False.
        AppendField(builder, "pdbExcluded", FormatBoolean(manifest.PdbExcluded));
        AppendField(
            builder,
            "runtimeAcquisitionIntegrated",
            FormatBoolean(manifest.RuntimeAcquisitionIntegrated));
        AppendField(
            builder,
            "legacyApplyEnabledByThisStage",
            FormatBoolean(manifest.LegacyApplyEnabledByThisStage));
        AppendField(
            builder,
            "npiExecutionAuthorized",
            FormatBoolean(manifest.NpiExecutionAuthorized));
        AppendField(
            builder,
            "productionReady",
            FormatBoolean(manifest.ProductionReady));
        AppendField(
            builder,
            "customerApplyAuthorized",
            FormatBoolean(manifest.CustomerApplyAuthorized));
        // The result has the same uppercase hex form that IsUpperSha256 requires of the stored
        // fingerprint.
        return ComputeSha256(Encoding.UTF8.GetBytes(builder.ToString()));
    }

    /// <summary>
    /// Builds the manifest from the constants above. The archive list holds four entries, and the
    /// debug-symbol one is marked DebugSymbolDiscarded. The runtime list holds the license plus the
    /// three runtime-required entries, repeating their archive lengths and hashes. pdbExcluded is
    /// true and every authority or readiness flag is false, which ManifestIsInternallyConsistent
    /// requires.
    /// </summary>
    private static NvidiaProfileInspectorDistributionManifest
        CreateProductionManifest()
    {
        return new NvidiaProfileInspectorDistributionManifest(
            Schema,
            SchemaVersion,
            RepositoryCheckpoint,
            Version,
            ReleaseTag,
            AnnotatedTagObjectSha,
            SourceCommitSha,
            ReleaseId,
            AssetId,
            ArchiveFileName,
            ArchiveUrl,
            ArchiveByteLength,
            ArchiveSha256,
            [
                new NvidiaProfileInspectorArchiveEntryDefinition(
                    ReferenceFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ReferenceByteLength,
                    ReferenceCompressedByteLength,
                    ReferenceSha256),
                new NvidiaProfileInspectorArchiveEntryDefinition(
                    ExecutableFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ExecutableByteLength,
                    ExecutableCompressedByteLength,
                    ExecutableSha256),
                new NvidiaProfileInspectorArchiveEntryDefinition(
                    ConfigFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ConfigByteLength,
                    ConfigCompressedByteLength,
                    ConfigSha256),
                new NvidiaProfileInspectorArchiveEntryDefinition(
                    PdbFileName,
                    NvidiaProfileInspectorArchiveEntryRole.DebugSymbolDiscarded,
                    PdbByteLength,
                    PdbCompressedByteLength,
                    PdbSha256)
            ],
            LicenseSourceUrl,
            LicenseSourcePath,
            LicenseGitBlobSha,
            LicenseSourceByteLength,
            RuntimeLicenseSha256,
            RuntimeLicenseFileName,
            LicenseMapping,
            [
                new NvidiaProfileInspectorRuntimeFileDefinition(
                    RuntimeLicenseFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeLicense,
                    LicenseSourceByteLength,
                    RuntimeLicenseSha256),
                new NvidiaProfileInspectorRuntimeFileDefinition(
                    ReferenceFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ReferenceByteLength,
                    ReferenceSha256),
                new NvidiaProfileInspectorRuntimeFileDefinition(
                    ExecutableFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ExecutableByteLength,
                    ExecutableSha256),
                new NvidiaProfileInspectorRuntimeFileDefinition(
                    ConfigFileName,
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired,
                    ConfigByteLength,
                    ConfigSha256)
            ],
            pdbExcluded: true,
            runtimeAcquisitionIntegrated: false,
            legacyApplyEnabledByThisStage: false,
            npiExecutionAuthorized: false,
            productionReady: false,
            customerApplyAuthorized: false,
            CanonicalContentFingerprintSha256);
    }

    /// <summary>
    /// Returns false at the first broken rule. The archive file name, license path, final license
    /// name and license mapping must equal the constants exactly. Other fields only need the right
    /// shape: positive numbers, the correct hex hash form, and non-blank text without line breaks,
    /// '=', '|' or NUL. The flags must hold the fixed values of the production manifest.
    /// </summary>
    private static bool ManifestIsInternallyConsistent(
        NvidiaProfileInspectorDistributionManifest manifest)
    {
        if (!CanonicalScalarIsSafe(manifest.Schema) ||
            manifest.SchemaVersion <= 0 ||
            !IsLowerSha1(manifest.RepositoryCheckpoint) ||
            !CanonicalScalarIsSafe(manifest.Version) ||
            !CanonicalScalarIsSafe(manifest.ReleaseTag) ||
            !IsLowerSha1(manifest.AnnotatedTagObjectSha) ||
            !IsLowerSha1(manifest.SourceCommitSha) ||
            manifest.ReleaseId <= 0 ||
            manifest.AssetId <= 0 ||
            !manifest.ArchiveFileName.Equals(ArchiveFileName, StringComparison.Ordinal) ||
            !CanonicalScalarIsSafe(manifest.ArchiveUrl) ||
            manifest.ArchiveByteLength <= 0 ||
            !IsUpperSha256(manifest.ArchiveSha256) ||
            !CanonicalScalarIsSafe(manifest.LicenseSourceUrl) ||
            !manifest.LicenseSourcePath.Equals(
                LicenseSourcePath,
                StringComparison.Ordinal) ||
            !IsLowerSha1(manifest.LicenseGitBlobSha) ||
            !manifest.FinalLicenseFileName.Equals(
                RuntimeLicenseFileName,
                StringComparison.Ordinal) ||
            !manifest.LicenseMapping.Equals(
                LicenseMapping,
                StringComparison.Ordinal) ||
            manifest.LicenseSourceByteLength <= 0 ||
            !IsUpperSha256(manifest.LicenseSourceSha256) ||
            manifest.ArchiveEntries.Any(entry => entry is null) ||
            manifest.RuntimeFiles.Any(file => file is null) ||
            manifest.ArchiveEntries.Count != ExpectedArchiveFileNames.Length ||
            manifest.RuntimeFiles.Count != ExpectedRuntimeFileNames.Length ||
            !manifest.PdbExcluded ||
            manifest.RuntimeAcquisitionIntegrated ||
            manifest.LegacyApplyEnabledByThisStage ||
            manifest.NpiExecutionAuthorized ||
            manifest.ProductionReady ||
            manifest.CustomerApplyAuthorized ||
            !IsUpperSha256(manifest.CanonicalContentFingerprintSha256))
        {
            return false;
        }

        // Runs only after null items and wrong counts have been rejected above, so reading
        // FileName cannot hit a null item. Both name lists must equal the expected lists in order.
        // The duplicate check also refuses names that differ only by case.
        if (!manifest.ArchiveEntries.Select(entry => entry.FileName).SequenceEqual(
                ExpectedArchiveFileNames,
                StringComparer.Ordinal) ||
            !manifest.RuntimeFiles.Select(file => file.FileName).SequenceEqual(
                ExpectedRuntimeFileNames,
                StringComparer.Ordinal) ||
            HasDuplicateNames(manifest.ArchiveEntries.Select(entry => entry.FileName)) ||
            HasDuplicateNames(manifest.RuntimeFiles.Select(file => file.FileName)))
        {
            return false;
        }

        // The role follows from the name: only the debug-symbol entry may be DebugSymbolDiscarded,
        // and every other entry must be RuntimeRequired.
        foreach (var entry in manifest.ArchiveEntries)
        {
            var expectedRole = entry.FileName.Equals(
                PdbFileName,
                StringComparison.Ordinal)
                ? NvidiaProfileInspectorArchiveEntryRole.DebugSymbolDiscarded
                : NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired;
            // Capping UncompressedByteLength at int.MaxValue keeps the checked cast to an array
            // size in ReadAndVerifyEntry within range for any consistent manifest.
            if (entry.Role != expectedRole ||
                !CanonicalScalarIsSafe(entry.FileName) ||
                entry.UncompressedByteLength <= 0 ||
                entry.UncompressedByteLength > int.MaxValue ||
                entry.CompressedByteLength <= 0 ||
                !IsUpperSha256(entry.Sha256))
            {
                return false;
            }
        }

        foreach (var runtimeFile in manifest.RuntimeFiles)
        {
            var expectedRole = runtimeFile.FileName.Equals(
                RuntimeLicenseFileName,
                StringComparison.Ordinal)
                ? NvidiaProfileInspectorArchiveEntryRole.RuntimeLicense
                : NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired;
            if (runtimeFile.Role != expectedRole ||
                !CanonicalScalarIsSafe(runtimeFile.FileName) ||
                runtimeFile.ByteLength <= 0 ||
                runtimeFile.ByteLength > int.MaxValue ||
                !IsUpperSha256(runtimeFile.Sha256))
            {
                return false;
            }

            // The runtime license has no archive entry, so it must instead repeat the source
            // license length and hash, and the archive lookup below is skipped.
            if (runtimeFile.FileName.Equals(
                    RuntimeLicenseFileName,
                    StringComparison.Ordinal))
            {
                if (runtimeFile.ByteLength != manifest.LicenseSourceByteLength ||
                    !runtimeFile.Sha256.Equals(
                        manifest.LicenseSourceSha256,
                        StringComparison.Ordinal))
                {
                    return false;
                }

                continue;
            }

            // Names were proven unique above, so SingleOrDefault yields the single matching entry
            // or null and does not throw. The runtime file must repeat that entry's uncompressed
            // length and hash exactly, which keeps the two lists from drifting apart.
            var matchingArchiveEntry = manifest.ArchiveEntries.SingleOrDefault(entry =>
                entry.FileName.Equals(runtimeFile.FileName, StringComparison.Ordinal));
            if (matchingArchiveEntry is null ||
                matchingArchiveEntry.Role !=
                    NvidiaProfileInspectorArchiveEntryRole.RuntimeRequired ||
                matchingArchiveEntry.UncompressedByteLength !=
                    runtimeFile.ByteLength ||
                !matchingArchiveEntry.Sha256.Equals(
                    runtimeFile.Sha256,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        // This check comes last. Because the fingerprint covers every other field, editing any
        // value without recomputing it fails here.
        return ComputeCanonicalContentFingerprint(manifest).Equals(
            manifest.CanonicalContentFingerprintSha256,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Makes two passes over the zip entries. The first checks every name and duplicate before
    /// anything is decompressed; the second reads and hashes each entry against its definition. A
    /// pass maps each entry name to its full decompressed bytes. InvalidDataException, IOException
    /// and NotSupportedException become MalformedArchive, and other exception types propagate.
    /// </summary>
    private static ArchiveReadResult ReadAndVerifyArchive(
        NvidiaProfileInspectorDistributionManifest manifest,
        byte[] archiveBytes)
    {
        try
        {
            using var archiveStream = new MemoryStream(archiveBytes, writable: false);
            using var archive = new ZipArchive(
                archiveStream,
                ZipArchiveMode.Read,
                leaveOpen: false);
            // Two sets catch both exact repeats and names that differ only in case, such as
            // Reference.xml and reference.xml, which would name the same file on a
            // case-insensitive file system.
            var seenCaseSensitive = new HashSet<string>(StringComparer.Ordinal);
            var seenCaseInsensitive = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                if (!ArchiveEntryNameIsSafe(entry))
                {
                    return ArchiveReadResult.Fail(Failed(
                        NvidiaProfileInspectorDistributionStatus.UnsafeArchiveEntryPath,
                        "The NVIDIA Profile Inspector archive contains an unsafe entry path."));
                }

                if (!seenCaseSensitive.Add(entry.FullName) ||
                    !seenCaseInsensitive.Add(entry.FullName))
                {
                    return ArchiveReadResult.Fail(Failed(
                        NvidiaProfileInspectorDistributionStatus.DuplicateArchiveEntry,
                        "The NVIDIA Profile Inspector archive contains a duplicate entry."));
                }
            }

            // Equal counts plus equal name sets mean the archive holds exactly the manifest's
            // names. With duplicates already refused, the dictionary lookup below cannot miss.
            if (archive.Entries.Count != manifest.ArchiveEntries.Count ||
                !seenCaseSensitive.SetEquals(
                    manifest.ArchiveEntries.Select(entry => entry.FileName)))
            {
                return ArchiveReadResult.Fail(Failed(
                    NvidiaProfileInspectorDistributionStatus.ArchiveEntrySetMismatch,
                    "The NVIDIA Profile Inspector archive entry set does not match the pinned manifest."));
            }

            var definitionsByPath = manifest.ArchiveEntries.ToDictionary(
                entry => entry.FileName,
                StringComparer.Ordinal);
            var payloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var entry in archive.Entries)
            {
                var definition = definitionsByPath[entry.FullName];
                var entryBytes = ReadAndVerifyEntry(entry, definition);
                if (entryBytes.Failure is { } entryFailure)
                {
                    return ArchiveReadResult.Fail(entryFailure);
                }

                payloads.Add(entry.FullName, entryBytes.Payload);
            }

            return ArchiveReadResult.Pass(payloads);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or NotSupportedException)
        {
            return ArchiveReadResult.Fail(Failed(
                NvidiaProfileInspectorDistributionStatus.MalformedArchive,
                "The NVIDIA Profile Inspector release archive is malformed or unreadable."));
        }
    }

    /// <summary>
    /// Header lengths are compared before decompressing. The stream is then read to exactly the
    /// pinned size and must end there, so a header whose sizes disagree with the data is caught as
    /// either truncation or excess. The hash is taken over the bytes actually read, not over
    /// anything the header claims.
    /// </summary>
    private static EntryReadResult ReadAndVerifyEntry(
        ZipArchiveEntry entry,
        NvidiaProfileInspectorArchiveEntryDefinition definition)
    {
        try
        {
            if (entry.Length != definition.UncompressedByteLength ||
                entry.CompressedLength != definition.CompressedByteLength)
            {
                return EntryReadResult.Fail(Failed(
                    NvidiaProfileInspectorDistributionStatus.ArchiveEntryLengthMismatch,
                    "An NVIDIA Profile Inspector archive entry length does not match the pinned manifest."));
            }

            // The checked cast throws OverflowException for sizes beyond int.MaxValue, and the
            // catch below turns that into ArchiveEntryUnreadable.
            var payload = new byte[checked((int)definition.UncompressedByteLength)];
            using var entryStream = entry.Open();
            var offset = 0;
            // Read may return fewer bytes than asked, so the loop keeps going until the buffer is
            // full. For example, the 174-byte config may arrive in one read or in several. A zero
            // return means the stream ended early.
            while (offset < payload.Length)
            {
                var bytesRead = entryStream.Read(payload, offset, payload.Length - offset);
                if (bytesRead == 0)
                {
                    return EntryReadResult.Fail(Failed(
                        NvidiaProfileInspectorDistributionStatus.ArchiveEntryLengthMismatch,
                        "An NVIDIA Profile Inspector archive entry payload is truncated."));
                }

                offset += bytesRead;
            }

            // One extra byte read after the buffer is full shows that the entry decompresses to
            // more than its pinned length.
            if (entryStream.ReadByte() != -1)
            {
                return EntryReadResult.Fail(Failed(
                    NvidiaProfileInspectorDistributionStatus.ArchiveEntryLengthMismatch,
                    "An NVIDIA Profile Inspector archive entry exceeds its pinned length."));
            }

            if (!ComputeSha256(payload).Equals(
                    definition.Sha256,
                    StringComparison.Ordinal))
            {
                return EntryReadResult.Fail(Failed(
                    NvidiaProfileInspectorDistributionStatus.ArchiveEntrySha256Mismatch,
                    "An NVIDIA Profile Inspector archive entry hash does not match the pinned manifest."));
            }

            return EntryReadResult.Pass(payload);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or NotSupportedException or OverflowException)
        {
            return EntryReadResult.Fail(Failed(
                NvidiaProfileInspectorDistributionStatus.ArchiveEntryUnreadable,
                "An NVIDIA Profile Inspector archive entry could not be read completely."));
        }
    }

    /// <summary>
    /// Accepts only a flat, non-empty file name. Name equal to FullName means there is no directory
    /// part, and '..', both slash kinds, ':' and NUL are refused. Entries whose external attributes
    /// have bit 0x10 set are also refused.
    /// </summary>
    private static bool ArchiveEntryNameIsSafe(ZipArchiveEntry entry)
    {
        var fullName = entry.FullName;
        return !string.IsNullOrEmpty(fullName) &&
            entry.Name.Equals(fullName, StringComparison.Ordinal) &&
            !fullName.Contains("..", StringComparison.Ordinal) &&
            fullName.IndexOfAny(['/', '\\', ':', '\0']) < 0 &&
            (entry.ExternalAttributes & 0x10) == 0;
    }

    /// <summary>
    /// Requires the exact stored form of the text: a final LF, no CR anywhere and no UTF-8
    /// byte-order mark. For example, bytes ending in CR LF fail both the CR test and the final-byte
    /// test, since an LF-only last byte is still needed.
    /// </summary>
    private static bool LicenseEncodingIsExact(byte[] bytes)
    {
        if (bytes.Length == 0 ||
            bytes[^1] != (byte)'\n' ||
            bytes.Contains((byte)'\r') ||
            (bytes.Length >= 3 &&
                bytes[0] == 0xef &&
                bytes[1] == 0xbb &&
                bytes[2] == 0xbf))
        {
            return false;
        }

        // With throwOnInvalidBytes set, decoding malformed UTF-8 throws DecoderFallbackException
        // instead of substituting replacement characters, and that exception is turned into false
        // below.
        var strictUtf8 = new UTF8Encoding(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);
        try
        {
            var text = strictUtf8.GetString(bytes);
            // Re-encoding must reproduce the input byte for byte, and text that is empty or only
            // whitespace is refused.
            return !string.IsNullOrWhiteSpace(text) &&
                strictUtf8.GetBytes(text).AsSpan().SequenceEqual(bytes);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Repeats the manifest comparison on the built bundle. The bundle must be complete and have
    /// the manifest's file count, and none of its debug, acquisition, authority or readiness flags
    /// may be set.
    /// </summary>
    private static bool RuntimeBundleMatchesManifest(
        NvidiaProfileInspectorDistributionManifest manifest,
        NvidiaProfileInspectorRuntimeBundle bundle)
    {
        if (!bundle.IsComplete ||
            bundle.RuntimeFileCount != manifest.RuntimeFiles.Count ||
            bundle.DebugSymbolsIncluded ||
            bundle.RuntimeAcquisitionIntegrated ||
            bundle.HasExecutionAuthority ||
            bundle.HasMutationAuthority ||
            bundle.ProductionReady ||
            bundle.CustomerApplyAuthorized)
        {
            return false;
        }

        // Files are paired with definitions by index, so the bundle must keep manifest order. Each
        // file's reported length and hash are checked, and its bytes are rehashed through
        // GetBytes, so a stored hash that disagrees with the content is also caught. No file may
        // carry the debug-symbol name.
        for (var index = 0; index < manifest.RuntimeFiles.Count; index++)
        {
            var expected = manifest.RuntimeFiles[index];
            var actual = bundle.Files[index];
            var bytes = actual.GetBytes();
            if (!actual.FileName.Equals(expected.FileName, StringComparison.Ordinal) ||
                actual.Role != expected.Role ||
                actual.ByteLength != expected.ByteLength ||
                !actual.Sha256.Equals(expected.Sha256, StringComparison.Ordinal) ||
                bytes.Length != expected.ByteLength ||
                !ComputeSha256(bytes).Equals(expected.Sha256, StringComparison.Ordinal) ||
                actual.FileName.Equals(PdbFileName, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true at the first repeat. The ordinal set catches exact copies, and the
    /// case-insensitive set catches pairs such as "LICENSE.txt" and "license.txt" that the ordinal
    /// set lets through.
    /// </summary>
    private static bool HasDuplicateNames(IEnumerable<string> names)
    {
        var caseSensitive = new HashSet<string>(StringComparer.Ordinal);
        var caseInsensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (!caseSensitive.Add(name) || !caseInsensitive.Add(name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and A-F; lowercase hex or a null value is rejected.
    /// </summary>
    private static bool IsUpperSha256(string? value)
    {
        return value is { Length: 64 } &&
            value.All(static character =>
                character is >= '0' and <= '9' or >= 'A' and <= 'F');
    }

    /// <summary>
    /// Accepts exactly 40 characters from 0-9 and a-f; uppercase hex or a null value is rejected.
    /// </summary>
    private static bool IsLowerSha1(string? value)
    {
        return value is { Length: 40 } &&
            value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Text fields go into the name=value lines of the canonical fingerprint. Refusing line breaks,
    /// '=', '|' and NUL keeps one value from spilling into another field or line.
    /// </summary>
    private static bool CanonicalScalarIsSafe(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            value.IndexOfAny(['\r', '\n', '=', '|', '\0']) < 0;
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, the form IsUpperSha256 checks and the manifest
    /// stores, so ordinal comparison is enough.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Computes a Git blob hash: SHA-1 over the ASCII header "blob &lt;length&gt;" followed by NUL,
    /// then the content. For the 1074-byte license the header is "blob 1074" plus NUL. The result
    /// is lowercased to match the manifest's lowercase SHA-1 form.
    /// </summary>
    private static string ComputeGitBlobSha(ReadOnlySpan<byte> bytes)
    {
        var header = Encoding.ASCII.GetBytes(
            $"blob {bytes.Length.ToString(CultureInfo.InvariantCulture)}\0");
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        sha1.AppendData(header);
        sha1.AppendData(bytes);
        return Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Every field ends with LF, including the last one, so each line of the canonical text has the
    /// same shape.
    /// </summary>
    private static void AppendField(
        StringBuilder builder,
        string name,
        string value)
    {
        builder.Append(name).Append('=').Append(value).Append('\n');
    }

    private static string FormatBoolean(bool value)
    {
        return value ? "true" : "false";
    }

    /// <summary>
    /// Shared helper so that every failure in this file is built the same way from a status and a
    /// message.
    /// </summary>
    private static NvidiaProfileInspectorDistributionResult Failed(
        NvidiaProfileInspectorDistributionStatus status,
        string detail)
    {
        return NvidiaProfileInspectorDistributionResult.Failed(status, detail);
    }

    /// <summary>
    /// Carries either the verified payloads by entry name or a failure. Fail uses an empty
    /// read-only dictionary, so Payloads is never null.
    /// </summary>
    private sealed record ArchiveReadResult(
        IReadOnlyDictionary<string, byte[]> Payloads,
        NvidiaProfileInspectorDistributionResult? Failure)
    {
        internal static ArchiveReadResult Pass(
            IReadOnlyDictionary<string, byte[]> payloads)
        {
            return new ArchiveReadResult(payloads, null);
        }

        internal static ArchiveReadResult Fail(
            NvidiaProfileInspectorDistributionResult failure)
        {
            return new ArchiveReadResult(
                new ReadOnlyDictionary<string, byte[]>(
                    new Dictionary<string, byte[]>()),
                failure);
        }
    }

    /// <summary>
    /// Carries either an entry's verified bytes or a failure. Fail uses an empty array, so Payload
    /// is never null.
    /// </summary>
    private sealed record EntryReadResult(
        byte[] Payload,
        NvidiaProfileInspectorDistributionResult? Failure)
    {
        internal static EntryReadResult Pass(byte[] payload)
        {
            return new EntryReadResult(payload, null);
        }

        internal static EntryReadResult Fail(
            NvidiaProfileInspectorDistributionResult failure)
        {
            return new EntryReadResult([], failure);
        }
    }
}
