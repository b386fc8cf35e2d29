using System.ComponentModel;
using System.Security;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Shared lifecycle of the grouped privacy actions. Every component keeps its own detection,
/// backup, apply, verify and restore; the group owns only the components that still needed the
/// change when the backup was captured, and restores those alone, in reverse order, from their
/// own saved backups.
/// </summary>
public abstract class PrivacyComponentGroupTweak : ITweak, IMutationTargetSource
{
    private readonly IReadOnlyList<ITweak> _components;
    private Prepared? _prepared;
    private readonly List<(ITweak Component, TweakDetection Detection)> _applied = [];

    private protected PrivacyComponentGroupTweak(TweakMetadata metadata, IReadOnlyList<ITweak> components)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        ArgumentNullException.ThrowIfNull(components);
        // Components are looked up by id on restore, so ids must be present and distinct.
        if (components.Count == 0 || components.Any(component => component is null || string.IsNullOrWhiteSpace(component.Metadata.Id)) ||
            components.GroupBy(component => component.Metadata.Id, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("A grouped privacy action needs distinct, identified components.", nameof(components));
        }

        _components = components.ToArray();
    }

    public TweakMetadata Metadata { get; }

    internal IReadOnlyList<ITweak> Components => _components;

    /// <summary>The scope written to and required from the group backup metadata.</summary>
    private protected abstract string BackupScope { get; }

    /// <summary>The group's own record of one component detection, serialized into the fingerprint.</summary>
    private protected abstract object DetectionRecord(string tweakId, TweakDetection detection);

    /// <summary>Serializes the owned component backups into the group's backup record.</summary>
    private protected abstract string SerializeBackups(IReadOnlyList<(string TweakId, BackupArtifact Backup)> backups);

    /// <summary>Reads the owned component backups back from the group's backup record.</summary>
    private protected abstract IReadOnlyList<(string TweakId, BackupArtifact Backup)> DeserializeBackups(string payloadJson);

    /// <summary>Summary of the components still needing the change, added to the detection message.</summary>
    private protected virtual string FormatPending(IReadOnlyList<ITweak> pending) =>
        pending.Count + " of " + _components.Count + " module(s) pending: " + string.Join(", ", pending.Select(component => component.Metadata.Name)) + ".";

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        MutationTargetSources.Union(context, _components);

    public async ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var detections = await DetectComponentsAsync(context, cancellationToken).ConfigureAwait(false);
        var fingerprint = System.Text.Json.JsonSerializer.Serialize(
            detections.Select(item => DetectionRecord(item.Component.Metadata.Id, item.Detection)).ToArray());
        var pending = detections.Where(item => item.Detection.Applicability == Applicability.Applicable).Select(item => item.Component).ToArray();
        var blocked = detections.Where(item => item.Detection.Applicability == Applicability.Blocked).ToArray();
        if (pending.Length > 0)
        {
            var unchanged = blocked.Length == 0 ? string.Empty : $" {blocked.Length} unavailable module(s) stay unchanged.";
            return TweakDetection.Applicable(Metadata.Name + ": " + FormatPending(pending) + unchanged, fingerprint);
        }

        if (detections.All(item => item.Detection.Applicability == Applicability.NotApplicable))
        {
            return TweakDetection.NotApplicable(Metadata.Name + ": no module applies to this system.");
        }

