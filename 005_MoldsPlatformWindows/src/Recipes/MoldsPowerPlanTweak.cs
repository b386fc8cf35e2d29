using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Power;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Creates the MOLDS performance plan as a copy of the active plan under the recipe's reserved
/// identity, writes the recipe's AC and DC values, and selects it. Restore reselects the previous
/// plan only while the created plan is still selected, and removes the created plan only while it
/// still matches the recipe.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsPowerPlanTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    internal const string Id = "molds.power.performance-plan";
    internal const string CreationContract = "context-bound-power-public-v1";
    internal const string RestoreContract = "session-proven-creation-only-interrupted-recovery-unqualified";
    /// <summary>
    /// The recipe ships beside the program; without it the control is not applicable.
    /// </summary>
    internal static readonly string RecipePath = Path.Combine(AppContext.BaseDirectory, "Assets", "molds-performance-plan.json");
    private const string ResourceId = "power-scheme-selection";
    private const int BackupSchemaVersion = 3;

    private readonly IMoldsPowerPlanCreationTransport _transport;
    private readonly Func<MoldsPowerPlanDocument?> _readRecipe;
    private readonly Func<Guid> _readActive;
    private readonly Func<Guid, bool> _schemeExists;
    private readonly Func<Guid, Guid, Guid, PowerSettingIndices> _readSetting;
    private readonly Func<Guid, CancellationToken, PowerSchemeContentObservation> _readContent;
    private Prepared? _prepared;

    public MoldsPowerPlanTweak()
        : this(
            new WindowsMoldsPowerPlanCreationTransport(),
            ReadInstalledRecipe,
            WindowsPowerPlanReader.ReadActiveSchemeGuid,
            scheme => new WindowsPowerPlanReader().SchemeExists(scheme),
            (scheme, subgroup, setting) => new WindowsPowerPlanReader().ReadSetting(scheme, subgroup, setting),
            (scheme, token) => new WindowsPowerPlanReader().ObserveContent(scheme, token))
    {
    }

    internal MoldsPowerPlanTweak(
        IMoldsPowerPlanCreationTransport transport,
        Func<MoldsPowerPlanDocument?> readRecipe,
        Func<Guid> readActive,
        Func<Guid, bool> schemeExists,
        Func<Guid, Guid, Guid, PowerSettingIndices> readSetting,
        Func<Guid, CancellationToken, PowerSchemeContentObservation> readContent)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _readRecipe = readRecipe ?? throw new ArgumentNullException(nameof(readRecipe));
        _readActive = readActive ?? throw new ArgumentNullException(nameof(readActive));
        _schemeExists = schemeExists ?? throw new ArgumentNullException(nameof(schemeExists));
        _readSetting = readSetting ?? throw new ArgumentNullException(nameof(readSetting));
        _readContent = readContent ?? throw new ArgumentNullException(nameof(readContent));
    }

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "MOLDS Performance Power Plan",
        Description = "Creates and selects a MOLDS performance plan: a copy of your current plan with the MOLDS recipe. Restore reselects your previous plan and removes the created plan if it is unchanged.",
        Classification = TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery,
        RequiresRestart = false,
        Evidence =
        [
            "Microsoft powercfg: /duplicatescheme, /changename, /setacvalueindex, /setdcvalueindex, /setactive and /delete, issued here as the matching powrprof calls.",
            "The active plan's public values and labels are saved before creation; restore reselects it only while the created plan is still selected.",
            "The created plan is removed only while its recipe values still match; a changed plan is kept."
        ]
    };

    public bool SupportsResourceMutationEvidence => true;

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        [MutationTarget.RegistryValue("HKLM", @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes", "ActivePowerScheme")];

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var recipe = _readRecipe();
        if (recipe is null)
            return ValueTask.FromResult(TweakDetection.NotApplicable("The MOLDS performance plan recipe is not installed with this build; nothing will be changed."));
        try
        {
            var destination = Guid.Parse(recipe.plan_guid);
            var active = _readActive();
            if (active == destination)
            {
                // A plan already carrying the reserved identity is adopted only when every recipe
                // value matches it.
                return ValueTask.FromResult(MatchesRecipe(recipe, destination)
                    ? TweakDetection.AlreadyCompliant("The MOLDS performance plan is selected and matches its recipe.", Fingerprint(recipe, active, null))
                    : TweakDetection.Blocked("The selected plan uses the reserved MOLDS identity but differs from the recipe; it is not adopted."));
            }
            if (_schemeExists(destination))
                return ValueTask.FromResult(TweakDetection.Blocked("A plan with the reserved MOLDS identity already exists and is not selected; it is not adopted."));
            // The active plan's content hash joins the fingerprint, so capture and apply can tell
            // whether the plan changed in between.
            var source = _readContent(active, cancellationToken);
            return ValueTask.FromResult(TweakDetection.Applicable(
                "Creates a copy of the active plan with the MOLDS recipe and selects it.",
                Fingerprint(recipe, active, source.ContentSha256)));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(TweakDetection.Blocked("The power plans could not be read (" + exception.GetType().Name + ")."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Cleared first, so a capture that throws leaves no earlier preparation behind for a later
        // apply to use.
        _prepared = null;
        cancellationToken.ThrowIfCancellationRequested();
        // The receipt and the preparation are both keyed by this transaction identity. An empty
        // one could not be told apart from another run.
        if (context.TransactionId == Guid.Empty) throw new InvalidOperationException("A fresh transaction identity is required.");
        var recipe = _readRecipe() ?? throw new InvalidOperationException("The MOLDS performance plan recipe is not installed.");
        var destination = Guid.Parse(recipe.plan_guid);
        var active = _readActive();
        if (active == destination || _schemeExists(destination))
            throw new InvalidOperationException("The reserved MOLDS plan identity is already in use.");
        var source = _readContent(active, cancellationToken);
        // Detection hashed the active plan's content into its fingerprint. If the plan switched or
        // its content changed between detection and this point, the capture is refused. This
        // avoids backing up a state that detection never saw.
        if (source.SchemeGuid != active || Fingerprint(recipe, active, source.ContentSha256) != detection.StateFingerprint)
            throw new InvalidOperationException("The active plan changed after detection.");
        // The observed creation context supplies the namespace identity saved in the receipt.
        // Rollback compares it before acting.
        var creation = _transport.Observe(active, destination, cancellationToken);
        var payload = new MoldsPowerPlanPublicBackup(
            context.TransactionId,
            active,
            destination,
            RecipeSha256(recipe),
            source,
            [.. recipe.settings.Select(setting => setting.subgroup_guid + "/" + setting.setting_guid)]);
        var backup = new BackupArtifact
        {
            TweakId = Id,
            SchemaVersion = BackupSchemaVersion,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(payload),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["settings"] = recipe.settings.Count.ToString(CultureInfo.InvariantCulture),
                ["creationContract"] = CreationContract,
                ["restore"] = RestoreContract,
                ["namespaceSha256"] = creation.SchemeNamespaceIdentitySha256,
            }
        };
        // Apply accepts this preparation only for the same transaction and the same detection
        // fingerprint.
        _prepared = new Prepared(context.TransactionId, detection.StateFingerprint!, recipe, creation, backup);
        return ValueTask.FromResult(backup);
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var prepared = _prepared;
        // One backup drives at most one apply.
        _prepared = null;
        if (prepared is null || prepared.TransactionId != context.TransactionId || prepared.Fingerprint != detection.StateFingerprint)
            return OperationResult.Blocked("The performance plan requires this transaction's fresh backup.");
        var source = prepared.Creation.SourceGuid;
        var destination = prepared.Creation.DestinationGuid;
        // These are checked again because the plans can change between backup and apply.
        if (_readActive() != source || _schemeExists(destination))
            return OperationResult.Blocked("The active plan or the reserved identity changed after the backup; nothing was changed.");

        BoundResourceMutationEvidence? evidence = context.ResourceMutations is { } scope
            ? Evidence(scope, prepared.Backup, prepared.TransactionId, prepared.Creation)
            : null;
        var created = false;
        try
        {
            if (evidence is not null) await evidence.BeginWriteAsync(ResourceId, cancellationToken).ConfigureAwait(false);
            await RunAsync(["/duplicatescheme", source.ToString("D"), destination.ToString("D")], prepared.Creation, source, cancellationToken).ConfigureAwait(false);
            // This is set only after the duplicate succeeds. It decides whether a failure is
            // reported as Blocked (nothing changed) or as Fail (recovery required). It also
            // decides whether the copy is deleted again.
            created = true;
            await RunAsync(["/changename", destination.ToString("D"), prepared.Recipe.friendly_name, prepared.Recipe.description], prepared.Creation, source, cancellationToken).ConfigureAwait(false);
            foreach (var setting in prepared.Recipe.settings)
            {
                await RunAsync(["/setacvalueindex", destination.ToString("D"), setting.subgroup_guid, setting.setting_guid, setting.ac.ToString(CultureInfo.InvariantCulture)], prepared.Creation, source, cancellationToken).ConfigureAwait(false);
                await RunAsync(["/setdcvalueindex", destination.ToString("D"), setting.subgroup_guid, setting.setting_guid, setting.dc.ToString(CultureInfo.InvariantCulture)], prepared.Creation, source, cancellationToken).ConfigureAwait(false);
            }
            // Selection comes last. Every recipe value is written before the new plan is chosen,
            // so any earlier failure leaves the previous plan still selected.
            await RunAsync(["/setactive", destination.ToString("D")], prepared.Creation, source, cancellationToken).ConfigureAwait(false);
            if (evidence is not null)
            {
                await evidence.ObserveAppliedAsync(ResourceId, ContextSha256(prepared.Creation), BoundResourceMutationEvidence.Hash(prepared.Backup.PayloadJson), SelectionState(destination, true)).ConfigureAwait(false);
            }
            return OperationResult.Ok("The MOLDS performance plan was created from the active plan and selected; verification is required.");
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            if (evidence is not null)
            {
                // Marking the resource uncertain is best effort. A failure here must not prevent
                // the cleanup below or the result.
                try { await evidence.MarkUncertainAsync([ResourceId]).ConfigureAwait(false); }
                catch (Exception marker) when (IsFailure(marker)) { }
            }
            // A partly created plan is still selected by nobody, so it is removed again; the
            // previous plan stays selected.
            if (created && _readActive() == source)
            {
                // CancellationToken.None lets the cleanup run even when the caller's token ended
                // the apply. A failed delete is swallowed, and the result stays Fail with recovery
                // required.
                try { await RunAsync(["/delete", destination.ToString("D")], prepared.Creation, source, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception cleanup) when (IsFailure(cleanup)) { }
            }
            return created
                ? OperationResult.Fail("The performance plan was only partly created (" + exception.GetType().Name + "); recovery is required.")
                : OperationResult.Blocked("The performance plan could not be created (" + exception.GetType().Name + "); nothing was changed.");
        }
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var recipe = _readRecipe();
        if (recipe is null) return ValueTask.FromResult(OperationResult.Fail("The MOLDS performance plan recipe is not installed."));
        try
        {
            var destination = Guid.Parse(recipe.plan_guid);
            return ValueTask.FromResult(_readActive() == destination && MatchesRecipe(recipe, destination)
                ? OperationResult.Ok("The MOLDS performance plan is selected and every recipe value was read back.")
                : OperationResult.Fail("The MOLDS performance plan is not selected or differs from its recipe."));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The power plans could not be read (" + exception.GetType().Name + ")."));
        }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        MoldsPowerPlanPublicBackup saved;
        try
        {
            saved = ReadBackup(backup);
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return OperationResult.Blocked("The performance plan receipt is invalid or historical (" + exception.GetType().Name + "); nothing was changed.");
        }

        var previous = saved.PreviousActiveGuid;
        var created = saved.CreatedGuid;
        try
        {
            // Restore never uses the caller's token, so once it starts it is not abandoned between
            // reselecting and deleting.
            var creation = _transport.Observe(previous, created, CancellationToken.None);
            // The key is present because ReadBackup already rejected a receipt whose
            // namespaceSha256 is missing or blank.
            if (creation.SchemeNamespaceIdentitySha256 != backup.Metadata["namespaceSha256"])
                return OperationResult.Blocked("The power account or namespace differs from the saved receipt; nothing was changed.");
            var active = _readActive();
            // A restore that has already completed reports Ok again without changing anything, so
            // repeating a rollback is harmless.
            if (active == previous && !_schemeExists(created))
                return OperationResult.Ok("The previous plan is selected and the created plan is absent.");
            // Only the plan this receipt created may be replaced; a plan selected later is kept.
            if (active != created)
                return OperationResult.Blocked("A plan selected after MOLDS created its plan is preserved; nothing was changed.");

            // Evidence is bound only when the scope's original backup belongs to this control.
            // Otherwise the restore runs without evidence checks.
            BoundResourceMutationEvidence? evidence = context.ResourceMutations is { } scope
                && scope.OriginalBackup.TweakId == Id
                ? Evidence(scope, backup, saved.TransactionId, creation)
                : null;
            var contextSha = ContextSha256(creation);
            var selection = BoundResourceMutationEvidence.Hash(backup.PayloadJson);
            if (evidence is not null)
            {
                if (!await evidence.CanRestoreAsync(ResourceId, contextSha, selection, SelectionState(created, true)).ConfigureAwait(false))
                    return OperationResult.Blocked("The selected plan is no longer owned by this receipt; nothing was changed.");
                await evidence.BeginRestoreAsync(ResourceId, contextSha, selection, SelectionState(created, true)).ConfigureAwait(false);
            }
            // The previous plan is reselected before the created one is deleted. The delete then
            // runs with the previous plan as the expected active one.
            await RunAsync(["/setactive", previous.ToString("D")], creation, created, CancellationToken.None).ConfigureAwait(false);
            var removed = false;
            // The plan is deleted only if the installed recipe still names this exact identity and
            // every AC and DC value still reads back. A plan edited after creation is kept, and so
            // is any plan once the recipe is gone or renamed.
            if (_readRecipe() is { } recipe && Guid.Parse(recipe.plan_guid) == created && MatchesRecipe(recipe, created))
            {
                await RunAsync(["/delete", created.ToString("D")], creation, previous, CancellationToken.None).ConfigureAwait(false);
                removed = true;
            }
            // The selection is read again, because the commands succeeding does not by itself
            // prove the previous plan is active.
            if (_readActive() != previous)
                return OperationResult.Fail("The previous plan could not be reselected.");
            // The original state is defined as the previous plan selected with the created plan
            // absent. It is recorded only when the plan really was removed.
            if (evidence is not null && removed)
                await evidence.ObserveOriginalAsync(ResourceId, contextSha, selection, SelectionState(previous, false)).ConfigureAwait(false);
            return OperationResult.Ok(removed
                ? "The previous plan was reselected and the unchanged MOLDS plan was removed."
                : "The previous plan was reselected; the MOLDS plan was changed after creation and was kept.");
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return OperationResult.Fail("The performance plan restore is incomplete (" + exception.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Reads the recipe shipped beside the program. A recipe whose counts, identity or labels do
    /// not hold together is treated as absent.
    /// </summary>
    internal static MoldsPowerPlanDocument? ReadInstalledRecipe()
    {
        if (!File.Exists(RecipePath)) return null;
        try
        {
            // A JSON "null" deserializes to null, which IsValidRecipe rejects, so it reads as
            // absent.
            var recipe = JsonSerializer.Deserialize<MoldsPowerPlanDocument>(File.ReadAllText(RecipePath));
            return IsValidRecipe(recipe) ? recipe : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rules: plan_guid is in "D" form and not empty. Both labels pass the label check.
    /// settings_count is above zero and equals the list length. subgroup_count equals the number of
    /// distinct subgroups. No subgroup and setting pair repeats, ignoring case. Example: three
    /// settings across two subgroups need settings_count 3 and subgroup_count 2.
    /// </summary>
    internal static bool IsValidRecipe(MoldsPowerPlanDocument? recipe) =>
        recipe is { settings: not null }
        && Guid.TryParseExact(recipe.plan_guid, "D", out var plan) && plan != Guid.Empty
        && PowerPlanCreationOperation.Label(recipe.friendly_name ?? string.Empty)
        && PowerPlanCreationOperation.Label(recipe.description ?? string.Empty)
        && recipe.settings.Count == recipe.settings_count && recipe.settings_count > 0
        && recipe.settings.Select(setting => setting.subgroup_guid).Distinct(StringComparer.OrdinalIgnoreCase).Count() == recipe.subgroup_count
        && recipe.settings.All(setting => setting is not null
            && Guid.TryParseExact(setting.subgroup_guid, "D", out var subgroup) && subgroup != Guid.Empty
            && Guid.TryParseExact(setting.setting_guid, "D", out var value) && value != Guid.Empty)
        && recipe.settings.Select(setting => (setting.subgroup_guid.ToUpperInvariant(), setting.setting_guid.ToUpperInvariant())).Distinct().Count() == recipe.settings.Count;

    private MoldsPowerPlanPublicBackup ReadBackup(BackupArtifact backup)
    {
        // A receipt from another control, schema version or contract pair is refused before any
        // plan is touched.
        if (backup is null || backup.TweakId != Id || backup.SchemaVersion != BackupSchemaVersion || backup.Metadata is null
            || backup.Metadata.GetValueOrDefault("creationContract") != CreationContract
            || backup.Metadata.GetValueOrDefault("restore") != RestoreContract
            || string.IsNullOrWhiteSpace(backup.Metadata.GetValueOrDefault("namespaceSha256")))
            throw new InvalidDataException("The performance plan receipt identity, schema or contract is unsupported.");
        var saved = JsonSerializer.Deserialize<MoldsPowerPlanPublicBackup>(backup.PayloadJson)
            ?? throw new InvalidDataException("The performance plan receipt is empty.");
        // The previous and created identities must differ. The saved content must describe the
        // previous plan, or the receipt cannot drive a restore.
        if (saved.TransactionId == Guid.Empty || saved.PreviousActiveGuid == Guid.Empty || saved.CreatedGuid == Guid.Empty
            || saved.PreviousActiveGuid == saved.CreatedGuid || saved.SourcePublicContent is null
            || saved.SourcePublicContent.SchemeGuid != saved.PreviousActiveGuid)
            throw new InvalidDataException("The performance plan receipt selection is inconsistent.");
        return saved;
    }

    private async ValueTask RunAsync(IReadOnlyList<string> command, MoldsPowerPlanCreationContext creation, Guid expectedActive, CancellationToken token)
    {
        var (success, message) = await _transport.RunAsync(command, creation, expectedActive, token).ConfigureAwait(false);
        if (!success) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Every recipe value must read back with its AC and DC index.
    /// </summary>
    private bool MatchesRecipe(MoldsPowerPlanDocument recipe, Guid scheme) =>
        recipe.settings.All(setting =>
        {
            // An installed recipe has already passed IsValidRecipe, so these parses succeed for
            // it. Read failures reach the callers' failure filters.
            var indices = _readSetting(scheme, Guid.Parse(setting.subgroup_guid), Guid.Parse(setting.setting_guid));
            return indices.AcValue == setting.ac && indices.DcValue == setting.dc;
        });

    private static BoundResourceMutationEvidence Evidence(
        IResourceMutationExecutionScope scope,
        BackupArtifact backup,
        Guid origin,
        MoldsPowerPlanCreationContext creation) =>
        BoundResourceMutationEvidence.ForVerifiedOriginal(scope, backup, Id, origin, BackupSchemaVersion, ContextSha256(creation),
        [
            new BoundResourceMutationSpec(
                ResourceId,
                BoundResourceMutationEvidence.Hash("power-scheme-selection:" + creation.SchemeNamespaceIdentitySha256),
                SelectionState(creation.SourceGuid, false),
                SelectionState(creation.DestinationGuid, true))
        ]);

    private static string ContextSha256(MoldsPowerPlanCreationContext creation) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(creation));

    /// <summary>
    /// Example: "active:&lt;guid&gt;;created:present". The state hash covers only which plan is
    /// selected and whether the created plan exists.
    /// </summary>
    private static string SelectionState(Guid active, bool createdPresent) =>
        BoundResourceMutationEvidence.Hash($"active:{active:D};created:{(createdPresent ? "present" : "absent")}");

    private static string RecipeSha256(MoldsPowerPlanDocument recipe) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(recipe));

    /// <summary>
    /// Example: the recipe hash, "\n", the active GUID, "\n", and the content hash. A null content
    /// hash adds nothing after the second newline, so an AlreadyCompliant fingerprint never equals
    /// an Applicable one for the same plan.
    /// </summary>
    private static string Fingerprint(MoldsPowerPlanDocument recipe, Guid active, string? sourceContentSha256) =>
        BoundResourceMutationEvidence.Hash(RecipeSha256(recipe) + "\n" + active.ToString("D") + "\n" + sourceContentSha256);

    /// <summary>
    /// Only these exception types count as handled failures. Cancellation is not listed, so
    /// OperationCanceledException passes through every catch that uses this filter.
    /// </summary>
    private static bool IsFailure(Exception exception) =>
        exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or FormatException or JsonException or ArgumentException
            or KeyNotFoundException;

    private sealed record Prepared(
        Guid TransactionId,
        string Fingerprint,
        MoldsPowerPlanDocument Recipe,
        MoldsPowerPlanCreationContext Creation,
        BackupArtifact Backup);
}
