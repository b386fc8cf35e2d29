using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace Molds.Desktop.Services;

/// <summary>
/// Stage and per-setting timings of one scan pass. Stages are recorded as they finish, from any
/// thread; only the startup scan writes them out, to {LocalApplicationData}/MOLDS/Diagnostics.
/// </summary>
public sealed class StartupScanDiagnostics
{
    /// <summary>The slowest settings kept in the written report.</summary>
    internal const int SlowestTweakCount = 25;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;
    private readonly ConcurrentQueue<KeyValuePair<string, long>> _stages = new();
    private readonly ConcurrentDictionary<string, long> _tweaks = new(StringComparer.Ordinal);

    /// <summary>A null path selects {LocalApplicationData}/MOLDS/Diagnostics/startup-scan.json.</summary>
    public StartupScanDiagnostics(string? filePath = null)
    {
        FilePath = Path.GetFullPath(filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Diagnostics", "startup-scan.json"));
    }

    public string FilePath { get; }

    /// <summary>Time since this pass started.</summary>
    public long ElapsedMilliseconds => _clock.ElapsedMilliseconds;

    /// <summary>The stages in the order they finished.</summary>
    public IReadOnlyList<KeyValuePair<string, long>> Stages => [.. _stages];

    public void Record(string stage, long milliseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stage);
        _stages.Enqueue(new(stage, Math.Max(0, milliseconds)));
    }

    /// <summary>A setting read twice in one pass keeps its longer time.</summary>
    public void RecordTweak(string tweakId, long milliseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tweakId);
        _tweaks.AddOrUpdate(tweakId, Math.Max(0, milliseconds), (_, previous) => Math.Max(previous, milliseconds));
    }

    /// <summary>The slowest settings of this pass, slowest first.</summary>
    public IReadOnlyList<KeyValuePair<string, long>> SlowestTweaks(int count) =>
        [.. _tweaks.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key, StringComparer.Ordinal).Take(count)];

    /// <summary>Replaces the report with this pass. A failed write leaves the previous file; never throws for file faults.</summary>
    public async Task WriteAsync(long coreReadyMilliseconds, CancellationToken cancellationToken)
    {
        var report = new
        {
            SchemaVersion = 1,
            StartedAtUtc = _startedAtUtc,
            TotalMilliseconds = ElapsedMilliseconds,
            CoreReadyMilliseconds = coreReadyMilliseconds,
            TweakCount = _tweaks.Count,
            Stages = Stages.Select(stage => new { Stage = stage.Key, Milliseconds = stage.Value }).ToArray(),
            SlowestTweaks = SlowestTweaks(SlowestTweakCount).Select(tweak => new { Id = tweak.Key, Milliseconds = tweak.Value }).ToArray()
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temporary = FilePath + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, report, Json, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Diagnostics are best-effort; the scan result does not depend on them.
        }
    }
}

/// <summary>
/// Timings of the reads a page starts when it is opened, appended one JSON line each to
/// {LocalApplicationData}/MOLDS/Diagnostics/on-demand-scans.jsonl. The log starts over once it
/// passes 1 MiB.
/// </summary>
public sealed class OnDemandScanDiagnostics
{
    internal const long MaximumFileBytes = 1024 * 1024;

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>A null path selects {LocalApplicationData}/MOLDS/Diagnostics/on-demand-scans.jsonl.</summary>
    public OnDemandScanDiagnostics(string? filePath = null)
    {
        FilePath = Path.GetFullPath(filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Diagnostics", "on-demand-scans.jsonl"));
    }

    public string FilePath { get; }

    /// <summary>
    /// Appends one read: where it ran, what started it, how long it took and how it ended, its
    /// stage times and, when it ran a detection pass, that pass's slowest settings. Never throws
    /// for file faults.
    /// </summary>
    public async Task RecordAsync(
        string Area,
        string Trigger,
        long ElapsedMilliseconds,
        string Outcome,
        bool SharedAttempt,
        IReadOnlyDictionary<string, long> StageMilliseconds,
        StartupScanDiagnostics? Detection = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Area);
        ArgumentException.ThrowIfNullOrWhiteSpace(Trigger);
        ArgumentNullException.ThrowIfNull(StageMilliseconds);
        var line = JsonSerializer.Serialize(new
        {
            RecordedAtUtc = DateTimeOffset.UtcNow,
            Area,
            Trigger,
            ElapsedMilliseconds,
            Outcome,
            SharedAttempt,
            Stages = StageMilliseconds,
            SlowestTweaks = Detection?.SlowestTweaks(10).ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal)
        });
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaximumFileBytes)
            {
                File.Delete(FilePath);
            }

            await File.AppendAllTextAsync(FilePath, line + Environment.NewLine).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Diagnostics are best-effort; the page read does not depend on them.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records a page visit whose state was still fresh, so no read ran.</summary>
    public Task RecordFreshHitAsync(string Area, string Trigger) =>
        RecordAsync(Area, Trigger, 0, "FreshHit", SharedAttempt: true, new Dictionary<string, long>(StringComparer.Ordinal));
}
