namespace Molds.Platform.Windows.Gpu;

// The inputs IGpuDriverRuntimeFactory hands to a GPU driver runtime participant. The factory
// passes them through unread, so they carry no members of their own.

/// <summary>Reads the GPU driver state a runtime participant is built from.</summary>
internal interface IGpuDriverSnapshotReader;

/// <summary>Identifies the GPU tuning action a participant runs.</summary>
internal sealed record GpuTweakIdentity;

/// <summary>The action's metadata as captured for one run.</summary>
internal sealed record GpuMetadataSnapshot;

/// <summary>The GPU optimization state captured before the run.</summary>
internal sealed record GpuOptimizationSnapshot;

/// <summary>The driver capabilities observed for the run.</summary>
internal sealed record GpuDriverCapabilitySnapshot;

/// <summary>What the run intends to do with the driver state.</summary>
internal sealed record GpuDriverIntent;
