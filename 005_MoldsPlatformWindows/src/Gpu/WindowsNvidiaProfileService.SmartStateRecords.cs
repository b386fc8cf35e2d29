/*
 * Holds the private records behind the SMART apply path of the NVIDIA profile service. One record
 * names the artifact files under a state root, and another ties a plan id to its compiled plan,
 * serialized output and desired snapshot. The rest are an exception raised at test persistence
 * failpoints and a file-system identity for pinning created files.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed record NvidiaSmartStatePaths(
        string AuthorityRoot,
        string StateRoot,
        string OriginalPath,
        string DesiredPath,
        string ExpectedPath,
        string AppliedPath,
        string StatePath,
        bool IsProduction)
    {
        /// <summary>
        /// Returns all five artifact paths, including AppliedPath.
        /// </summary>
        public IReadOnlyList<string> AllArtifactPaths =>
        [
            OriginalPath,
            DesiredPath,
            ExpectedPath,
            AppliedPath,
            StatePath
        ];

        /// <summary>
        /// Returns four paths: the same set as AllArtifactPaths without AppliedPath.
        /// </summary>
        public IReadOnlyList<string> RequiredPreparingPaths =>
        [
            OriginalPath,
            DesiredPath,
            ExpectedPath,
            StatePath
        ];
    }

    private sealed record NvidiaSmartPlanAuthority(
        NvidiaProfilePlanId PlanId,
        string CanonicalPlanId,
        string ProfileId,
        NvidiaProfileCompiledPlan CompiledPlan,
        NvidiaNipProfileSerializationResult Serialized,
        NvidiaProfileStateSnapshot Desired);

    private sealed class NvidiaSmartApplyTestPersistenceException : InvalidOperationException
    {
        /// <summary>
        /// The message embeds the failpoint value's string form, so each failpoint is identifiable
        /// from the text alone.
        /// </summary>
        public NvidiaSmartApplyTestPersistenceException(
            NvidiaSmartApplyTestPersistenceFailpoint failpoint)
            : base($"The isolated SMART apply persistence failpoint was reached: {failpoint}.")
        {
        }
    }

    /// <summary>
    /// Equality compares all four values, so a file matches only if volume serial, both file index
    /// halves and creation time agree.
    /// </summary>
    private readonly record struct NvidiaSmartFileSystemIdentity(
        uint VolumeSerialNumber,
        uint FileIndexHigh,
        uint FileIndexLow,
        long CreationTimeFileTimeUtc)
    {
        public uint VolumeSerialNumber { get; init; } = VolumeSerialNumber;

        public uint FileIndexHigh { get; init; } = FileIndexHigh;

        public uint FileIndexLow { get; init; } = FileIndexLow;

        public long CreationTimeFileTimeUtc { get; init; } = CreationTimeFileTimeUtc;
    }

    private sealed partial record NvidiaSmartCreatedArtifact(
        string Path,
        byte[] ExpectedBytes,
        NvidiaSmartFileSystemIdentity Identity);
}
