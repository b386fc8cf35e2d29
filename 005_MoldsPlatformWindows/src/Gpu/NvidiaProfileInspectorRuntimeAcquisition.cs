/*
 * Downloads a pinned tool archive and its license, then installs a verified bundle into one fixed
 * machine-level canonical folder through staged, checked steps. The production caller runs these
 * in order: TryPrepareProductionCanonicalDestination clears any old store and provenance marker,
 * DownloadPinnedPayloads fetches exact-length payloads, an external materializer fills a folder
 * named by CreateProductionStagingRoot, and PromotePinnedMaterialization re-checks the receipt and
 * files, moves the folder into place, writes provenance and verifies again. Test entry points
 * drive the same PromoteMaterialization core under a separate test root, with failpoints that stop
 * it at chosen steps. Each failure path tries to delete what was staged or promoted, and reports
 * CleanupFailedProtectedResidue whenever that removal cannot be confirmed. Results carry four
 * progress flags that record how far the run got.
 */
using System.Net;

namespace Molds.Platform.Windows.Gpu;

internal static class NvidiaProfileInspectorRuntimeAcquisition
{
    /// <summary>
    /// Passed to the handler as its redirect limit for each pinned download.
    /// </summary>
    private const int MaximumRedirects = 5;
    /// <summary>
    /// Used twice: as HttpClient.Timeout and as the per-request CancellationTokenSource in
    /// DownloadPinnedPayload. Because requests return at ResponseHeadersRead, the token is what
    /// also bounds the body read.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Returns true only when destinationRoot is exactly the production canonical folder and, after
    /// cleanup, neither that folder nor its provenance marker exists. The out value is preset to
    /// ExistingStoreCannotBeQuarantined, so every false return that does not overwrite it reports
    /// that status, including a wrong path and a caught exception; on true it still holds that
    /// preset and should be ignored.
    /// </summary>
    internal static bool TryPrepareProductionCanonicalDestination(
        string destinationRoot,
        out NvidiaProfileInspectorRuntimeAcquisitionResult failure)
    {
        failure = NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingStoreCannotBeQuarantined,
            distributionVerified: false,
            protectedStagingMaterialized: false,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: false);

        try
        {
            // Any other path fails here, before anything on disk is touched.
            if (!IsProductionCanonicalRoot(destinationRoot))
            {
                return false;
            }

            // Any entry at the path counts, so a plain file fails the Directory.Exists test and is
            // left in place rather than deleted.
            if (PathEntryExists(destinationRoot))
            {
                if (!Directory.Exists(destinationRoot) ||
                    !WindowsNvidiaProfileInspectorTrust.TryDiscardExistingToolStore(
                        destinationRoot,
                        out _))
                {
                    return false;
                }
            }

            // Taken before clearing so the later check can confirm the marker is really gone.
            var provenancePath = WindowsNvidiaProfileProtectedStorage.GetCanonicalToolProvenancePath(destinationRoot);

            try
            {
                // A marker-clearing error gets its own status, ExistingProvenanceCannotBeCleared,
                // unlike the store discard above.
                WindowsNvidiaProfileProtectedStorage.ClearCanonicalToolStoreProvenance(destinationRoot);
            }
            catch (Exception fail) when (IsExpectedFailure(fail))
            {
                failure = NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingProvenanceCannotBeCleared,
                    distributionVerified: false,
                    protectedStagingMaterialized: false,
                    canonicalStorePromoted: false,
                    canonicalProvenanceMarked: false);
                return false;
            }

