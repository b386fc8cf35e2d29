/*
 * Declares the GPU driver action runtime seams and the NVIDIA clean driver pipeline. The factory
 * supplies a snapshot reader, context, system observation and options. It builds a participant
 * from the action, metadata, snapshot, capability, intent and a backup-publishing callback. The
 * pipeline's signatures chain its steps: FetchAsync returns the fetched string that StripAsync
 * takes, and StripAsync returns the package that RunInstallerAsync runs.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gpu;

internal interface IGpuDriverRuntimeFactory
{
    IGpuDriverSnapshotReader Reader();
    string ReadContext();
    SystemProfile ObserveSystem(CancellationToken token);
    ExecutionOptions Options { get; }
    IGpuDriverRuntimeParticipant Create(
        GpuTweakIdentity action,
        GpuMetadataSnapshot metadata,
        GpuOptimizationSnapshot snapshot,
        GpuDriverCapabilitySnapshot capability,
        GpuDriverIntent intent,
        Func<BackupReference, ValueTask> publishOriginal);
}

internal interface IGpuDriverRuntimeParticipant : ITweak
{
    /// <summary>
    /// BehaviorMutationBegan is read-only here, and MarkMutationAttempted is the member that
    /// records an attempt.
    /// </summary>
    bool BehaviorMutationBegan { get; }
    void MarkMutationAttempted();
}

public interface INvidiaCleanDriverPipeline
{
    Task<NvidiaDriverRelease> ReadLatestAsync(string gpuName, bool laptop, NvidiaDriverBranch branch, CancellationToken token = default);
    Task<string> FetchAsync(NvidiaDriverRelease release, string importedPath, IProgress<string>? progress, IProgress<NvidiaCleanTransferProgress>? transfer, CancellationToken token);
    Task<NvidiaCleanDriverPackage> StripAsync(NvidiaDriverRelease release, string importedPath, string fetched, NvidiaCleanInstallChoices choices, IProgress<string>? progress, CancellationToken token);
    Task<int> RunInstallerAsync(NvidiaCleanDriverPackage package, bool automatedCleanInstall, Action<int>? started, CancellationToken token);
}
