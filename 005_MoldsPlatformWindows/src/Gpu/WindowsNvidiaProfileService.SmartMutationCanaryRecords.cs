/*
 * Declares records nested in the partial profile service for a mutation canary run: a flat state
 * document recording the run's progress, and a runtime receipt that groups a safety receipt with
 * the paths, filesystem identities, created artifacts and profile snapshots of one run. The
 * runtime receipt also carries its own state document and lists its four created artifacts through
 * one property.
 */
using System.Buffers.Binary;
using System.ComponentModel.Design;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed partial record NvidiaSmartMutationCanaryReceiptLoadResult;

    /// <summary>
    /// Each step gets a pair of flags, attempted and verified, so a step that started but was never
    /// confirmed stays distinguishable from one that finished. The three string fields are named as
    /// SHA-256 digests of the natural snapshot and the two precondition snapshots.
    /// </summary>
    private sealed record NvidiaSmartMutationCanaryStateDocument(
        int SchemaVersion,
        string ReceiptId,
        string Phase,
        string Status,
        string NaturalSnapshotSha256,
        string PreconditionDesiredSha256,
        string PreconditionExpectedSha256,
        bool PreconditionAttempted,
        bool PreconditionVerified,
        bool SmartApplyAttempted,
        bool SmartApplyVerified,
        bool ProductRestoreAttempted,
        bool ProductRestoreVerified,
        bool NaturalSafetyRestoreAttempted,
        bool NaturalSafetyRestoreVerified,
        bool ProductionCurrentPresent,
        bool RecoveryRequired,
        bool CompleteCycle);

    private sealed partial record NvidiaSmartMutationCanaryRuntimeReceipt(
        NvidiaSmartMutationCanarySafetyReceipt Receipt,
        string PurposeRoot,
        bool PurposeRootCreated,
        NvidiaSmartFileSystemIdentity PurposeRootIdentity,
        string RootPath,
        NvidiaSmartFileSystemIdentity RootIdentity,
        string NaturalBaseProfilePath,
        NvidiaSmartCreatedArtifact NaturalArtifact,
        string PreconditionDesiredPath,
        NvidiaSmartCreatedArtifact PreconditionDesiredArtifact,
        string PreconditionExpectedPath,
        NvidiaSmartCreatedArtifact PreconditionExpectedArtifact,
        string StatePath,
        NvidiaSmartCreatedArtifact StateArtifact,
        NvidiaProfileStateSnapshot NaturalSnapshot,
        NvidiaProfileStateSnapshot PreconditionDesired,
        NvidiaProfileStateSnapshot PreconditionExpected,
        NvidiaSmartMutationCanaryStateDocument StateDocument)
    {
        /// <summary>
        /// Builds a new list on every read, in fixed order: natural, desired, expected, state. Root
        /// folders are not included.
        /// </summary>
        public IReadOnlyList<NvidiaSmartCreatedArtifact> AllArtifacts =>
        [
            NaturalArtifact,
            PreconditionDesiredArtifact,
            PreconditionExpectedArtifact,
            StateArtifact
        ];
    }
}
