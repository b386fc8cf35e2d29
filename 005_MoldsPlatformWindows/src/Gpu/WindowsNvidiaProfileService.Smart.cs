using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>The pinned NVIDIA Profile Inspector release every state document records.</summary>
    private const string InspectorVersion = NvidiaProfileInspectorDistributionTrust.Version;

    private const string InspectorExeHash = NvidiaProfileInspectorDistributionTrust.ExecutableSha256;
    private const string InspectorConfigHash = NvidiaProfileInspectorDistributionTrust.ConfigSha256;
    private const string InspectorReferenceHash = NvidiaProfileInspectorDistributionTrust.ReferenceSha256;
    private const string InspectorLicenseHash = NvidiaProfileInspectorDistributionTrust.RuntimeLicenseSha256;

    /// <summary>
    /// The historical packaged profiles (Molds-Laptop.nip, Molds-Desktop.nip and
    /// MOLDS-Verified-Profile.nip) are not shipped with this build, so no pinned hash exists for
    /// them: an empty expectation matches no file and historical detection stays read-only.
    /// </summary>
    private const string LaptopProfileHash = "";
    private const string DesktopProfileHash = "";
    private const string MoldsProfileHash = "";

    private const string BaseProfileName = "Base Profile";

    /// <summary>State-document profile ids of the two SMART plans, equal to their canonical plan ids.</summary>
    internal const string SmartDesktopProfileId = "smart-desktop";
    internal const string SmartLaptopProfileId = "smart-laptop";

    /// <summary>The pinned serialized SMART shared-base plan.</summary>
    private const string SmartPlanNipSha256 = "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD";
    private const int SmartPlanNipByteLength = 367;

    private const string HistoricalApplyRetiredMessage =
        "Historical MOLDS NVIDIA profiles are read-only; applying them is retired and only NVIDIA SMART is applied.";
    private const string NoApplyAuthorizedMessage =
        "No apply is authorized for this NVIDIA profile.";

    private const string LegacyMigrationFenceFileName = ".legacy-user-ownership-fence-v1";
    private const string LegacyMigrationFenceContents =
        "MOLDS NVIDIA legacy user-scoped ownership was scanned and fenced v1";

    private const string SmartTestAuthorityMarkerFileName = ".smart-test-authority-v1";
    private const string SmartTestAuthorityMarkerContents =
        "MOLDS NVIDIA SMART isolated test authority v1";

    /// <summary>Upper bound for any receipt-bound artifact read back into memory.</summary>
    private const int SmartMaximumReceiptArtifactBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The canary drives the one setting of the SMART shared base (Shader Cache - Enabled): the
    /// precondition sets it to 0 and SMART must bring it back to 1.
    /// </summary>
    private const uint SmartMutationCanarySettingId = 0x00198FFFu;
    private const string SmartMutationCanaryValueType = nameof(NvidiaDrsSettingValueType.Dword);
    private const string SmartMutationCanaryPurposeRootName = "NvidiaSmartMutationCanary";
    private const string SmartMutationCanaryNaturalFileName = "natural-base-profile.nip";
    private const string SmartMutationCanaryDesiredFileName = "precondition-desired.nip";
    private const string SmartMutationCanaryExpectedFileName = "precondition-expected.nip";
    private const string SmartMutationCanaryStateFileName = "canary-state.json";

    /// <summary>
    /// Applies NVIDIA SMART for the detected device class. The transaction always runs in the
    /// elevated worker process, which also checks the licence, so an elevated desktop process
    /// gets no shortcut around it.
    /// </summary>
    public NvidiaProfileOperationResult ApplySmart()
    {
        try
        {
            return WindowsNvidiaProfileTransactionWorker.InvokeElevated("apply-smart");
        }
        catch (Exception error) when (IsExpectedFailure(error) || error is System.ComponentModel.Win32Exception)
        {
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The elevated NVIDIA SMART apply was not started: " + error.Message);
        }
    }

    /// <summary>
    /// The customer SMART entry inside the elevated worker, with the global gate and the
    /// in-process lock already held: existing ownership is never overwritten, a fresh activation
    /// runs only from the Ready state, and the internal outcome is projected onto the customer
    /// result.
    /// </summary>
    private NvidiaProfileOperationResult ExecuteSmartCustomerActivationCore()
    {
        NvidiaSmartCustomerActivationResult customer;
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            customer = WithoutCustomerEvidence(NvidiaSmartCustomerActivationStatus.DetectionFailed);
        }
        else if (IsCanonicalInspectorProcessRunning())
        {
            customer = WithoutCustomerEvidence(NvidiaSmartCustomerActivationStatus.ApplyFailed);
        }
        else
        {
            var ownership = ClassifyCurrentOwnership();
            var activation = ownership switch
            {
                NvidiaSmartInternalActivationStatus.Ready =>
                    ExecuteFreshSmartActivation(CancellationToken.None),
                // Existing SMART ownership is restorable as it is; nothing is applied over it.
                NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore =>
                    new NvidiaSmartInternalActivationResult(ownership, null, false, true, false, false),
                _ => NvidiaSmartInternalActivationResult.WithoutEvidence(
                    ownership,
                    ownership == NvidiaSmartInternalActivationStatus.RecoveryRequired),
            };
            customer = ProjectCustomerActivation(activation);
        }

        var succeeded = customer.Status is
            NvidiaSmartCustomerActivationStatus.AppliedAndVerified or
            NvidiaSmartCustomerActivationStatus.AlreadyActiveAndRestorable or
            NvidiaSmartCustomerActivationStatus.NoMutationNeeded;
        return new NvidiaProfileOperationResult(
            succeeded,
            customer.InspectorFound,
            customer.CanRestore,
            customer.Status switch
            {
                NvidiaSmartCustomerActivationStatus.AppliedAndVerified =>
                    "NVIDIA SMART was applied and the exact full Base Profile was verified; Restore Original is available.",
                NvidiaSmartCustomerActivationStatus.AlreadyActiveAndRestorable =>
                    "NVIDIA SMART is already active under MOLDS ownership; Restore Original is available.",
                NvidiaSmartCustomerActivationStatus.NoMutationNeeded =>
                    "The NVIDIA SMART values already match; MOLDS changed nothing and claimed no restore point.",
                NvidiaSmartCustomerActivationStatus.RequiresRestore =>
                    "A MOLDS-owned NVIDIA profile is active; Restore Original is required before SMART.",
                NvidiaSmartCustomerActivationStatus.Ineligible =>
                    "This system is not eligible for NVIDIA SMART.",
                NvidiaSmartCustomerActivationStatus.DetectionFailed =>
                    "NVIDIA SMART could not verify this system's graphics evidence.",
                NvidiaSmartCustomerActivationStatus.RecoveryRequired =>
                    "NVIDIA profile recovery is required before another profile action.",
                _ => "NVIDIA SMART could not be applied; fresh detection decides the visible state.",
            });
    }

    /// <summary>
    /// Evaluates the live system and, only when it resolves to an eligible SMART plan, runs the
    /// private SMART transaction and projects its exact outcome.
    /// </summary>
    private NvidiaSmartInternalActivationResult ExecuteFreshSmartActivation(
        CancellationToken cancellationToken)
    {
        var evaluation = EvaluateFreshSmartProfile(cancellationToken);
        if (evaluation.Result.Status != NvidiaSmartInternalActivationStatus.Ready ||
            evaluation.Resolution is null)
        {
            return evaluation.Result;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var transaction = ExecuteSmartApplyTransactionPrivate(evaluation.Resolution);
        return ProjectTransaction(evaluation.Result, transaction);
    }

    /// <summary>
    /// Compiles the resolution into the one SMART plan, serializes it and checks the bytes against
    /// the pinned plan. Anything else yields an InvalidResolution refusal.
    /// </summary>
    private static bool TryCreateSmartPlanAuthority(
        NvidiaProfilePlanResolution resolution,
        [NotNullWhen(true)] out NvidiaSmartPlanAuthority? authority,
        [NotNullWhen(false)] out NvidiaSmartPreImportPreparationResult? invalidPlan)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        authority = null;
        invalidPlan = null;
        var compilation = NvidiaProfilePlanCompiler.Compile(resolution);
        var profileId = compilation.Plan?.PlanId switch
        {
            NvidiaProfilePlanId.SmartDesktop => SmartDesktopProfileId,
            NvidiaProfilePlanId.SmartLaptop => SmartLaptopProfileId,
            _ => null,
        };
        if (!compilation.Succeeded || compilation.Plan is not { } plan || profileId is null)
        {
            invalidPlan = InvalidResolution(string.IsNullOrEmpty(compilation.Detail)
                ? "The NVIDIA resolution is not a SMART plan."
                : compilation.Detail);
            return false;
        }

        var serialized = NvidiaNipProfileSerializer.Serialize(plan);
        if (!serialized.Succeeded ||
            serialized.NipByteLength != SmartPlanNipByteLength ||
            !serialized.NipSha256.Equals(SmartPlanNipSha256, StringComparison.Ordinal))
        {
            invalidPlan = InvalidResolution("The SMART plan did not serialize to its pinned bytes.");
            return false;
        }

        authority = new NvidiaSmartPlanAuthority(
            plan.PlanId,
            plan.CanonicalPlanId,
            profileId,
            plan,
            serialized,
            CreateCanonicalSmartDesiredSnapshot());
        return true;
    }

    /// <summary>
    /// Rebuilds the single canary receipt left under the purpose root from disk. The purpose root
    /// must hold exactly one GUID-named receipt; its files are captured by handle identity and the
    /// whole receipt must pass the same validation as a freshly created one.
    /// </summary>
    private static NvidiaSmartMutationCanaryReceiptLoadResult LoadSmartMutationCanaryReceiptForRecovery()
    {
        var purposeRoot = GetSmartMutationCanaryPurposeRoot();
        try
        {
            if (!Directory.Exists(purposeRoot))
            {
                return new NvidiaSmartMutationCanaryReceiptLoadResult(
                    File.Exists(purposeRoot)
                        ? NvidiaSmartMutationCanaryReceiptLoadStatus.EvidenceInvalid
                        : NvidiaSmartMutationCanaryReceiptLoadStatus.NoEvidence,
                    null);
            }

            var entries = Directory.EnumerateFileSystemEntries(purposeRoot, "*", SearchOption.TopDirectoryOnly).ToArray();
            if (entries.Length > 1)
            {
                return new NvidiaSmartMutationCanaryReceiptLoadResult(
                    NvidiaSmartMutationCanaryReceiptLoadStatus.MultipleEvidenceRoots,
                    null);
            }

            if (entries.Length == 0 ||
                IsReparsePoint(purposeRoot) ||
                !Directory.Exists(entries[0]) ||
                IsReparsePoint(entries[0]) ||
                !Guid.TryParseExact(Path.GetFileName(entries[0]), "N", out _))
            {
                return new NvidiaSmartMutationCanaryReceiptLoadResult(
                    NvidiaSmartMutationCanaryReceiptLoadStatus.EvidenceInvalid,
                    null);
            }

            var rootPath = entries[0];
            var receiptId = Path.GetFileName(rootPath);
            var natural = LoadArtifact(Path.Combine(rootPath, SmartMutationCanaryNaturalFileName));
            var desired = LoadArtifact(Path.Combine(rootPath, SmartMutationCanaryDesiredFileName));
            var expected = LoadArtifact(Path.Combine(rootPath, SmartMutationCanaryExpectedFileName));
            var state = LoadArtifact(Path.Combine(rootPath, SmartMutationCanaryStateFileName));
            var stateDocument = JsonSerializer.Deserialize<NvidiaSmartMutationCanaryStateDocument>(
                SmartStrictUtf8.GetString(state.ExpectedBytes),
                StateJson) ?? throw new InvalidDataException("The SMART mutation-canary state document is empty.");
            var safetyReceipt = new NvidiaSmartMutationCanarySafetyReceipt(
                ReceiptId: receiptId,
                NaturalSnapshotSha256: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(natural.ExpectedBytes)),
                NaturalSnapshotByteLength: natural.ExpectedBytes.Length,
                PreconditionDesiredSha256: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(desired.ExpectedBytes)),
                PreconditionDesiredByteLength: desired.ExpectedBytes.Length,
                PreconditionExpectedSha256: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(expected.ExpectedBytes)),
                PreconditionExpectedByteLength: expected.ExpectedBytes.Length);
            // A canary refuses to start over any existing purpose root, so a purpose root holding
            // exactly one receipt was created by that receipt's run and is cleaned up with it.
            var receipt = new NvidiaSmartMutationCanaryRuntimeReceipt(
                safetyReceipt,
                purposeRoot,
                PurposeRootCreated: true,
                CaptureSmartPathIdentity(purposeRoot, true),
                rootPath,
                CaptureSmartPathIdentity(rootPath, true),
                natural.Path,
                natural,
                desired.Path,
                desired,
                expected.Path,
                expected,
                state.Path,
                state,
                ReadSnapshot(natural.Path),
                ReadSnapshot(desired.Path),
                ReadSnapshot(expected.Path),
                stateDocument);
            return ValidateSmartMutationCanaryReceipt(receipt)
                ? new NvidiaSmartMutationCanaryReceiptLoadResult(NvidiaSmartMutationCanaryReceiptLoadStatus.Loaded, receipt)
                : new NvidiaSmartMutationCanaryReceiptLoadResult(NvidiaSmartMutationCanaryReceiptLoadStatus.EvidenceInvalid, null);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return new NvidiaSmartMutationCanaryReceiptLoadResult(
                NvidiaSmartMutationCanaryReceiptLoadStatus.EvidenceInvalid,
                null);
        }

        static NvidiaSmartCreatedArtifact LoadArtifact(string path)
        {
            var bytes = CaptureExactProtectedFileBytesAndIdentity(
                path,
                SmartMaximumReceiptArtifactBytes,
                out var identity);
            return new NvidiaSmartCreatedArtifact(path, bytes, identity);
        }
    }
}