            // Re-check after cleanup; if both paths still exist, the destination collision is the
            // status reported.
            if (PathEntryExists(destinationRoot) || PathEntryExists(provenancePath))
            {
                failure = NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                    PathEntryExists(destinationRoot)
                        ? NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalDestinationCollision
                        : NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingProvenanceCannotBeCleared,
                    distributionVerified: false,
                    protectedStagingMaterialized: false,
                    canonicalStorePromoted: false,
                    canonicalProvenanceMarked: false);
                return false;
            }

            return true;
        }
        catch (Exception failure0) when (IsExpectedFailure(failure0))
        {
            return false;
        }
    }

    /// <summary>
    /// Fetches the archive, then the license, through one client; an archive failure returns before
    /// the license is requested. Empty, Truncated and ExceededExpectedLength map to the
    /// length-mismatch statuses, and every other payload status maps to the download-failed ones.
    /// </summary>
    internal static NvidiaProfileInspectorPinnedPayloadsResult DownloadPinnedPayloads()
    {
        // Cookies, credentials and automatic decompression are all off, so the bytes counted
        // against the pinned length are the bytes the server sends.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = MaximumRedirects,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
        };
        using var client = new HttpClient(handler)
        {
            Timeout = DownloadTimeout,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MOLDS-Tweaks-Suite/0.85");

        // The expected length is pinned; ReadExactlyBounded accepts only exactly that many bytes.
        var archive = DownloadPinnedPayload(
            client,
            "https://github.com/Orbmu2k/nvidiaProfileInspector/releases/download/v3.0.2.1/nvidiaProfileInspector.zip",
            433354L);
        if (!archive.Succeeded)
        {
            return NvidiaProfileInspectorPinnedPayloadsResult.Failed(
                archive.Status is NvidiaProfileInspectorBoundedPayloadStatus.Empty or
                    NvidiaProfileInspectorBoundedPayloadStatus.Truncated or
                    NvidiaProfileInspectorBoundedPayloadStatus.ExceededExpectedLength
                    ? NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveLengthMismatch
                    : NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveDownloadFailed);
        }

        // Pinned to a fixed commit and requested only once the archive has already been accepted.
        var license = DownloadPinnedPayload(
            client,
            "https://raw.githubusercontent.com/Orbmu2k/nvidiaProfileInspector/bedb800569384eda737cb7aa596fbd97b5d6863c/LICENSE",
            1074L);
        if (!license.Succeeded)
        {
            return NvidiaProfileInspectorPinnedPayloadsResult.Failed(
                license.Status is NvidiaProfileInspectorBoundedPayloadStatus.Empty or
                    NvidiaProfileInspectorBoundedPayloadStatus.Truncated or
                    NvidiaProfileInspectorBoundedPayloadStatus.ExceededExpectedLength
                    ? NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseLengthMismatch
                    : NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseDownloadFailed);
        }

        return NvidiaProfileInspectorPinnedPayloadsResult.Complete(
            archive.Bytes.ToArray(),
            license.Bytes.ToArray());
    }

    /// <summary>
    /// Only builds a path, creating nothing: the machine trust root, then Gpu, Staging, the tool
    /// folder and the version folder, then a new GUID in "N" form (32 hex digits, no hyphens). Its
    /// parent must stay identical to canonicalStagingRoot in PromotePinnedMaterialization, or every
    /// returned path would fail that method's strict-descendant check.
    /// </summary>
    internal static string CreateProductionStagingRoot()
    {
        var gpuRoot = Path.Combine(WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(), "Gpu");
        return Path.Combine(
            gpuRoot,
            "Staging",
            "NvidiaProfileInspector",
            "3.0.2.1",
            Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Production promotion: accepts only the exact canonical destination and a staging folder
    /// strictly inside the fixed staging parent, using the static production manifest and no
    /// failpoint. A rejected path still runs receipt-bound staging cleanup and reports
    /// StagingReceiptMismatch.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult PromotePinnedMaterialization(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        string stagingRoot,
        string destinationRoot)
    {
        var manifest = NvidiaProfileInspectorDistributionTrust.Manifest;

        try
        {
            // Must match the parent built by CreateProductionStagingRoot.
            var canonicalStagingRoot = Path.Combine(
                WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(),
                "Gpu",
                "Staging",
                "NvidiaProfileInspector",
                "3.0.2.1");
            // A strict descendant is required, so passing the staging parent itself is rejected,
            // not treated as a staging folder.
            if (!IsProductionCanonicalRoot(destinationRoot) ||
                !IsStrictDescendant(stagingRoot, canonicalStagingRoot))
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch);
            }

            return PromoteMaterialization(
                receipt,
                manifest,
                stagingRoot,
                destinationRoot,
                NvidiaProfileInspectorRuntimeAcquisitionFailpoint.None);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            // An expected exception here, for example from a malformed path in GetFullPath, still
            // attempts staging cleanup before reporting.
            return FailureAfterStagingCleanup(
                receipt,
                manifest,
                stagingRoot,
                NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch);
        }
    }

    /// <summary>
    /// Tears down a promoted store when the caller's own final check rejects it.
    /// FinalVerificationFailed is returned only when the path is canonical, the acquisition says
    /// the store was promoted, and CleanupPromotedCanonical confirms removal; any other outcome
    /// reports CleanupFailedProtectedResidue. The progress flags are copied unchanged from the
    /// input.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult FailFinalProductionVerification(
        NvidiaProfileInspectorRuntimeAcquisitionResult acquisition,
        string destinationRoot)
    {
        try
        {
            // Short-circuit order means CleanupPromotedCanonical runs only for the canonical path
            // and a promoted store; otherwise nothing is deleted and residue is reported.
            if (!IsProductionCanonicalRoot(destinationRoot) ||
                !acquisition.CanonicalStorePromoted ||
                !CleanupPromotedCanonical(destinationRoot))
            {
                return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue,
                    acquisition.DistributionVerified,
                    acquisition.ProtectedStagingMaterialized,
                    acquisition.CanonicalStorePromoted,
                    acquisition.CanonicalProvenanceMarked);
            }

            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.FinalVerificationFailed,
                acquisition.DistributionVerified,
                acquisition.ProtectedStagingMaterialized,
                acquisition.CanonicalStorePromoted,
                acquisition.CanonicalProvenanceMarked);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue,
                acquisition.DistributionVerified,
                acquisition.ProtectedStagingMaterialized,
                acquisition.CanonicalStorePromoted,
                acquisition.CanonicalProvenanceMarked);
        }
    }

    /// <summary>
    /// Converts a failed materializer result: its residue status passes through and every other
    /// failure becomes StagingMaterializationFailed. The flags mark the distribution verified and
    /// nothing staged, promoted or marked.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult FromProtectedMaterializationFailure(
        NvidiaProfileInspectorProtectedMaterializationResult materialization)
    {
        return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            materialization.Status == NvidiaProfileInspectorMaterializationStatus.CleanupFailedProtectedResidue
                ? NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue
                : NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingMaterializationFailed,
            distributionVerified: true,
            protectedStagingMaterialized: false,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: false);
    }

    /// <summary>
    /// Test hook for the bounded reader with no cancellation.
    /// </summary>
    internal static NvidiaProfileInspectorBoundedPayloadResult ReadExactlyBoundedForTests(
        Stream source,
        long expectedLength)
    {
        return ReadExactlyBounded(source, expectedLength, CancellationToken.None);
    }

    /// <summary>
    /// Runs the whole pipeline against caller-supplied streams and a synthetic manifest under the
    /// test root. Order: root and failpoint checks, reuse of an already verified store, destination
    /// preparation, archive read, license read, distribution validation, materialization, then
    /// promotion, with a failpoint check between steps. Null arguments throw instead of returning a
    /// result.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult AcquireVerifiedRuntimeForTests(
        NvidiaProfileInspectorDistributionManifest syntheticManifest,
        Stream archive,
        Stream license,
        string stagingRoot,
        string destinationRoot,
        NvidiaProfileInspectorRuntimeAcquisitionFailpoint failpoint)
    {
        ArgumentNullException.ThrowIfNull(syntheticManifest);
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(license);
        // TestRootsAreAllowed keeps both roots under the test parent, apart from each other and
        // away from the production canonical folder.
        if (!TestRootsAreAllowed(stagingRoot, destinationRoot))
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        // A failpoint value cast from an undefined number is rejected before any side effect.
        if (!Enum.IsDefined(failpoint))
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        // A store that already verifies, provenance included, is returned as Existing and the
        // streams are never read.
        var prePromotedPath = TryGetVerifiedCanonicalInspector(destinationRoot, syntheticManifest);
        if (prePromotedPath is not null)
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Existing(prePromotedPath);
        }

        // Anything else at the destination, even a store that only lacks provenance, is discarded
        // before reading begins.
        if (!TryPrepareTestDestination(destinationRoot))
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.ExistingStoreCannotBeQuarantined,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        var archiveRead = ReadExactlyBounded(
            archive,
            syntheticManifest.ArchiveByteLength,
            CancellationToken.None);
        // The mapping here is keyed on Unreadable: that becomes ArchiveDownloadFailed and every
        // other status becomes ArchiveLengthMismatch, so Empty, for example, is a length mismatch.
        if (!archiveRead.Succeeded)
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                archiveRead.Status == NvidiaProfileInspectorBoundedPayloadStatus.Unreadable
                    ? NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveDownloadFailed
                    : NvidiaProfileInspectorRuntimeAcquisitionStatus.ArchiveLengthMismatch,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        // Failpoints before validation go through InjectedFailure, which reports the distribution
        // as not verified.
        if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.AfterArchiveRead)
        {
            return InjectedFailure();
        }

        var licenseRead = ReadExactlyBounded(
            license,
            syntheticManifest.LicenseSourceByteLength,
            CancellationToken.None);
        if (!licenseRead.Succeeded)
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                licenseRead.Status == NvidiaProfileInspectorBoundedPayloadStatus.Unreadable
                    ? NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseDownloadFailed
                    : NvidiaProfileInspectorRuntimeAcquisitionStatus.LicenseLengthMismatch,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.AfterLicenseRead)
        {
            return InjectedFailure();
        }

        var distribution = NvidiaProfileInspectorDistributionTrust.ValidateAgainstManifest(
            syntheticManifest,
            archiveRead.Bytes,
            licenseRead.Bytes);
        // A Verified status alone is not enough: the bundle must be complete, hold the manifest's
        // file count, exclude debug symbols and carry no authority or readiness flags.
        if (!DistributionMatchesManifest(distribution, syntheticManifest))
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.DistributionVerificationFailed,
                distributionVerified: false,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        // Unlike the earlier failpoints, this one reports the distribution as verified, since
        // validation has passed; nothing has been written to staging.
        if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.BeforeMaterialization)
        {
            return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
                NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                distributionVerified: true,
                protectedStagingMaterialized: false,
                canonicalStorePromoted: false,
                canonicalProvenanceMarked: false);
        }

        // The materializer always gets its own failpoint set to None; acquisition failpoints never
        // reach it.
        var materialization = NvidiaProfileInspectorProtectedBundleMaterializer.MaterializeVerifiedBundleForTests(
            distribution,
            syntheticManifest,
            stagingRoot,
            NvidiaProfileInspectorProtectedBundleMaterializer.TestOnlyMaterializationFailpoint.None);
        if (!materialization.Succeeded)
        {
            return FromProtectedMaterializationFailure(materialization);
        }

        if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.AfterMaterialization)
        {
            // The staging folder now exists, so this failpoint has to remove it through
            // receipt-bound cleanup.
            return FailureAfterStagingCleanup(
                materialization,
                syntheticManifest,
                stagingRoot,
                NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected);
        }

        // The remaining failpoints, from BeforeCanonicalMove onward, are checked inside
        // PromoteMaterialization.
        return PromoteMaterialization(
            materialization,
            syntheticManifest,
            stagingRoot,
            destinationRoot,
            failpoint);
    }

    /// <summary>
    /// Test promotion of a receipt produced elsewhere. Every rejection, including a disallowed root
    /// or undefined failpoint, still tries receipt-bound staging cleanup, which removes the folder
    /// only if the receipt names that same staging root.
    /// </summary>
    internal static NvidiaProfileInspectorRuntimeAcquisitionResult PromoteVerifiedMaterializationForTests(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest syntheticManifest,
        string stagingRoot,
        string destinationRoot,
        NvidiaProfileInspectorRuntimeAcquisitionFailpoint failpoint)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(syntheticManifest);

        try
        {
            if (!TestRootsAreAllowed(stagingRoot, destinationRoot))
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    syntheticManifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch);
            }

            if (!Enum.IsDefined(failpoint))
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    syntheticManifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected);
            }

            return PromoteMaterialization(
                receipt,
                syntheticManifest,
                stagingRoot,
                destinationRoot,
                failpoint);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return FailureAfterStagingCleanup(
                receipt,
                syntheticManifest,
                stagingRoot,
                NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch);
        }
    }

    /// <summary>
    /// Returns the executable path only when the provenance marker is trusted and the folder
    /// matches the manifest exactly; otherwise, or on an expected exception, null. Short-circuiting
    /// skips all file hashing when provenance is not trusted. The returned path uses a fixed
    /// executable name, while the checks cover the manifest's file set.
    /// </summary>
    internal static string? TryGetVerifiedCanonicalInspector(
        string root,
        NvidiaProfileInspectorDistributionManifest manifest)
    {
        try
        {
            var requiredFiles = CreateRequiredFiles(manifest);

            return WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(root) &&
                VerifyExactProtectedStore(root, manifest, requiredFiles)
                    ? Path.Combine(
                        root,
                        "nvidiaProfileInspector.exe")
                    : null;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return null;
        }
    }

    /// <summary>
    /// Sends a GET that returns at headers, so the body is streamed rather than buffered, under a
    /// token that times out the whole exchange. A non-success status, or a final request URI whose
    /// scheme is not https, is Unreadable.
    /// </summary>
    private static NvidiaProfileInspectorBoundedPayloadResult DownloadPinnedPayload(
        HttpClient client,
        string pinnedUrl,
        long expectedLength)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(DownloadTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, pinnedUrl);
            using var response = client.Send(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellation.Token);
            // After the handler follows redirects, RequestMessage is the last request sent, so the
            // scheme check applies to the final hop.
            if (!response.IsSuccessStatusCode ||
                response.RequestMessage?.RequestUri is not { Scheme: "https" })
            {
                return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                    NvidiaProfileInspectorBoundedPayloadStatus.Unreadable);
            }

            // A declared length is checked before reading any body. Example with 433354 expected:
            // a header of 0 gives Empty, 400000 gives Truncated, 500000 gives
            // ExceededExpectedLength; with no header the stream is read and bounded anyway.
            if (response.Content.Headers.ContentLength is { } contentLength &&
                contentLength != expectedLength)
            {
                return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                    contentLength <= 0
                        ? NvidiaProfileInspectorBoundedPayloadStatus.Empty
                        : contentLength < expectedLength
                            ? NvidiaProfileInspectorBoundedPayloadStatus.Truncated
                            : NvidiaProfileInspectorBoundedPayloadStatus.ExceededExpectedLength);
            }

            using var stream = response.Content.ReadAsStream(cancellation.Token);
            return ReadExactlyBounded(stream, expectedLength, cancellation.Token);
        }
        catch (Exception failure) when (IsExpectedDownloadFailure(failure))
        {
            return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                NvidiaProfileInspectorBoundedPayloadStatus.Unreadable);
        }
    }

    /// <summary>
    /// Allocates a buffer of exactly the expected length, fills it in a loop, then probes for one
    /// more byte. Example with 1074 expected: a stream ending after 1000 bytes gives Truncated, one
    /// ending at once gives Empty, and 1075 bytes fill the buffer then the probe reads 1, giving
    /// ExceededExpectedLength. The async reads are waited on synchronously.
    /// </summary>
    private static NvidiaProfileInspectorBoundedPayloadResult ReadExactlyBounded(
        Stream source,
        long expectedLength,
        CancellationToken cancellationToken)
    {
        // A null or unreadable stream, or a length outside 1 to int.MaxValue, is Unreadable
        // without reading; since zero is rejected, an empty payload can never succeed.
        if (source is null || !source.CanRead || expectedLength <= 0 || expectedLength > int.MaxValue)
        {
            return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                NvidiaProfileInspectorBoundedPayloadStatus.Unreadable);
        }

        try
        {
            // The guard above keeps this checked cast from overflowing.
            var bytes = new byte[checked((int)expectedLength)];
            var offset = 0;
            while (offset < bytes.Length)
            {
                // ReadAsync may return fewer bytes than requested, so each pass asks only for the
                // space still left after offset.
                var read = source.ReadAsync(
                    bytes.AsMemory(offset, bytes.Length - offset),
                    cancellationToken)
                    .AsTask()
                    .GetAwaiter()
                    .GetResult();
                // A zero-byte read is end of stream; offset tells an empty source apart from a
                // short one, and the partial buffer is wiped before returning.
                if (read == 0)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                    return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                        offset == 0
                            ? NvidiaProfileInspectorBoundedPayloadStatus.Empty
                            : NvidiaProfileInspectorBoundedPayloadStatus.Truncated);
                }

                offset += read;
            }

            // The buffer is full, so any further byte means the source is longer than pinned.
            var probe = new byte[1];
            var trailingByte = source.ReadAsync(probe, cancellationToken)
                .AsTask()
                .GetAwaiter()
                .GetResult();
            if (trailingByte != 0)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
                return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                    NvidiaProfileInspectorBoundedPayloadStatus.ExceededExpectedLength);
            }

            return NvidiaProfileInspectorBoundedPayloadResult.Complete(bytes);
        }
        catch (Exception failure) when (IsExpectedDownloadFailure(failure))
        {
            return NvidiaProfileInspectorBoundedPayloadResult.Failed(
                NvidiaProfileInspectorBoundedPayloadStatus.Unreadable);
        }
    }

    /// <summary>
    /// Core promotion shared by production and tests. Order: receipt and staging verification,
    /// collision check, protected parent and same-volume check, move, re-verification at the new
    /// path, provenance write, trust read-back, then full verification through
    /// TryGetVerifiedCanonicalInspector. The three progress flags exist for the catch block, which
    /// uses them to decide whether to clean staging or the promoted folder.
    /// </summary>
    private static NvidiaProfileInspectorRuntimeAcquisitionResult PromoteMaterialization(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot,
        string destinationRoot,
        NvidiaProfileInspectorRuntimeAcquisitionFailpoint failpoint)
    {
        var canonicalMoveCompleted = false;
        var canonicalStorePromoted = false;
        var provenanceMarked = false;

        try
        {
            var requiredFiles = CreateRequiredFiles(manifest);
            // Both the receipt and the actual staging contents must match before the destination
            // is touched.
            if (!ReceiptMatches(receipt, manifest, stagingRoot) ||
                !VerifyExactProtectedStore(stagingRoot, manifest, requiredFiles))
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.StagingReceiptMismatch);
            }

            // An existing destination or leftover marker aborts; cleanup removes staging and the
            // marker but leaves the existing destination folder in place.
            if (PathEntryExists(destinationRoot) || PathEntryExists(
                    WindowsNvidiaProfileProtectedStorage.GetCanonicalToolProvenancePath(destinationRoot)))
            {
                return FailureAfterDestinationCollisionCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalDestinationCollision);
            }

            // The canonical folder's parent is created if needed and must verify as a protected
            // machine directory. Both roots must be on the same fixed volume so Directory.Move is
            // a rename within one volume.
            var parent = Path.GetDirectoryName(Path.GetFullPath(destinationRoot));
            if (string.IsNullOrWhiteSpace(parent) ||
                !WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(
                    parent,
                    out _) ||
                !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                    parent,
                    out _) ||
                !SameVolume(stagingRoot, destinationRoot))
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalPromotionFailed);
            }

            if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.BeforeCanonicalMove)
            {
                return FailureAfterStagingCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected);
            }

            // From here on the files live at the destination, so later failures use promotion
            // cleanup instead of staging cleanup.
            Directory.Move(stagingRoot, destinationRoot);
            canonicalMoveCompleted = true;
            if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.AfterCanonicalMove)
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                    canonicalProvenanceMarked: false);
            }

            // The moved store is hashed again at its new path before anything marks it trusted.
            if (!VerifyExactProtectedStore(destinationRoot, manifest, requiredFiles))
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalVerificationFailed,
                    canonicalProvenanceMarked: false);
            }

            canonicalStorePromoted = true;
            if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.BeforeProvenance)
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                    canonicalProvenanceMarked: false);
            }

            // Provenance is written only after the store is promoted and verified, and it is then
            // read back to confirm it is trusted.
            WindowsNvidiaProfileProtectedStorage.MarkCanonicalToolStoreProvisioned(destinationRoot);
            provenanceMarked = true;
            if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.AfterProvenance)
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                    canonicalProvenanceMarked: true);
            }

            if (!WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(destinationRoot))
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.ProvenanceWriteFailed,
                    canonicalProvenanceMarked: true);
            }

            if (failpoint == NvidiaProfileInspectorRuntimeAcquisitionFailpoint.BeforeFinalVerification)
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
                    canonicalProvenanceMarked: true);
            }

            // Final check through the same routine later callers use, so success means the store
            // will be found as verified.
            var inspectorPath = TryGetVerifiedCanonicalInspector(destinationRoot, manifest);
            if (inspectorPath is null)
            {
                return FailureAfterPromotionCleanup(
                    destinationRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.FinalVerificationFailed,
                    canonicalProvenanceMarked: true);
            }

            return NvidiaProfileInspectorRuntimeAcquisitionResult.Acquired(inspectorPath);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            // If the exception came before the move flag was set, the move may still have
            // happened. It counts as done only when the receipt matches, staging provably no
            // longer exists and the destination provably does.
            var moveCompletedDespiteException =
                !canonicalMoveCompleted &&
                ReceiptBoundMoveCompletedDespiteException(
                    receipt,
                    manifest,
                    stagingRoot,
                    destinationRoot);

            // Status choice: once the store is promoted, with or without a marker, an exception
            // reports ProvenanceWriteFailed; otherwise it reports CanonicalVerificationFailed.
            // Example: an exception from the provenance write leaves promoted true and marked
            // false, giving ProvenanceWriteFailed with canonicalProvenanceMarked false.
            return canonicalMoveCompleted || moveCompletedDespiteException
                ? FailureAfterPromotionCleanup(
                    destinationRoot,
                    provenanceMarked
                        ? NvidiaProfileInspectorRuntimeAcquisitionStatus.ProvenanceWriteFailed
                        : canonicalStorePromoted
                            ? NvidiaProfileInspectorRuntimeAcquisitionStatus.ProvenanceWriteFailed
                            : NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalVerificationFailed,
                    provenanceMarked)
                : FailureAfterStagingCleanup(
                    receipt,
                    manifest,
                    stagingRoot,
                    NvidiaProfileInspectorRuntimeAcquisitionStatus.CanonicalPromotionFailed);
        }
    }

    /// <summary>
    /// Any existence check that cannot be answered yields false, sending the caller to staging
    /// cleanup, which then cannot confirm removal and reports residue.
    /// </summary>
    private static bool ReceiptBoundMoveCompletedDespiteException(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot,
        string destinationRoot)
    {
        try
        {
            return ReceiptMatches(receipt, manifest, stagingRoot) &&
                TryGetPathEntryExists(stagingRoot, out var stagingExists) &&
                !stagingExists &&
                TryGetPathEntryExists(destinationRoot, out var destinationExists) &&
                destinationExists;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Tries receipt-bound staging removal; if it cannot be confirmed, the requested status is
    /// replaced by CleanupFailedProtectedResidue. protectedStagingMaterialized mirrors the
    /// receipt's success.
    /// </summary>
    private static NvidiaProfileInspectorRuntimeAcquisitionResult FailureAfterStagingCleanup(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot,
        NvidiaProfileInspectorRuntimeAcquisitionStatus status)
    {
        var cleanup = TryCleanupReceiptBoundStaging(receipt, manifest, stagingRoot);
        return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            cleanup
                ? status
                : NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue,
            distributionVerified: true,
            protectedStagingMaterialized: receipt.Succeeded,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: false);
    }

    /// <summary>
    /// As with staging cleanup, but the canonical marker is also cleared, and only after staging
    /// removal succeeds because of the short-circuit. The existing destination folder is never
    /// deleted here.
    /// </summary>
    private static NvidiaProfileInspectorRuntimeAcquisitionResult
        FailureAfterDestinationCollisionCleanup(
            NvidiaProfileInspectorProtectedMaterializationResult receipt,
            NvidiaProfileInspectorDistributionManifest manifest,
            string stagingRoot,
            string destinationRoot,
            NvidiaProfileInspectorRuntimeAcquisitionStatus status)
    {
        var cleanup = TryCleanupReceiptBoundStaging(receipt, manifest, stagingRoot) &&
            TryClearCanonicalProvenance(destinationRoot);
        return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            cleanup
                ? status
                : NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue,
            distributionVerified: true,
            protectedStagingMaterialized: receipt.Succeeded,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: false);
    }

    /// <summary>
    /// Missing staging counts as cleaned. Because &amp;&amp; binds tighter than ||, an existing
    /// folder is deleted only when the receipt matches this root and the path is a directory, and
    /// success then needs a fresh check showing it gone. If existence cannot be determined, the
    /// result is false.
    /// </summary>
    private static bool TryCleanupReceiptBoundStaging(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest manifest,
        string stagingRoot)
    {
        try
        {
            if (!TryGetPathEntryExists(stagingRoot, out var stagingExists))
            {
                return false;
            }

            return !stagingExists ||
                ReceiptMatches(receipt, manifest, stagingRoot) &&
                Directory.Exists(stagingRoot) &&
                WindowsNvidiaProfileInspectorTrust.TryDiscardExistingToolStore(
                    stagingRoot,
                    out _) &&
                TryGetPathEntryExists(stagingRoot, out stagingExists) &&
                !stagingExists;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when, after clearing, the marker path provably does not exist and provenance
    /// no longer reads as trusted.
    /// </summary>
    private static bool TryClearCanonicalProvenance(string destinationRoot)
    {
        try
        {
            WindowsNvidiaProfileProtectedStorage.ClearCanonicalToolStoreProvenance(destinationRoot);
            var provenancePath = WindowsNvidiaProfileProtectedStorage
                .GetCanonicalToolProvenancePath(destinationRoot);
            return TryGetPathEntryExists(provenancePath, out var provenanceExists) &&
                !provenanceExists &&
                !WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(
                    destinationRoot);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the promoted folder and marker, substituting CleanupFailedProtectedResidue if that
    /// cannot be confirmed. Every caller is reported with staging and promotion both true,
    /// including failures right after the move before re-verification.
    /// </summary>
    private static NvidiaProfileInspectorRuntimeAcquisitionResult FailureAfterPromotionCleanup(
        string destinationRoot,
        NvidiaProfileInspectorRuntimeAcquisitionStatus status,
        bool canonicalProvenanceMarked)
    {
        var cleanup = CleanupPromotedCanonical(destinationRoot);
        return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            cleanup
                ? status
                : NvidiaProfileInspectorRuntimeAcquisitionStatus.CleanupFailedProtectedResidue,
            distributionVerified: true,
            protectedStagingMaterialized: true,
            canonicalStorePromoted: true,
            canonicalProvenanceMarked);
    }

    /// <summary>
    /// The marker clear and the folder deletion run in separate try blocks, so a failure in one
    /// still lets the other run. Success needs both steps to succeed, both paths to be confirmed
    /// absent, and provenance to read as untrusted. Example: a throw while clearing the marker
    /// leaves provenanceCleanup false, so the folder is still deleted but the method returns false.
    /// </summary>
    private static bool CleanupPromotedCanonical(string destinationRoot)
    {
        var provenanceCleanup = false;
        var canonicalCleanup = false;

        try
        {
            WindowsNvidiaProfileProtectedStorage.ClearCanonicalToolStoreProvenance(destinationRoot);
            provenanceCleanup = true;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            provenanceCleanup = false;
        }

        try
        {
            // If existence cannot be determined, canonicalCleanup stays false.
            if (TryGetPathEntryExists(destinationRoot, out var destinationExists))
            {
                // A plain file at the destination is not removed and counts as failed cleanup.
                canonicalCleanup = !destinationExists ||
                    (Directory.Exists(destinationRoot) &&
                    WindowsNvidiaProfileInspectorTrust.TryDiscardExistingToolStore(
                        destinationRoot,
                        out _));
            }
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            canonicalCleanup = false;
        }

        try
        {
            var provenancePath = WindowsNvidiaProfileProtectedStorage
                .GetCanonicalToolProvenancePath(destinationRoot);
            return provenanceCleanup &&
                canonicalCleanup &&
                TryGetPathEntryExists(provenancePath, out var provenanceExists) &&
                !provenanceExists &&
                TryGetPathEntryExists(destinationRoot, out var destinationStillExists) &&
                !destinationStillExists &&
                !WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(
                    destinationRoot);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Same clearing as the production preparation, without the canonical-path check; any failure
    /// is just false.
    /// </summary>
    private static bool TryPrepareTestDestination(string destinationRoot)
    {
        try
        {
            if (PathEntryExists(destinationRoot))
            {
                if (!Directory.Exists(destinationRoot) ||
                    !WindowsNvidiaProfileInspectorTrust.TryDiscardExistingToolStore(
                        destinationRoot,
                        out _))
                {
                    return false;
                }
            }

            WindowsNvidiaProfileProtectedStorage.ClearCanonicalToolStoreProvenance(destinationRoot);
            return !PathEntryExists(destinationRoot) &&
                !PathEntryExists(WindowsNvidiaProfileProtectedStorage
                    .GetCanonicalToolProvenancePath(destinationRoot));
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the validation outcome against the manifest: Verified and succeeded, a complete
    /// bundle with the manifest's runtime file count, no debug symbols, and every authority and
    /// readiness flag false.
    /// </summary>
    private static bool DistributionMatchesManifest(
        NvidiaProfileInspectorDistributionResult distribution,
        NvidiaProfileInspectorDistributionManifest manifest)
    {
        return distribution.Status == NvidiaProfileInspectorDistributionStatus.Verified &&
            distribution.Succeeded &&
            distribution.Bundle is { } bundle &&
            bundle.IsComplete &&
            bundle.RuntimeFileCount == manifest.RuntimeFiles.Count &&
            !bundle.DebugSymbolsIncluded &&
            !bundle.HasExecutionAuthority &&
            !bundle.HasMutationAuthority &&
            !bundle.ProductionReady &&
            !bundle.CustomerApplyAuthorized;
    }

    /// <summary>
    /// The receipt must describe a completed materialization that needed no cleanup, of exactly this
    /// staging root. File names, byte lengths and hashes must match the manifest in manifest order,
    /// authority flags must be false, and no .pdb file may be present. Any exception reading it
    /// counts as a mismatch.
    /// </summary>
    private static bool ReceiptMatches(
        NvidiaProfileInspectorProtectedMaterializationResult receipt,
        NvidiaProfileInspectorDistributionManifest manifest,
        string expectedStagingRoot)
    {
        try
        {
            // Besides the per-file checks, the fingerprint must equal the manifest's canonical
            // fingerprint case-sensitively, and the receipt must not already claim a promoted
            // store or a provenance mark.
            return receipt.Status == NvidiaProfileInspectorMaterializationStatus.Materialized &&
                receipt.Succeeded &&
                receipt.CleanupDisposition == NvidiaProfileInspectorCleanupDisposition.NotRequired &&
                receipt.StagingRoot is not null &&
                Path.GetFullPath(receipt.StagingRoot)
                    .Equals(Path.GetFullPath(expectedStagingRoot), StringComparison.OrdinalIgnoreCase) &&
                receipt.RuntimeFileCount == manifest.RuntimeFiles.Count &&
                receipt.FileNames.SequenceEqual(
                    manifest.RuntimeFiles.Select(static file => file.FileName),
                    StringComparer.Ordinal) &&
                receipt.ByteLengths.SequenceEqual(manifest.RuntimeFiles.Select(static file => file.ByteLength)) &&
                receipt.Sha256Hashes.SequenceEqual(
                    manifest.RuntimeFiles.Select(static file => file.Sha256),
                    StringComparer.Ordinal) &&
                receipt.DistributionFingerprint.Equals(
                    manifest.CanonicalContentFingerprintSha256,
                    StringComparison.Ordinal) &&
                receipt.ExactProtectedStoreVerified &&
                !receipt.CanonicalStorePromoted &&
                !receipt.CanonicalProvenanceMarked &&
                !receipt.HasExecutionAuthority &&
                !receipt.HasMutationAuthority &&
                !receipt.ProductionReady &&
                !receipt.CustomerApplyAuthorized &&
                !receipt.FileNames.Any(static name =>
                    name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Three layers must all pass: the trust helper's exact-file-set and protected-ACL check, this
    /// method's own listing, and per-file length and SHA-256 comparison in manifest order. Any
    /// expected exception means false, and every opened stream is closed in finally.
    /// </summary>
    private static bool VerifyExactProtectedStore(
        string root,
        NvidiaProfileInspectorDistributionManifest manifest,
        IReadOnlyList<NvidiaProfileInspectorRequiredFile> requiredFiles)
    {
        // Streams stay open until every file has been checked, so each file is held open while the
        // others are read.
        var openStreams = new List<FileStream>(manifest.RuntimeFiles.Count);
        try
        {
            if (!WindowsNvidiaProfileInspectorTrust.IsProtectedToolStore(
                    root,
                    requiredFiles,
                    out _,
                    requireExactFileSet: true,
                    requireProtectedAcl: true))
            {
                return false;
            }

            // Only the top level is listed; names are sorted ordinally so they can be compared
            // with the sorted manifest names.
            var entries = Directory.EnumerateFileSystemEntries(root, "*", SearchOption.TopDirectoryOnly)
                .Select(static path => new FileInfo(path))
                .OrderBy(static entry => entry.Name, StringComparer.Ordinal)
                .ToArray();
            var expectedNames = manifest.RuntimeFiles
                .Select(static file => file.FileName)
                .OrderBy(static name => name, StringComparer.Ordinal)
                .ToArray();
            // The count and names must match exactly, and any subdirectory or reparse point fails
            // the store.
            if (entries.Length != expectedNames.Length ||
                entries.Any(static entry =>
                    entry.Attributes.HasFlag(FileAttributes.Directory) ||
                    entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) ||
                !entries.Select(static entry => entry.Name)
                    .SequenceEqual(expectedNames, StringComparer.Ordinal))
            {
                return false;
            }

            foreach (var definition in manifest.RuntimeFiles)
            {
                var path = Path.Combine(root, definition.FileName);
                // FileShare.Read lets other readers open the file but stops writers while this
                // stream is open.
                var stream = new FileStream(
                    path,
                    new FileStreamOptions
                    {
                        Mode = FileMode.Open,
                        Access = FileAccess.Read,
                        Share = FileShare.Read,
                        BufferSize = 81920,
                        Options = FileOptions.SequentialScan,
                    });
                openStreams.Add(stream);
                // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so
                // manifest hashes match only when they are uppercase too.
                if (stream.Length != definition.ByteLength ||
                    !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream))
                        .Equals(definition.Sha256, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
        finally
        {
            foreach (var stream in openStreams)
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Pairs each manifest file name with its hash, keeping manifest order.
    /// </summary>
    private static NvidiaProfileInspectorRequiredFile[] CreateRequiredFiles(
        NvidiaProfileInspectorDistributionManifest manifest)
    {
        return manifest.RuntimeFiles
            .Select(static file => new NvidiaProfileInspectorRequiredFile(file.FileName, file.Sha256))
            .ToArray();
    }

    /// <summary>
    /// Both roots must be fully qualified, strictly inside Gpu\Tests\NpiRuntimeAcquisition, not
    /// nested in one another, outside the production canonical folder, and on one fixed volume.
    /// Example: ...\NpiRuntimeAcquisition\a\stage and ...\a\dest pass; ...\a as destination with
    /// ...\a\stage as staging fails, since staging is inside destination.
    /// </summary>
    private static bool TestRootsAreAllowed(string stagingRoot, string destinationRoot)
    {
        try
        {
            var gpuRoot = Path.Combine(WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(), "Gpu");
            var testParent = Path.Combine(
                gpuRoot,
                "Tests",
                "NpiRuntimeAcquisition");
            var canonicalParent = Path.Combine(gpuRoot, "Tools", "NvidiaProfileInspector", "3.0.2.1");
            return Path.IsPathFullyQualified(stagingRoot) &&
                Path.IsPathFullyQualified(destinationRoot) &&
                IsStrictDescendant(stagingRoot, testParent) &&
                IsStrictDescendant(destinationRoot, testParent) &&
                !IsSameOrDescendant(stagingRoot, destinationRoot) &&
                !IsSameOrDescendant(destinationRoot, stagingRoot) &&
                !IsSameOrDescendant(stagingRoot, canonicalParent) &&
                !IsSameOrDescendant(destinationRoot, canonicalParent) &&
                SameVolume(stagingRoot, destinationRoot);
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the roots of both full paths case-insensitively, so C:\ and c:\ match, and then
    /// requires that root to be a fixed drive.
    /// </summary>
    private static bool SameVolume(string left, string right)
    {
        var leftRoot = Path.GetPathRoot(Path.GetFullPath(left));
        var rightRoot = Path.GetPathRoot(Path.GetFullPath(right));
        return !string.IsNullOrWhiteSpace(leftRoot) &&
            !string.IsNullOrWhiteSpace(rightRoot) &&
            leftRoot.Equals(rightRoot, StringComparison.OrdinalIgnoreCase) &&
            new DriveInfo(leftRoot).DriveType == DriveType.Fixed;
    }

    /// <summary>
    /// Full paths are compared case-insensitively after trimming trailing separators, so the
    /// canonical path with a trailing backslash still matches; a relative path is resolved against
    /// the current directory first.
    /// </summary>
    private static bool IsProductionCanonicalRoot(string destinationRoot)
    {
        var canonicalRoot = Path.Combine(
            WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(),
            "Gpu",
            "Tools",
            "NvidiaProfileInspector",
            "3.0.2.1");
        return Path.GetFullPath(destinationRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(
                Path.GetFullPath(canonicalRoot)
                    .TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The separator appended to the parent keeps a sibling such as ...\Staging2 from counting as
    /// inside ...\Staging, and the parent itself is not its own descendant.
    /// </summary>
    private static bool IsStrictDescendant(string path, string parent)
    {
        var fullPath = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullParent = Path.GetFullPath(parent)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return fullPath.StartsWith(
            fullParent + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Like IsStrictDescendant, except the parent itself also counts.
    /// </summary>
    private static bool IsSameOrDescendant(string path, string parent)
    {
        var fullPath = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullParent = Path.GetFullPath(parent)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return fullPath.Equals(fullParent, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(
                fullParent + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// File.GetAttributes works for both files and directories; only the two not-found exceptions
    /// mean absent, and others such as access denial propagate to the caller.
    /// </summary>
    private static bool PathEntryExists(string path)
    {
        try
        {
            _ = File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// A false return means existence is unknown; exists is preset to true, so a caller that
    /// ignored the return would still treat the path as present.
    /// </summary>
    private static bool TryGetPathEntryExists(string path, out bool exists)
    {
        exists = true;
        try
        {
            exists = PathEntryExists(path);
            return true;
        }
        catch (Exception failure) when (IsExpectedFailure(failure))
        {
            return false;
        }
    }

    /// <summary>
    /// The failpoint result used before distribution validation, with every progress flag false.
    /// </summary>
    private static NvidiaProfileInspectorRuntimeAcquisitionResult InjectedFailure()
    {
        return NvidiaProfileInspectorRuntimeAcquisitionResult.Failed(
            NvidiaProfileInspectorRuntimeAcquisitionStatus.TestFailpointInjected,
            distributionVerified: false,
            protectedStagingMaterialized: false,
            canonicalStorePromoted: false,
            canonicalProvenanceMarked: false);
    }

    /// <summary>
    /// Filter for network and stream reads; TaskCanceledException is listed beside its base
    /// OperationCanceledException, which already covers it.
    /// </summary>
    private static bool IsExpectedDownloadFailure(Exception exception)
    {
        return exception is ArgumentException or
            IOException or
            InvalidOperationException or
            NotSupportedException or
            HttpRequestException or
            TaskCanceledException or
            OperationCanceledException;
    }

    /// <summary>
    /// Filter for file-system, ACL and hashing steps; exceptions outside this list are not caught
    /// and propagate out of the public methods.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception)
    {
        return exception is ArgumentException or
            IOException or
            UnauthorizedAccessException or
            InvalidOperationException or
            InvalidDataException or
            System.Security.Cryptography.CryptographicException or
            NotSupportedException or
            System.ComponentModel.Win32Exception or
            System.Security.SecurityException;
    }
}
