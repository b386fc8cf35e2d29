namespace Molds.Core.Gaming;

/// <summary>
/// Describes one benchmark method without activating automation beyond the
/// capabilities the surrounding product has actually implemented.
/// </summary>
public sealed record GameModeBenchmarkProviderDescriptor
{
    /// <summary>
    /// Stable identifier stored with a run session.
    /// </summary>
    public required string ProviderId { get; init; }

    /// <summary>
    /// Monotonically increasing provider definition version.
    /// </summary>
    public required string ProviderVersion { get; init; }

    /// <summary>
    /// User-facing method name.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Human-readable description of the measurement method.
    /// </summary>
    public required string MethodLabel { get; init; }

    /// <summary>
    /// Current activation state.
    /// </summary>
    public required GameModeBenchmarkProviderAvailability Availability { get; init; }

    /// <summary>
    /// Whether MOLDS can execute the method without an additional user action.
    /// </summary>
    public required bool IsAutomated { get; init; }

    /// <summary>
    /// Whether the method requires a guided in-game interaction.
    /// </summary>
    public required bool RequiresUserInteraction { get; init; }

    /// <summary>
    /// Visible limitations that remain part of the method.
    /// </summary>
    public IReadOnlyList<string> Limitations { get; init; } = [];

    /// <summary>
    /// Validate the invariant fields.
    /// </summary>
    public void Validate()
    {
        // Identity and display strings must be non-blank; a null value raises
        // ArgumentNullException and an empty or whitespace value raises ArgumentException, both
        // naming the property.
        ArgumentException.ThrowIfNullOrWhiteSpace(ProviderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ProviderVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(MethodLabel);

        // An undefined numeric cast of the availability enum would otherwise pass silently and
        // could be read as a real activation state.
        if (!Enum.IsDefined(Availability))
        {
            throw new InvalidDataException("The benchmark-provider availability state is invalid.");
        }

        // A null list can still arrive through the init accessor despite the empty default, so it
        // is checked alongside blank entries.
        if (Limitations is null || Limitations.Any(static limitation => string.IsNullOrWhiteSpace(limitation)))
        {
            throw new InvalidDataException("Benchmark-provider limitations cannot be null or blank.");
        }
    }
}

/// <summary>
/// Stable catalog of benchmark providers known by the current MOLDS build.
/// </summary>
public static class GameModeBenchmarkProviderCatalog
{
    /// <summary>
    /// Return the default provider descriptors.
    /// </summary>
    public static IReadOnlyList<GameModeBenchmarkProviderDescriptor> CreateDefault()
    {
        // A fresh list and fresh descriptors are built on every call, so callers cannot alter the
        // catalog seen by later lookups.
        return
        [
            new GameModeBenchmarkProviderDescriptor
            {
                // Provider identifiers are stored with run sessions, so changing one breaks the
                // lookup of sessions already saved.
                ProviderId = "manual-scene",
                ProviderVersion = "1",
                DisplayName = "Guided manual scene",
                MethodLabel = "Repeat the same in-game scene while MOLDS controls the preset sequence and verifies each capture.",
                Availability = GameModeBenchmarkProviderAvailability.Available,
                IsAutomated = false,
                RequiresUserInteraction = true,
                Limitations =
                [
                    "Scene equivalence still depends on the user reproducing a comparable workload.",
                    "MOLDS rejects known focus and telemetry-integrity failures but cannot prove identical gameplay input."
                ]
            },
            new GameModeBenchmarkProviderDescriptor
            {
                ProviderId = "replay",
                ProviderVersion = "0",
                DisplayName = "Replay automation",
                MethodLabel = "Launch a validated deterministic replay and measure a fixed capture window.",
                Availability = GameModeBenchmarkProviderAvailability.TechnicalSpikeRequired,
                IsAutomated = true,
                RequiresUserInteraction = false,
                Limitations =
                [
                    "Replay commands, deterministic playback, exit behavior, and update compatibility must be proven per game before activation."
                ]
            },
            new GameModeBenchmarkProviderDescriptor
            {
                ProviderId = "built-in",
                ProviderVersion = "0",
                DisplayName = "Built-in benchmark",
                MethodLabel = "Use a game-owned benchmark and a versioned adapter for launch, completion, and result parsing.",
                Availability = GameModeBenchmarkProviderAvailability.GameAdapterRequired,
                IsAutomated = true,
                RequiresUserInteraction = false,
                Limitations =
                [
                    "Each supported game requires an explicit versioned adapter and validated result contract."
                ]
            },
            new GameModeBenchmarkProviderDescriptor
            {
                ProviderId = "background-learning",
                ProviderVersion = "0",
                DisplayName = "Opt-in background learning",
                MethodLabel = "Compare approved presets across future supervised sessions using matched conditions.",
                Availability = GameModeBenchmarkProviderAvailability.PlannedOptIn,
                IsAutomated = true,
                RequiresUserInteraction = false,
                Limitations =
                [
                    "This provider requires explicit consent, session-level matching, retention controls, and no mid-session policy changes."
                ]
            }
        ];
    }

    /// <summary>
    /// Return one provider by stable identifier using ordinal comparison.
    /// </summary>
    /// <param name="providerId">Provider identifier.</param>
    public static GameModeBenchmarkProviderDescriptor GetRequired(string providerId)
    {
        // Blank identifiers are rejected before the catalog is built, so they fail as argument
        // errors rather than as a missing match.
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        // Single throws when no provider matches and also when two share an identifier, so catalog
        // identifiers must stay unique. Matching is case-sensitive: "Replay" does not find
        // "replay".
        return CreateDefault().Single(provider => provider.ProviderId.Equals(providerId, StringComparison.Ordinal));
    }
}
