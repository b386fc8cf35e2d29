using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;

namespace Molds.Desktop.Services;

/// <summary>
/// The last known state of one card, as the startup cache keeps it: only the state fields the
/// shell copies back onto a card before live detection has run.
/// </summary>
public sealed record DesktopStartupCardState(
    string Id,
    TweakCardState State,
    string StateLabel,
    string ActionLabel,
    bool RequiresRestart,
    bool IsReversible,
    bool IsExternallyControlled,
    bool HasExternalConfiguration,
    bool RequiresBenchmark,
    string? CurrentState,
    string? RecommendedState,
    IReadOnlyList<string> EvidenceTags);

/// <summary>
/// Card states saved at the end of a scan so the next start can show them while live detection
/// refreshes every card. The file is keyed by the machine the states were read on (Windows build,
/// processor, memory, graphics adapters and elevation) and by the MOLDS version: any difference,
/// an unreadable file or a missing one loads as empty, so nothing stale is ever shown as current.
/// </summary>
public sealed class DesktopStartupCache
{
    private const int SchemaVersion = 1;
    private const int MaximumFileBytes = 8 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = CreateOptions();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>A null path selects {LocalApplicationData}/MOLDS/Cache/startup-states.json.</summary>
    public DesktopStartupCache(string? filePath = null)
    {
        FilePath = Path.GetFullPath(filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MOLDS", "Cache", "startup-states.json"));
    }

    public string FilePath { get; }

    /// <summary>The saved states for this machine, or an empty list. Never throws for file or format faults.</summary>
    public async Task<IReadOnlyList<DesktopStartupCardState>> LoadAsync(SystemProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > MaximumFileBytes)
                return [];
            await using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var document = await JsonSerializer.DeserializeAsync<CacheDocument>(stream, Json, cancellationToken).ConfigureAwait(false);
            return document is { SchemaVersion: SchemaVersion, Cards: { } cards } && document.MachineKey == MachineKey(profile)
                ? cards.Where(card => !string.IsNullOrWhiteSpace(card.Id)
                        && !string.IsNullOrWhiteSpace(card.StateLabel) && !string.IsNullOrWhiteSpace(card.ActionLabel)
                        && Enum.IsDefined(card.State))
                    .Select(card => card with { EvidenceTags = card.EvidenceTags ?? [] })
                    .ToArray()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return [];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Replaces the saved states with these cards; a failed write leaves the previous file. Never throws for file faults.</summary>
    public async Task SaveAsync(SystemProfile profile, IReadOnlyList<TweakCardContract> cards, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(cards);
        var document = new CacheDocument(
            SchemaVersion,
            MachineKey(profile),
            DateTimeOffset.UtcNow,
            cards.Select(card => new DesktopStartupCardState(
                card.Id, card.State, card.StateLabel, card.ActionLabel, card.RequiresRestart, card.IsReversible,
                card.IsExternallyControlled, card.HasExternalConfiguration, card.RequiresBenchmark,
                card.CurrentState, card.RecommendedState, card.EvidenceTags)).ToArray());
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, document, Json, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
        finally
        {
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }

            _gate.Release();
        }
    }

    /// <summary>What the saved states depend on: this build of MOLDS and the machine they were read on.</summary>
    private static string MachineKey(SystemProfile profile) => string.Join('|',
        typeof(DesktopStartupCache).Assembly.GetName().Version?.ToString() ?? "0",
        profile.OperatingSystem,
        profile.OperatingSystemVersion,
        profile.Architecture,
        profile.IsElevated,
        profile.CpuName,
        profile.LogicalProcessorCount,
        profile.PhysicalMemoryBytes,
        string.Join(';', profile.GraphicsAdapters.Select(adapter => adapter.Id + "/" + adapter.Name + "/" + adapter.DriverVersion)));

    private sealed record CacheDocument(
        int SchemaVersion,
        string MachineKey,
        DateTimeOffset SavedAtUtc,
        IReadOnlyList<DesktopStartupCardState>? Cards);

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}
