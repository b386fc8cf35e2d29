using System.Diagnostics;
using System.Runtime.Versioning;
using Molds.Application.Gaming;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// The read-only Game Mode pre-flight: revalidates the profiled executable, waits for exactly one
/// running instance of it, records its parent and direct children, takes a short exact-PID frame
/// sample and lets the Core planner judge the evidence. Nothing is changed on Windows.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsGameModeCompatibilityCheckRunner : IGameModeCompatibilityCheckRunner
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(750);
    private readonly WindowsGameExecutableInspector _inspector;
    private readonly IGameModeFrameTelemetryCollector _collector;
    private readonly GameModeCompatibilityPlanner _planner = new();

    public WindowsGameModeCompatibilityCheckRunner(
        WindowsGameExecutableInspector inspector,
        IGameModeFrameTelemetryCollector collector)
    {
        _inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
    }

    public async Task<GameModeCompatibilityCheckReport> RunAsync(
        GameModeCompatibilityCheckRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        var started = DateTimeOffset.UtcNow;
        var status = _collector.GetStatus();
        GameModeProcessTopologyEvidence? topology = null;
        try
        {
            var path = request.ExecutableIdentity.ExecutablePath;
            var current = _inspector.Inspect(path);
            // Paths are compared as full paths and both paths and hashes ignore case, so a casing
            // difference alone is not an identity mismatch.
            if (!Path.GetFullPath(current.ExecutablePath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
                || !current.Sha256.Equals(request.ExecutableIdentity.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return _planner.Evaluate(request, started, DateTimeOffset.UtcNow, status, null, null,
                    "The executable on disk no longer matches the profiled SHA-256.", GameModeCompatibilityIssueKind.Identity);
            }

            progress?.Report("Waiting for the game to start; get into active gameplay and keep it in front.");
            // The deadline is counted from the start of the run, so time spent hashing the
            // executable shortens the wait.
            var deadline = started + request.ProcessWaitTimeout;
            List<(int Id, DateTimeOffset StartedUtc)> matches;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                matches = FindExactProcesses(path);
                // Polling stops at the first poll that finds any instance; a later second instance
                // is not waited for.
                if (matches.Count != 0 || DateTimeOffset.UtcNow >= deadline) break;
                await Task.Delay(PollInterval, cancellationToken);
            }

            // Several instances are reported instead of picking one, because the sample and
            // topology need a single exact PID.
            if (matches.Count > 1)
            {
                return _planner.Evaluate(request, started, DateTimeOffset.UtcNow, status, null, null,
                    $"{matches.Count} processes run from the selected executable.", GameModeCompatibilityIssueKind.ProcessTopology);
            }

            if (matches.Count == 0)
            {
                return _planner.Evaluate(request, started, DateTimeOffset.UtcNow, status, null, null,
                    $"The selected game did not start within {request.ProcessWaitTimeout.TotalSeconds:F0} seconds.");
            }

            var (processId, processStarted) = matches[0];
            GameModeFrameTelemetryCaptureReport? capture = null;
            string? failure = null;
            // With telemetry unavailable no capture is attempted, so producedFrames is false and
            // any direct child marks rendering transfer as suspected.
            if (status.IsAvailable)
            {
                progress?.Report($"Exact process found (PID {processId}); sampling frame telemetry.");
                try
                {
                    capture = await _collector.CaptureAsync(new GameModeFrameTelemetryCaptureRequest
                    {
                        CaptureId = Guid.NewGuid(),
                        SessionId = request.CheckId,
                        ProfileId = request.ProfileId,
                        PresetId = GameModeCompatibilityConstants.PreflightPresetId,
                        ExecutablePath = path,
                        ExecutableSha256 = request.ExecutableIdentity.Sha256,
                        ProcessId = processId,
                        ProcessStartTimeUtc = processStarted,
                        RequestedAtUtc = DateTimeOffset.UtcNow,
                        Duration = request.TelemetryDuration,
                        MinimumFrameSamples = request.MinimumFrameSamples,
                    }, progress, cancellationToken);
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException
                    or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException)
                {
                    failure = "The frame sample could not be taken: " + exception.Message;
                }
            }

            // An accepted frame sample is judged by a non-null summary, not by capture success
            // alone.
            topology = ObserveTopology(processId, processStarted, path, capture?.Summary is not null);
            return _planner.Evaluate(request, started, DateTimeOffset.UtcNow, status, topology, capture, failure);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return _planner.CreateCancelled(request, started, DateTimeOffset.UtcNow, status, topology);
        }
    }

    /// <summary>
    /// Records the exact process, its parent and its direct children. A process that produced no
    /// accepted frames while it has children is suspected of handing rendering to one of them.
    /// </summary>
    private static GameModeProcessTopologyEvidence ObserveTopology(int processId, DateTimeOffset startedUtc, string path, bool producedFrames)
    {
        var snapshot = ProcessTable();
        // The parent is kept only when it is non-zero and present in the same snapshot; otherwise
        // it is null.
        var parentId = snapshot.TryGetValue(processId, out var parent) && parent > 0 && snapshot.ContainsKey(parent) ? parent : (int?)null;
        var children = snapshot.Where(pair => pair.Value == processId).Select(static pair => pair.Key).Order().ToArray();
        // Children whose path cannot be resolved are dropped, so the path list can be shorter than
        // the id list and is not index-aligned with it.
        var childPaths = children.Select(TryResolve).OfType<string>().ToArray();
        var parentPath = parentId is { } id ? TryResolve(id) : null;
        var evidence = new GameModeProcessTopologyEvidence
        {
            ExactProcessId = processId,
            ExactExecutablePath = path,
            ExactProcessStartTimeUtc = startedUtc,
            ParentProcessId = parentId,
            ParentExecutablePath = parentPath,
            ParentExecutableName = parentPath is null ? null : Path.GetFileName(parentPath),
            DirectChildProcessIds = children,
            DirectChildExecutablePaths = childPaths,
            ExactSelectedProcessProducedFrames = producedFrames,
            RenderingTransferSuspected = !producedFrames && children.Length > 0,
            TopologySummary = $"PID {processId}" + (parentPath is null ? string.Empty : $" started by {Path.GetFileName(parentPath)}")
                + $"; {children.Length} direct child process(es)"
                + (children.Length == 0 ? "." : ": " + string.Join(", ", childPaths.Select(Path.GetFileName)) + ".")
                + (producedFrames ? " The exact process produced accepted frames." : " The exact process produced no accepted frames."),
        };
        evidence.Validate();
        return evidence;
    }

    private static string? TryResolve(int processId)
    {
        try { return WindowsProcessImagePathResolver.Resolve(processId); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) { return null; }
    }

    private static List<(int Id, DateTimeOffset StartedUtc)> FindExactProcesses(string path)
    {
        var matches = new List<(int, DateTimeOffset)>();
        // The name lookup only narrows candidates; the full-path comparison below rejects
        // same-named executables in other folders.
        foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (candidate)
            {
                try
                {
                    // A process that exits or denies access mid-check is skipped rather than
                    // failing the search.
                    if (candidate.HasExited) continue;
                    if (Path.GetFullPath(WindowsProcessImagePathResolver.Resolve(candidate.Id))
                        .Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        matches.Add((candidate.Id, new DateTimeOffset(candidate.StartTime.ToUniversalTime())));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or ArgumentException)
                {
                }
            }
        }

        return matches;
    }

    /// <summary>Process id to parent process id, from one Toolhelp snapshot.</summary>
    private static Dictionary<int, int> ProcessTable()
    {
        var table = new Dictionary<int, int>();
        foreach (var (processId, parentProcessId, _) in WindowsPlayBoostProcessPort.SnapshotProcesses())
            table[unchecked((int)processId)] = unchecked((int)parentProcessId);

        return table;
    }
}
