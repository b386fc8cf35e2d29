using System.Security.Cryptography;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Writes the compiled SMART shared-base plan as "plan\molds-smart-shared-base.nip"
    /// under a transaction root. The plan directory and file are created create-only, protected,
    /// bound to their handle identities and read back; any failure removes exactly what this call
    /// created, or reports protected residue. The receipt grants no import or mutation authority.
    /// </summary>
    private static class NvidiaSmartProfileTransactionNipPreparer
    {
        private const string PlanRootName = "plan";
        private const string PlanFileName = "molds-smart-shared-base.nip";

        /// <summary>The transaction root must be a direct child of the protected transactions root.</summary>
        internal static NvidiaSmartTransactionNipPreparationResult PrepareForProduction(
            NvidiaProfilePlanResolution resolution,
            string transactionRoot)
        {
            // Only a direct child of the transactions root is accepted. Deeper or unrelated paths
            // fail before compilation.
            return IsDirectChild(transactionRoot, GetTransactionsRoot())
                ? Prepare(resolution, transactionRoot, NvidiaSmartTransactionNipPreparationFailpoint.None)
                : NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.UnsafeWorkspace,
                    "The SMART plan root is not a protected NVIDIA transaction root.");
        }

        /// <summary>The test root must be a direct child of the machine test purpose root.</summary>
        internal static NvidiaSmartTransactionNipPreparationResult PrepareForTests(
            NvidiaProfilePlanResolution resolution,
            string testRoot,
            NvidiaSmartTransactionNipPreparationFailpoint failpoint)
        {
            var testParent = Path.Combine(
                WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(),
                "Gpu",
                "Tests",
                "NvidiaSmartTransactionNip");
            // Enum.IsDefined rejects failpoint values cast from arbitrary integers before any
            // filesystem work starts.
            return Enum.IsDefined(failpoint) && IsDirectChild(testRoot, testParent)
                ? Prepare(resolution, testRoot, failpoint)
                : NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.UnsafeWorkspace,
                    "The SMART plan test root is outside the isolated test purpose root.");
        }

        private static NvidiaSmartTransactionNipPreparationResult Prepare(
            NvidiaProfilePlanResolution resolution,
            string root,
            NvidiaSmartTransactionNipPreparationFailpoint failpoint)
        {
            ArgumentNullException.ThrowIfNull(resolution);
            var compilation = NvidiaProfilePlanCompiler.Compile(resolution);
            // Compilation statuses are mapped onto preparation statuses. Any status not listed
            // becomes CompilationFailed, and an empty detail falls back to a fixed message.
            if (!compilation.Succeeded || compilation.Plan is not { } plan)
            {
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    compilation.Status switch
                    {
                        NvidiaProfilePlanCompilationStatus.MaximumUnavailableForFirstRelease =>
                            NvidiaSmartTransactionNipPreparationStatus.MaximumCustomerTierNotReady,
                        NvidiaProfilePlanCompilationStatus.InvalidResolution or
                            NvidiaProfilePlanCompilationStatus.BlockedResolution or
                            NvidiaProfilePlanCompilationStatus.IneligibleResolution =>
                            NvidiaSmartTransactionNipPreparationStatus.InvalidResolution,
                        _ => NvidiaSmartTransactionNipPreparationStatus.CompilationFailed,
                    },
                    string.IsNullOrEmpty(compilation.Detail) ? "The SMART plan could not be compiled." : compilation.Detail);
            }

            var serialized = NvidiaNipProfileSerializer.Serialize(plan);
            if (!serialized.Succeeded)
            {
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.SerializationFailed,
                    serialized.Detail);
            }

            // Failures up to the plan root's creation return directly: nothing has been created
            // yet that would need cleanup.
            string fullRoot;
            try
            {
                fullRoot = Path.GetFullPath(root);
                // A reparse point is rejected even if it resolves to a protected directory,
                // because its target could change after verification.
                if (!Directory.Exists(fullRoot) ||
                    IsReparsePoint(fullRoot) ||
                    !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(fullRoot, out _))
                {
                    return NvidiaSmartTransactionNipPreparationResult.Failure(
                        NvidiaSmartTransactionNipPreparationStatus.UnsafeWorkspace,
                        "The SMART plan root is not a protected, non-reparse directory.");
                }
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception))
            {
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.UnsafeWorkspace,
                    "The SMART plan root could not be verified.");
            }

            var planRoot = Path.Combine(fullRoot, PlanRootName);
            var planPath = Path.Combine(planRoot, PlanFileName);
            var bytes = serialized.GetBytes();
            NvidiaSmartFileSystemIdentity planRootIdentity;
            try
            {
                // Creation is create-only, so an existing plan root fails as a collision and is
                // never reused. Nothing is cleaned up on that path, because this call did not
                // create the directory.
                planRootIdentity = CreateDirectoryCreateOnly(planRoot);
            }
            catch (NvidiaCreateOnlyDirectoryCollisionException)
            {
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.PlanRootAlreadyExists,
                    "The SMART plan root already exists.");
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception))
            {
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    NvidiaSmartTransactionNipPreparationStatus.PlanDirectoryProtectionFailed,
                    "The SMART plan root could not be created create-only.");
            }

            NvidiaSmartFileSystemIdentity? fileIdentity = null;
            var fileCreated = false;
            // The status is advanced before each stage, so the shared catch reports the stage that
            // was running when the exception was thrown.
            var status = NvidiaSmartTransactionNipPreparationStatus.PlanDirectoryProtectionFailed;
            try
            {
                if (failpoint == NvidiaSmartTransactionNipPreparationFailpoint.AfterPlanDirectoryCreated)
                {
                    return Cleanup(NvidiaSmartTransactionNipPreparationStatus.TestFailpointInjected);
                }

                // Protection is applied and then re-verified against the identity captured at
                // creation. This rejects a directory swapped in under the same path.
                if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(planRoot, out _) ||
                    !ReceiptBoundDirectoryMatches(planRoot, planRootIdentity, requireProtected: true))
                {
                    return Cleanup(status);
                }

                status = NvidiaSmartTransactionNipPreparationStatus.PlanWriteFailed;
                var injected = false;
                // CreateNew fails on any existing file rather than overwriting it. FileShare.None
                // keeps other openers out while the bytes are written.
                using (var stream = new FileStream(planPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // This is set as soon as the open succeeds, so cleanup removes the file even
                    // if identity capture below throws.
                    fileCreated = true;
                    // The identity is taken from the open handle before closing it. Later
                    // read-back and deletion are bound to this exact file and not just to its
                    // path.
                    fileIdentity = CaptureSmartHandleIdentity(stream.SafeFileHandle, expectedDirectory: false);
                    if (failpoint == NvidiaSmartTransactionNipPreparationFailpoint.AfterFileCreated)
                    {
                        injected = true;
                    }
                    else
                    {
                        stream.Write(bytes);
                        stream.Flush(flushToDisk: true);
                        injected = failpoint == NvidiaSmartTransactionNipPreparationFailpoint.AfterBytesWritten;
                    }
                }

                if (injected)
                {
                    return Cleanup(NvidiaSmartTransactionNipPreparationStatus.TestFailpointInjected);
                }

                status = NvidiaSmartTransactionNipPreparationStatus.PlanFileProtectionFailed;
                // Protection is applied and then checked separately, and only the check decides
                // success.
                WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(planPath);
                if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(planPath, out _))
                {
                    return Cleanup(status);
                }

                if (failpoint is NvidiaSmartTransactionNipPreparationFailpoint.AfterFileProtected
                    or NvidiaSmartTransactionNipPreparationFailpoint.BeforeReadBack)
                {
                    return Cleanup(NvidiaSmartTransactionNipPreparationStatus.TestFailpointInjected);
                }

                status = NvidiaSmartTransactionNipPreparationStatus.PlanVerificationFailed;
                // The file's handle identity, contents and SHA-256 are all checked against the
                // serialized result. The file is rejected if it changed after the write.
                if (!ReceiptBoundFileMatches(planPath, fileIdentity.Value, bytes, allowExpectedPrefix: false) ||
                    !ComputeSha256(planPath).Equals(serialized.NipSha256, StringComparison.Ordinal))
                {
                    return Cleanup(status);
                }

                if (failpoint == NvidiaSmartTransactionNipPreparationFailpoint.AfterReadBack)
                {
                    return Cleanup(NvidiaSmartTransactionNipPreparationStatus.TestFailpointInjected);
                }

                status = NvidiaSmartTransactionNipPreparationStatus.ParserRoundTripFailed;
                // The plan must parse under both validation modes. Each mode must yield exactly
                // the plan's setting count, with matching value types and each value equal to the
                // invariant-culture decimal text of its DWORD.
                foreach (var mode in new[] { NvidiaNipProfileValidationMode.Snapshot, NvidiaNipProfileValidationMode.PackagedProfile })
                {
                    var parsed = NvidiaNipProfileParser.ParseBaseProfile(planPath, mode);
                    if (parsed.Settings.Count != plan.SettingCount ||
                        plan.Settings.Any(setting => !parsed.Settings.TryGetValue(setting.SettingId, out var read) ||
                            read.ValueType != setting.ValueType ||
                            !read.Value.Equals(
                                setting.DwordValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                StringComparison.Ordinal)))
                    {
                        return Cleanup(status);
                    }
                }

                // The plan root must hold the plan file and nothing else.
                status = NvidiaSmartTransactionNipPreparationStatus.UnexpectedPlanArtifact;
                var entries = Directory.EnumerateFileSystemEntries(planRoot, "*", SearchOption.TopDirectoryOnly).ToArray();
                // Ordinal-ignore-case matches Windows path comparison. A second entry, or any
                // other single entry, makes the plan root unusable.
                if (entries.Length != 1 || !Path.GetFullPath(entries[0]).Equals(planPath, StringComparison.OrdinalIgnoreCase))
                {
                    return Cleanup(status);
                }

                if (failpoint == NvidiaSmartTransactionNipPreparationFailpoint.BeforeReceipt)
                {
                    return Cleanup(NvidiaSmartTransactionNipPreparationStatus.TestFailpointInjected);
                }

                // Success is returned only after every check has passed and the plan root holds
                // just the plan file.
                return NvidiaSmartTransactionNipPreparationResult.Prepared(plan, serialized, planPath);
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception))
            {
                return Cleanup(status);
            }

            // Removes the file and the plan root this call created, each bound to its identity;
            // an unprovable removal becomes protected residue.
            NvidiaSmartTransactionNipPreparationResult Cleanup(NvidiaSmartTransactionNipPreparationStatus failure)
            {
                // A file that failed before protection is protected first, because the bound
                // delete accepts only protected files; its identity is still checked on delete.
                try
                {
                    if (fileCreated && GetSmartPathPresence(planPath) == SmartPathPresence.Present &&
                        !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(planPath, out _))
                    {
                        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(planPath);
                    }
                }
                catch (Exception exception) when (IsSmartExpectedFailure(exception))
                {
                }

                // The file counts as removed if it was never created or is already absent.
                // Otherwise it needs a captured identity, so a file opened but never identified
                // becomes residue. The prefix is allowed because a write may have stopped partway.
                // The directory is deleted without requiring protection, since a failure can come
                // before it was protected.
                var removed =
                    (!fileCreated ||
                        GetSmartPathPresence(planPath) == SmartPathPresence.Absent ||
                        fileIdentity is { } identity &&
                        TryDeleteReceiptBoundFile(planPath, identity, bytes, allowExpectedPrefix: true)) &&
                    TryDeleteReceiptBoundDirectory(planRoot, planRootIdentity, requireProtected: false);
                return NvidiaSmartTransactionNipPreparationResult.Failure(
                    removed ? failure : NvidiaSmartTransactionNipPreparationStatus.CleanupFailedProtectedResidue,
                    removed
                        ? $"The SMART plan preparation failed closed ({failure})."
                        : "The failed SMART plan preparation left protected residue.");
            }
        }
    }
}
