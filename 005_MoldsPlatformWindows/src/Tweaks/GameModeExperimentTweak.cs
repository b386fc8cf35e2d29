/*
 * Wraps a generic current-user Registry preference tweak around a single Game Mode value.
 * Detection, apply and verify go to the inner tweak, while backups and rollbacks are reshaped
 * here. Capture takes the inner backup, parses it through the shared store, and rewrites the
 * payload as a two-field object with schema version 2 and extra metadata. Rollback accepts schema
 * 1 or 2 for this tweak's Id and projects that object back into the store's layout before
 * delegating. An optional restriction delegate is handed to the inner tweak and is checked again
 * before restoring.
 */
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Configures the static HKCU Game Mode permission used by the benchmark program.
/// This targets the current-user Registry setting associated with the
/// Settings-app Game Mode toggle.
/// Configuration is not proof that runtime scheduling behaviour or games improve.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class GameModeExperimentTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// The same store is given to the inner tweak, so the payload it emits and the rebuilt rollback
    /// payload are parsed by one format.
    /// </summary>
    private readonly CurrentUserRegistryPreferenceGroupStore _store;

    private readonly CurrentUserRegistryPreferenceTweak _inner;

    /// <summary>
    /// A non-blank string from this delegate means blocked; null delegate means no restriction.
    /// </summary>
    private readonly Func<string?>? _restriction;

    /// <summary>
    /// Builds a store with exactly one target, the GameBar key's AutoGameModeEnabled value, set to
    /// 1 when enabled and 0 otherwise, with no restriction.
    /// </summary>
    public GameModeExperimentTweak(bool enabled)
        : this(
            enabled,
            new CurrentUserRegistryPreferenceGroupStore(
                [new CurrentUserRegistryPreferenceTarget(
                    @"Software\Microsoft\GameBar",
                    "AutoGameModeEnabled",
                    enabled ? 1 : 0)]),
            null)
    {
    }

    internal GameModeExperimentTweak(
        bool enabled,
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string?>? restriction = null)
    {
        _store = store
            ?? throw new ArgumentNullException(nameof(store));
        _restriction = restriction;
        // Metadata must be assigned before the inner tweak is built, because the inner tweak
        // receives it.
        Metadata = CreateMetadata(enabled);
        var state = enabled ? "enabled" : "disabled";
        _inner = new CurrentUserRegistryPreferenceTweak(
            Metadata,
            store,
            $"The Registry-backed Game Mode benchmark variant is already configured as {state}.",
            $"The Registry-backed Game Mode benchmark variant can be configured as {state}. Verify the visible Settings toggle and measure the same workload after applying it.",
            $"The Registry-backed Game Mode variant was configured as {state}.",
            unsupportedReasonProvider: restriction);
    }

    public TweakMetadata Metadata
    {
        get;
    }

    /// <summary>
    /// The Id differs per variant; RollbackAsync rejects backups whose TweakId does not match, and
    /// CaptureBackupAsync derives the "variant" tag from the ".enabled" suffix.
    /// </summary>
    private static TweakMetadata CreateMetadata(bool enabled)
        => new()
        {
            Id = enabled
                ? "experiment.game-mode.enabled"
                : "experiment.game-mode.disabled",
            Name = enabled
                ? "Configure Game Mode on for benchmark"
                : "Configure Game Mode off for benchmark",
            Description = "Configures the current-user Registry value associated with the Windows Game Mode Settings toggle. This is an experimental benchmark variant, not proof that the runtime scheduling path changed or performance improved.",
            Classification = TweakClassification.Experimental,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/windows/apps/develop/settings/settings-windows-11#gaming-game-bar-game-mode-gaming-shortcuts",
                "https://learn.microsoft.com/windows/apps/develop/launch/launch-settings#gaming",
            ],
        };

    /// <summary>
    /// Reports the typed current-user Registry value for benchmark transcripts.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
        => _inner.DescribeMutationTargets(context);

    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
        => _inner.DetectAsync(context, cancellationToken);

    public async ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Single() on keys and values throws unless the parsed backup holds exactly one key with
        // one value, which the public constructor's store guarantees.
        var backup = await _inner.CaptureBackupAsync(context, detection, cancellationToken);
        var parsed = _store.Parse(backup.PayloadJson);

        // Keep benchmark metadata distinct from visible Settings behaviour.
        var single = parsed.Keys.Single();
        // Inner metadata is copied, then scope, variant and runtimeProof are added or overwritten.
        var metadata = new Dictionary<string, string>(
            backup.Metadata,
            StringComparer.Ordinal)
        {
            ["scope"] = @"HKCU\Software\Microsoft\GameBar",
            ["variant"] = Metadata.Id.EndsWith(".enabled", StringComparison.Ordinal)
                ? "enabled"
                : "disabled",
            ["runtimeProof"] = "false",
        };

        // The session id is added only when the context supplies it.
        if (context.Properties.TryGetValue(
            "benchmarkSessionId",
            out var sessionId))
        {
            metadata["benchmarkSessionId"] = sessionId;
        }

        // The with-expression keeps TweakId and other backup fields and replaces only schema,
        // payload and metadata.
        return backup with
        {
            SchemaVersion = 2,
            PayloadJson = JsonSerializer
                .Serialize(new GameModeRegistryState(
                    single.KeyExisted,
                    single.Values.Single().Snapshot)),
            Metadata = metadata,
        };
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
        => _inner.ApplyAsync(context, detection, cancellationToken);

    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        var result = await _inner.VerifyAsync(context, detection, cancellationToken);
        // Only the success message is replaced; a failed result passes through unchanged.
        return result.Success
            ? OperationResult.Ok("The Registry-backed Game Mode variant was verified. This verifies configuration only; the benchmark must establish runtime impact.")
            : result;
    }

    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Both schema versions go through the same ParseHistoricalState, so either must carry the
        // two-field payload.
        if (backup.SchemaVersion is not (1 or 2) ||
            !string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Game Mode backup identity or schema is unsupported.");
        }

        // Parsing runs before the restriction check, so a malformed backup throws even when
        // restoration would be blocked.
        var previous = ParseHistoricalState(backup.PayloadJson);
        // A blocked rollback returns without touching the Registry or the backup.
        if (!string.IsNullOrWhiteSpace(_restriction?.Invoke()))
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "The caller restriction prevents Game Mode restoration; the saved original is retained."));
        }
        // The inner rollback receives the full store layout, the same shape its own backup used.
        var normalizedBackup = backup with
        {
            PayloadJson = JsonSerializer.Serialize(previous),
        };
        // CancellationToken.None is passed, so the caller's token does not reach the inner
        // rollback.
        return _inner.RollbackAsync(context, normalizedBackup, CancellationToken.None);
    }

    /// <summary>
    /// Example: {"KeyExisted":true,"AutoGameModeEnabled":S} becomes
    /// {"Keys":[{"KeyPath":"Software\\Microsoft\\GameBar","KeyExisted":true,"Values":[{"ValueName":"AutoGameModeEnabled","Snapshot":S}]}]},
    /// with S copied verbatim.
    /// </summary>
    internal CurrentUserRegistryPreferenceState ParseHistoricalState(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The Game Mode backup object is missing.");
            }
            var properties = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The name pattern is case-sensitive, so other casings are rejected; a repeated
                // name fails Add and is rejected as a duplicate.
                if (property.Name is not ("KeyExisted" or "AutoGameModeEnabled") ||
                    !properties.Add(property.Name))
                {
                    throw new InvalidDataException(
                        "The Game Mode backup contains unexpected or duplicate fields.");
                }
            }
            // A count of 2 means both fields are present; KeyExisted must be a JSON boolean, while
            // the snapshot's shape is left to the store's parser.
            if (properties.Count != 2 ||
                document.RootElement.GetProperty("KeyExisted").ValueKind is not (
                    JsonValueKind.True or JsonValueKind.False))
            {
                throw new InvalidDataException(
                    "The Game Mode key existence or selected value was not acquired.");
            }
            // Fixed names are serialized so the backslash in the key path is escaped, and
            // GetRawText splices the stored values in unchanged.
            var normalized =
                "{\"Keys\":[{\"KeyPath\":" +
                JsonSerializer.Serialize(@"Software\Microsoft\GameBar") +
                ",\"KeyExisted\":" +
                document.RootElement.GetProperty("KeyExisted").GetRawText() +
                ",\"Values\":[{\"ValueName\":" +
                JsonSerializer.Serialize("AutoGameModeEnabled") +
                ",\"Snapshot\":" +
                document.RootElement.GetProperty(
                    "AutoGameModeEnabled").GetRawText() +
                "}]}]}";
            // The store's parser validates the projected Registry restore state.
            return _store.Parse(normalized);
        }
        catch (JsonException exception)
        {
            // Any JsonException in the block, including from the store's parser, surfaces as
            // InvalidDataException. The InvalidDataExceptions thrown above pass through as they
            // are.
            throw new InvalidDataException(
                "The Game Mode backup JSON is invalid.",
                exception);
        }
    }
}