        // With nothing pending, an unavailable module means the group cannot be called compliant.
        return blocked.Length > 0
            ? TweakDetection.Blocked(Metadata.Name + ": " + string.Join(" ", blocked.Select(item => item.Component.Metadata.Name + ": " + item.Detection.Message)))
            : TweakDetection.AlreadyCompliant(Metadata.Name + ": every available module is already configured.", fingerprint);
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        _prepared = null;
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("A grouped privacy backup needs a transaction.");
        }

        // Each component is detected again just before its own backup, so only components that
        // still need the change at capture time become owned by this transaction.
        var owned = new List<Owned>();
        foreach (var (component, componentDetection) in await DetectComponentsAsync(context, cancellationToken).ConfigureAwait(false))
        {
            if (componentDetection.Applicability != Applicability.Applicable)
            {
                continue;
            }

            var backup = await component.CaptureBackupAsync(context, componentDetection, cancellationToken).ConfigureAwait(false);
            if (backup is null || !string.Equals(backup.TweakId, component.Metadata.Id, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"The backup of module '{component.Metadata.Id}' is missing or belongs to another action; no grouped backup was published.");
            }

            owned.Add(new Owned(component, componentDetection, backup));
        }

        if (owned.Count == 0)
        {
            throw new InvalidDataException("No module of this group still needs the change; nothing was backed up.");
        }

        _prepared = new Prepared(context.TransactionId, owned);
        return new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = SerializeBackups(owned.Select(item => (item.Component.Metadata.Id, item.Backup)).ToArray()),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["scope"] = BackupScope },
        };
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // The prepared set serves one Apply of the transaction that captured it.
        var prepared = Interlocked.Exchange(ref _prepared, null);
        if (prepared is null || prepared.TransactionId != context.TransactionId)
        {
            return OperationResult.Blocked("No grouped backup belongs to this transaction; nothing was changed.");
        }

        _applied.Clear();
        foreach (var item in prepared.Components)
        {
            _applied.Add((item.Component, item.Detection));
            var result = await item.Component.ApplyAsync(context, item.Detection, cancellationToken).ConfigureAwait(false);
            if (result is null || !result.Success)
            {
                var message = item.Component.Metadata.Name + ": " + (result?.Message ?? "no result");
                // Only a refusal of the first module before any change keeps the group unchanged.
                return _applied.Count == 1 && result?.BlockedBeforeMutation == true
                    ? OperationResult.Blocked(message)
                    : OperationResult.Fail(message + " Recovery of the changed modules is required.");
            }
        }

        return OperationResult.Ok($"{prepared.Components.Count} module(s) of {Metadata.Name} were applied.");
    }

    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_applied.Count == 0)
        {
            return OperationResult.Fail("No grouped module was applied in this transaction.");
        }

        foreach (var (component, componentDetection) in _applied)
        {
            var result = await component.VerifyAsync(context, componentDetection, cancellationToken).ConfigureAwait(false);
            if (result is null || !result.Success)
            {
                return OperationResult.Fail(component.Metadata.Name + " could not be verified: " + (result?.Message ?? "no result"));
            }
        }

        return OperationResult.Ok($"{_applied.Count} module(s) of {Metadata.Name} were verified.");
    }

    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<(ITweak Component, BackupArtifact Backup)> owned;
        try
        {
            owned = ReadOwned(backup);
        }
        catch (Exception error) when (error is InvalidDataException or System.Text.Json.JsonException)
        {
            return OperationResult.Blocked(error.Message);
        }

        // Restores run without cancellation and in reverse apply order; one failed module does
        // not stop the others.
        var failures = new List<string>();
        foreach (var (component, componentBackup) in owned.Reverse())
        {
            try
            {
                var result = await component.RollbackAsync(context, componentBackup, CancellationToken.None).ConfigureAwait(false);
                if (result is null || !result.Success)
                {
                    failures.Add(component.Metadata.Name + ": " + (result?.Message ?? "no result"));
                }
            }
            catch (Exception error) when (IsComponentFailure(error))
            {
                failures.Add(component.Metadata.Name + ": " + error.GetType().Name);
            }
        }

        return failures.Count == 0
            ? OperationResult.Ok($"{owned.Count} module(s) of {Metadata.Name} were restored.")
            : OperationResult.Fail("Restore is incomplete. " + string.Join(" ", failures));
    }

    /// <summary>
    /// The backup must be this group's, in its scope, and name only known components, once each,
    /// each with its own backup.
    /// </summary>
    private IReadOnlyList<(ITweak Component, BackupArtifact Backup)> ReadOwned(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        if (backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 ||
            !backup.Metadata.TryGetValue("scope", out var scope) || scope != BackupScope)
        {
            throw new InvalidDataException("The grouped backup identity, schema or scope is unsupported; nothing was restored.");
        }

        var entries = DeserializeBackups(backup.PayloadJson);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var owned = new List<(ITweak, BackupArtifact)>(entries.Count);
        foreach (var (tweakId, componentBackup) in entries)
        {
            var component = _components.SingleOrDefault(item => item.Metadata.Id == tweakId);
            if (component is null || componentBackup is null || componentBackup.TweakId != tweakId || !seen.Add(tweakId))
            {
                throw new InvalidDataException("The grouped backup names an unknown, repeated or mismatched module; nothing was restored.");
            }

            owned.Add((component, componentBackup));
        }

        return owned.Count == 0
            ? throw new InvalidDataException("The grouped backup holds no changed module.")
            : owned;
    }

    private async ValueTask<IReadOnlyList<(ITweak Component, TweakDetection Detection)>> DetectComponentsAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        var detections = new List<(ITweak, TweakDetection)>(_components.Count);
        foreach (var component in _components)
        {
            TweakDetection detection;
            try
            {
                detection = await component.DetectAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (IsComponentFailure(error))
            {
                // One unreadable module is reported as unavailable; the others are still read.
                detection = TweakDetection.Blocked($"Detection failed ({error.GetType().Name}).");
            }

            detections.Add((component, detection));
        }

        return detections;
    }

    private static bool IsComponentFailure(Exception error) =>
        error is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException
            or SecurityException or Win32Exception or System.Runtime.InteropServices.COMException;

    private sealed record Owned(ITweak Component, TweakDetection Detection, BackupArtifact Backup);

    private sealed record Prepared(Guid TransactionId, IReadOnlyList<Owned> Components);
}
