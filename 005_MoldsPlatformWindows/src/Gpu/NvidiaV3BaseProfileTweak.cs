/*
 * Plans, writes, verifies and undoes a fixed recipe of NVIDIA DRS settings in the Base Profile,
 * and every driver read and write goes through the injected INvidiaDrsSettingPort. Each phase
 * starts with Acquire, which resolves the recipe, reads the current states, probes which values
 * the driver refuses and returns a Plan; the Plan's Accepted, Desired and Differing views drive
 * every decision. DetectAsync turns a Plan into a fingerprinted detection. CaptureBackupAsync
 * needs a matching fresh Plan and leaves a Saved record in the prepared field, which ApplyAsync
 * consumes once for the same transaction. RollbackAsync checks the backup through Parse and puts
 * back only the settings that still hold what Apply left. A reset instance runs the same cycle but
 * removes overrides so driver defaults apply, instead of writing the recipe.
 */
using System.ComponentModel;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// MOLDS v3 NVIDIA Base Profile recipe. Writes setting by setting through documented NVAPI DRS rather
/// than a Profile Inspector .nip Replace import, so unrelated customizations of the Base Profile are
/// preserved exactly. Every recipe value is first tried on a DRS session handle that is never saved,
/// and settings the current driver refuses are skipped and named instead of failing the whole recipe.
/// Only the differing settings are written; each one's exact original (no override, the driver's
/// predefined value or a user value) is persisted so Restore can return it, while settings changed
/// after Apply are preserved. Settings are addressed by setting ID. The desktop or laptop variant
/// follows the chassis; scope is the Base Profile only.
/// </summary>
internal sealed class NvidiaV3BaseProfileTweak(
    NvidiaCompositeProfileKind kind,
    INvidiaDrsSettingPort port,
    Func<string> qualification,
    Func<bool?>? nvidiaDrivesDisplay = null,
    bool reset = false) : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Scope of schema 1 backups. Parse accepts it only on a non-reset instance whose kind is not
    /// Maximum.
    /// </summary>
    internal const string Scope = "nvidia-v3-base-profile-v1";
    /// <summary>
    /// Gsync and Competitive instances share this scope, so Parse tells them apart by TweakId and
    /// by the recipe's IsGsync flag.
    /// </summary>
    internal const string AdaptiveScope = "nvidia-v3-base-profile-v2";
    internal const string MaximumScope = "nvidia-maximum-profile-v2";
    /// <summary>
    /// Appended by CurrentScope on reset instances, so a reset backup never parses as a normal one.
    /// </summary>
    internal const string ResetSuffix = "-driver-default-reset";
    /// <summary>
    /// Written by CaptureBackupAsync. Parse requires it for every backup except the schema 1 case.
    /// </summary>
    internal const int AdaptiveSchemaVersion = 2;
    /// <summary>
    /// Shared by both Metadata branches, so the adaptive write behaviour is described the same way
    /// for every kind.
    /// </summary>
    private const string AdaptiveEvidence =
        "Writes setting by setting through NVAPI DRS (DRS_SetSetting, DRS_SaveSettings) instead of a Replace import, "
        + "so unrelated Base Profile settings stay intact. Every recipe value is first tried in a DRS session "
        + "that is never saved; settings the installed driver refuses (for example Ultra Low Latency on driver 610.88) "
        + "are skipped and named. Only the differing settings are written; each one's exact original "
        + "(no override, the driver's predefined value or a user value) is saved, and Restore uses "
        + "DRS_DeleteProfileSetting, DRS_RestoreProfileDefaultSetting or DRS_SetSetting and preserves values "
        + "changed after Apply. The DRS write transport is Native family-qualified by its owned-profile probe (drsqual11802).";

    /// <summary>
    /// Rejects values outside the enum, so the Gsync and Maximum comparisons below only ever see
    /// declared members.
    /// </summary>
    private readonly NvidiaCompositeProfileKind kind = Enum.IsDefined(kind)
        ? kind
        : throw new ArgumentOutOfRangeException(nameof(kind));
    private readonly INvidiaDrsSettingPort port = port ?? throw new ArgumentNullException(nameof(port));
    private readonly Func<string> qualification = qualification
        ?? throw new ArgumentNullException(nameof(qualification));
    /// <summary>
    /// With no callback the display routing reads as unknown (null), and HybridNote then adds no
    /// hint.
    /// </summary>
    private readonly Func<bool?> nvidiaDrivesDisplay = nvidiaDrivesDisplay ?? (static () => null);
    /// <summary>
    /// Selects the driver-default reset behaviour in every phase, from Detect through Rollback.
    /// </summary>
    private readonly bool reset = reset;

    /// <summary>
    /// Maps the flag to a kind: true gives Gsync and false gives Competitive. This path never
    /// builds a Maximum or reset instance.
    /// </summary>
    internal NvidiaV3BaseProfileTweak(
        bool gsync,
        INvidiaDrsSettingPort port,
        Func<string> qualification,
        Func<bool?>? nvidiaDrivesDisplay = null)
        : this(gsync ? NvidiaCompositeProfileKind.Gsync : NvidiaCompositeProfileKind.Competitive, port,
               qualification, nvidiaDrivesDisplay, false)
    {
    }

    internal static NvidiaV3BaseProfileTweak CreateNative(bool gsync)
        => CreateNative(gsync ? NvidiaCompositeProfileKind.Gsync : NvidiaCompositeProfileKind.Competitive);

    /// <summary>
    /// Production wiring: the Windows DRS transport, the native family qualification and the live
    /// display-routing reader.
    /// </summary>
    internal static NvidiaV3BaseProfileTweak CreateNative(
        NvidiaCompositeProfileKind kind) => new(
            kind,
            new WindowsNvidiaDrsSettingTransport(),
            static () => NativeFamilyQualifications.NvidiaDrsSettings,
            WindowsDisplayRoutingReader.NvidiaDrivesDisplay,
            false);

    /// <summary>
    /// Builds one non-reset instance per kind: G-SYNC, Competitive and Maximum.
    /// </summary>
    internal static IReadOnlyList<NvidiaV3BaseProfileTweak> CreateAll() =>
    [
        CreateNative(NvidiaCompositeProfileKind.Gsync),
        CreateNative(NvidiaCompositeProfileKind.Competitive),
        CreateNative(NvidiaCompositeProfileKind.Maximum)
    ];
    internal NvidiaCompositeProfileKind Kind => kind;
    internal bool IsDriverDefaultReset => reset;
    /// <summary>
    /// The reset twin shares port, qualification and callback. Calling this on a reset instance
    /// throws, so resets never nest.
    /// </summary>
    internal NvidiaV3BaseProfileTweak CreateDriverDefaultReset()
        => reset ? throw new InvalidOperationException("The driver-default reset is already a reset participant.") : new(kind, port, qualification, nvidiaDrivesDisplay, true);
    private bool Gsync => kind == NvidiaCompositeProfileKind.Gsync;
    /// <summary>
    /// Example: Maximum with reset gives "nvidia-maximum-profile-v2-driver-default-reset";
    /// Competitive without reset gives "nvidia-v3-base-profile-v2".
    /// </summary>
    internal string CurrentScope => (kind == NvidiaCompositeProfileKind.Maximum ? MaximumScope : AdaptiveScope)
        + (reset ? ResetSuffix : string.Empty);
    /// <summary>
    /// A reset instance reports the same Id as its non-reset twin; only the scope and receipt
    /// metadata tell their backups apart. Parse compares backup.TweakId to this Id, so a backup
    /// only goes back to the kind that made it.
    /// </summary>
    public TweakMetadata Metadata => kind == NvidiaCompositeProfileKind.Maximum ? new()
    {
        Id = "nvidia.drs.maximum-profile",
        Name = NvidiaBaseProfileSettingDefinitions.Maximum.Name,
        Description = NvidiaBaseProfileSettingDefinitions.Maximum.Description,
        Classification = TweakClassification.HardwareSpecific | TweakClassification.Gaming,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "https://github.com/Orbmu2k/nvidiaProfileInspector",
            "Owner directive nvidiadrs12818: MAXIMUM is the MOLDS v3 Competitive Profile Inspector recipe of the "
            + "detected chassis (laptop 38 settings, desktop 35, CUDA P2 Off included) whose reference .nip files "
            + "are pinned by SHA-256; IDs and value names checked against Profile Inspector CustomSettingNames.xml/Reference.xml.",
            AdaptiveEvidence,
            "Costs: more power use and heat (maximum performance), tearing (V-Sync and G-SYNC forced off), "
            + "possible stutter of Low Latency Ultra in CPU-limited DX11 games. Per-game choices (Reflex, "
            + "frame caps, rBAR) stay outside the Base Profile."
        ]
    } : new()
    {
        Id = Gsync ? "nvidia.v3-base-profile-gsync" : "nvidia.v3-base-profile-competitive",
        Name = Gsync ? "NVIDIA v3 Base Profile — G-SYNC" : "NVIDIA v3 Base Profile — Competitive",
        Description = Gsync
            ? "Writes the MOLDS v3 G-SYNC recipe to the NVIDIA Base Profile: maximum performance power mode, "
              + "Low Latency Ultra, V-Sync forced on for G-SYNC, shader cache, highest refresh, filtering "
              + "and smoothing extras off. The desktop or laptop variant is chosen from your chassis. Use "
              + "only with a G-SYNC/VRR display (on laptops, dGPU-only or Advanced Optimus mode); set a frame "
              + "cap a few FPS below refresh."
            : "Writes the MOLDS v3 Competitive recipe to the NVIDIA Base Profile: maximum performance "
              + "power mode, Low Latency Ultra, V-Sync and G-SYNC off for the lowest latency (tearing "
              + "visible), shader cache, highest refresh, filtering and smoothing extras off. The desktop "
              + "or laptop variant is chosen from your chassis.",
        Classification = TweakClassification.HardwareSpecific | TweakClassification.Gaming,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "https://github.com/Orbmu2k/nvidiaProfileInspector",
            "MOLDS v3 Profile Inspector recipes (16 October 2026): IDs and values validated against "
            + "Profile Inspector CustomSettingNames.xml/Reference.xml; the reference .nip files are pinned by SHA-256.",
            AdaptiveEvidence,
            "Costs: more power use and heat (maximum performance), tearing on Competitive, possible stutter of "
            + "Low Latency Ultra in CPU-limited DX11 games. Per-game choices (Reflex, frame caps, rBAR) stay "
            + "outside the Base Profile."
        ]
    };

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        // Collects IDs from every definition in NvidiaV3ProfileDefinitions.All, not only the
        // recipe of the current chassis, and ignores the context. Distinct and Order give a stable
        // sorted list in which each ID appears once.
        var targets = NvidiaV3ProfileDefinitions.All.SelectMany(static definition => definition.Settings)
            .Select(static setting => setting.SettingId).Distinct().Order()
            .Select(static id => MutationTarget.NvidiaDrsSetting("Base Profile", id))
            .ToList();
        return targets;
    }

    /// <summary>
    /// Hashes the driver context, the variant, every read state (skipped ones included) and the
    /// skip list. Any change to these between Detect and Capture changes the hash, and Capture then
    /// refuses.
    /// </summary>
    private static string Fingerprint(Plan plan)
    {
        var material = plan.Context + "\n"
            + plan.Definition.Variant + "\n"
            + JsonSerializer.Serialize(plan.States)
            + "\n"
            + JsonSerializer.Serialize(plan.Skipped);
        return BoundResourceMutationEvidence.Hash(material);
    }

    /// <summary>
    /// Adds the hint only when all three hold: a G-SYNC instance, a laptop recipe and a callback
    /// that returns exactly false. An unknown routing (null) adds nothing.
    /// </summary>
    private string HybridNote(NvidiaV3ProfileDefinition definition)
        => Gsync && definition.IsLaptop && nvidiaDrivesDisplay() == false
            ? " Displays are currently driven by the integrated GPU (hybrid mode): G-SYNC works only in "
              + "dGPU-only (MUX) mode or with Advanced Optimus; otherwise this recipe just forces V-Sync. "
              + "The Competitive recipe fits hybrid mode."
            : string.Empty;
    /// <summary>
    /// Example: a Maximum instance on a laptop recipe gives "MAXIMUM (laptop Competitive v3
    /// recipe)"; other kinds give "desktop v3 recipe" or "laptop v3 recipe".
    /// </summary>
    private string Label(NvidiaV3ProfileDefinition definition) => kind == NvidiaCompositeProfileKind.Maximum
        ? $"MAXIMUM ({(definition.IsLaptop ? "laptop" : "desktop")} Competitive v3 recipe)"
        : $"{(definition.IsLaptop ? "laptop" : "desktop")} v3 recipe";

    /// <summary>
    /// Single requires each skipped ID to appear exactly once in the recipe. Otherwise it throws
    /// InvalidOperationException, which IsFailure treats as a failure.
    /// </summary>
    private static string SkippedNames(NvidiaV3ProfileDefinition definition,
        IEnumerable<NvidiaDrsSkippedSetting> skipped) => string.Join(", ", skipped.Select(
        skip => $"{definition.Settings.Single(setting => setting.SettingId == skip.SettingId).Name} (NVAPI {skip.Status})"));

    /// <summary>
    /// The property pattern is false for both null and empty lists, so either yields no note.
    /// </summary>
    private static string SkipNote(
        NvidiaV3ProfileDefinition definition, IReadOnlyList<NvidiaDrsSkippedSetting> skipped)
        => skipped is { Count: > 0 }
            ? $" Skipped and left as they are: {SkippedNames(definition, skipped)}."
            : string.Empty;

    /// <summary>
    /// Example: verb "Applied", a recipe of 35, 34 accepted, one skipped and driver "this driver"
    /// gives "Applied 34 of 35 settings (1 skipped by this driver)."
    /// </summary>
    private static string RecipeCount(
        string verb, NvidiaV3ProfileDefinition definition,
        int accepted, IReadOnlyList<NvidiaDrsSkippedSetting> skipped, string driver)
        => $"{verb} {accepted} of {definition.Settings.Count} settings"
           + (skipped is { Count: > 0 } ? $" ({skipped.Count} skipped by {driver})" : string.Empty) + ".";

    private static string AppliedCount(NvidiaV3ProfileDefinition definition, int accepted,
        IReadOnlyList<NvidiaDrsSkippedSetting> skipped, string driver)
        => RecipeCount("Applied", definition, accepted, skipped, driver);

    /// <summary>User-facing driver label parsed from a composed context; a truncated context
    /// degrades to a generic label rather than failing detection.</summary>
    internal static string DriverName(string context)
    {
        // Example: DriverVersion 53107 gives "driver 531.07", because the remainder 7 is padded by
        // D2. A non-object root, a missing or non-numeric property, a value that does not fit a
        // uint, or zero all give "this driver".
        try
        {
            using var document = JsonDocument.Parse(context);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("DriverVersion", out var version)
                   && version.ValueKind == JsonValueKind.Number
                   && version.TryGetUInt32(out var installed)
                   && installed > 0
                ? $"driver {installed / 100}.{installed % 100:D2}"
                : "this driver";
        }
        catch (JsonException)
        {
            // Only JsonException, for example from truncated text, is turned into the generic
            // label here.
            return "this driver";
        }
    }

    /// <summary>
    /// A null result means eligible; callers treat any string as the reason the tweak does not
    /// apply.
    /// </summary>
    private static string? Eligibility(SystemProfile system) =>
        NvidiaV3BaseProfileDefinition.HasNvidiaAdapter(system) ? null : "No NVIDIA graphics adapter is reported.";

    /// <summary>
    /// Treats both no override (Absent) and the driver's predefined value as the driver default;
    /// any User value counts as an override.
    /// </summary>
    private static bool DriverDefault(NvidiaDrsSettingState state) =>
        state.Class is NvidiaDrsSettingClass.Absent or NvidiaDrsSettingClass.Predefined;
    private Plan Acquire(TweakExecutionContext context)
    {
        // Resolve receives only the G-SYNC flag and the system profile, so Maximum and Competitive
        // instances pass the same false flag.
        var definition = NvidiaV3BaseProfileDefinition.Resolve(Gsync, context.System);
        // Read before the setting reads and compared again at the end, so a driver change in
        // between is caught rather than mixed into one Plan.
        var driverContext = port.ReadContext();
        // The states are requested in recipe order. The check below insists on the same count and
        // order, because Plan pairs states with settings by position through Zip.
        var snapshot = port.ReadBase(definition.Settings.Select(static s => s.SettingId).ToArray());
        if (snapshot.Count != definition.Settings.Count || snapshot.Zip(definition.Settings)
                .Any(pair => pair.First.SettingId != pair.Second.SettingId))
        {
            throw new InvalidDataException("The DRS read does not cover the recipe exactly.");
        }
        // Probes every recipe value on a session that is never saved. GroupBy keeps the first
        // refusal status when a setting is reported more than once.
        var refused = port.RefusedWrites([.. definition.Settings
            .Select(static s => (s.SettingId, s.Value))]).GroupBy(static r => r.Item1)
            .ToDictionary(static g => g.Key, static g => g.First().Item2);
        // User values that differ from the recipe are what Restore would write back, so they are
        // probed too. Settings already refused by the recipe probe are left out of this list.
        var userOriginals = snapshot.Zip(definition.Settings)
            .Where(pair => !refused.ContainsKey(pair.First.SettingId)
                && pair.First.Class == NvidiaDrsSettingClass.User
                && pair.First.Value is { } value && value != pair.Second.Value)
            .Select(static pair => (pair.First.SettingId, pair.First.Value!.Value)).ToArray();
        if (userOriginals.Length != 0)
        {
            // TryAdd keeps the recipe refusal status when both probes refuse the same setting; a
            // refused original also makes that setting skipped.
            foreach (var (settingId, status) in port.RefusedWrites(userOriginals))
            {
                refused.TryAdd(settingId, status);
            }
        }
        if (port.ReadContext() != driverContext)
        {
            throw new InvalidDataException("The NVIDIA driver context changed during acquisition.");
        }
        // Skipped settings follow recipe order, and Fingerprint and ApplyAsync both compare this
        // order.
        var skipped = definition.Settings.Where(setting => refused.ContainsKey(setting.SettingId))
            .Select(setting => new NvidiaDrsSkippedSetting(setting.SettingId, refused[setting.SettingId])).ToArray();
        return new Plan(definition, driverContext, snapshot, skipped);
    }

    public ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context, CancellationToken token)
    {
        // Cancellation is checked only on entry; the reads that follow are synchronous.
        token.ThrowIfCancellationRequested();
        // A non-null string from the qualification callback is a refusal, and null means the
        // transport is qualified.
        if (qualification() is { } refusal)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(refusal));
        }
        if (Eligibility(context.System) is { } ineligible)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(ineligible));
        }
        try
        {
            var plan = Acquire(context);
            var definition = plan.Definition;
            var accepted = plan.Accepted;
            var label = Label(definition);
            var fingerprint = Fingerprint(plan);
            var driver = DriverName(plan.Context);
            var skipNote = SkipNote(definition, plan.Skipped);
            // When every setting is refused, both modes are blocked, since no write could change
            // anything.
            if (accepted.Length == 0)
            {
                return ValueTask.FromResult(TweakDetection.Blocked(
                    $"This NVIDIA driver accepts none of the {label} settings; nothing will be changed."));
            }
            if (reset)
            {
                // For a reset, Desired (every accepted setting holds its recipe value) is the
                // applicable state: those overrides are what will be removed.
                if (plan.Desired)
                {
                    return ValueTask.FromResult(TweakDetection.Applicable(
                        $"The Base Profile holds the {label} values outside MOLDS; turning off removes the "
                        + $"{accepted.Length} overrides this driver can write back, so the NVIDIA driver default applies.{skipNote}",
                        fingerprint));
                }
                // All driver defaults means the reset is already done. A mix of recipe values,
                // other user values and defaults is blocked rather than partly removed.
                return ValueTask.FromResult(accepted.All(pair => DriverDefault(pair.Original))
                        ? TweakDetection.AlreadyCompliant(
                            $"No Base Profile override of the {label} settings is set; the NVIDIA driver default applies.", fingerprint)
                        : TweakDetection.Blocked($"Only some of the {label} settings hold the recipe values; nothing will be removed."));
            }
            if (plan.Desired)
            {
                return ValueTask.FromResult(TweakDetection.AlreadyCompliant(
                    $"{AppliedCount(definition, accepted.Length, plan.Skipped, driver)} "
                    + $"The {label} is present in the Base Profile.{skipNote}", fingerprint));
            }
            // The battery note appears only when a battery is reported and external power is not;
            // a null power source adds nothing.
            var power = context.System.PowerSource;
            var batteryNote = power is { HasBattery: true, IsOnExternalPower: false }
                ? " Running on battery: plug in for full performance."
                : string.Empty;
            // Example: a recipe of 35 with one skipped and 3 differing gives "Apply writes 34 of
            // 35 settings (1 skipped by …). 3 of 34 … settings differ in the Base Profile.",
            // followed by any notes.
            var contribution = $"{RecipeCount("Apply writes", definition, accepted.Length, plan.Skipped, driver)} "
                + $"{plan.Differing.Length} of {accepted.Length} {label} settings differ in the Base Profile."
                + $"{skipNote}"
                + $"{batteryNote}"
                + $"{HybridNote(definition)}";
            return ValueTask.FromResult(TweakDetection.Applicable(contribution, fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"The NVIDIA Base Profile could not be read ({error.GetType().Name})."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Cleared first so that a capture which throws leaves no older artifact for ApplyAsync to
        // use.
        prepared = null;
        token.ThrowIfCancellationRequested();
        if (qualification() is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }
        // ApplyAsync matches the artifact by TransactionId, and Parse rejects Guid.Empty.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidDataException("A nonempty transaction is required.");
        }
        // A fresh Acquire, so the fingerprint comparison below checks the live profile and not the
        // one seen by Detect.
        var plan = Acquire(context);
        // The detection must be Applicable and fingerprint the same state. A reset also needs
        // Desired, because it only removes a complete recipe.
        if (detection.Applicability != Applicability.Applicable
            || detection.StateFingerprint != Fingerprint(plan)
            || reset && !(plan.Desired))
        {
            throw new InvalidDataException("The Base Profile original does not match a fresh applicable detection.");
        }
        // A reset saves every accepted original, all of which are recipe user values under
        // Desired. A normal apply saves only the differing settings it will overwrite.
        var originals = reset ? plan.Accepted.Select(static pair => pair.Original).ToArray() : plan.Differing;
        // Empty skip lists are stored as null because Parse rejects empty lists. The driver mirror
        // is captured only for normal applies, and Parse requires none on resets.
        var artifact = new Saved(
            context.TransactionId, plan.Definition.Variant, plan.Context, originals,
            plan.Skipped.Count == 0 ? null : plan.Skipped,
            reset ? null : NvidiaDrsWriteSupport.CaptureDriverMirror(port, originals));
        // Set before the metadata is built; the artifact handed to ApplyAsync is the same object
        // that is serialized below.
        prepared = artifact;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = CurrentScope,
            ["variant"] = plan.Definition.Variant.ToString(),
            ["asset"] = plan.Definition.AssetSha256
        };
        // A reset backup carries receipt metadata, and Parse requires its presence to match the
        // instance's reset flag.
        if (reset)
        {
            foreach (var (key, value) in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault,
                $"Base Profile {Label(plan.Definition)}: {originals.Length} settings set outside MOLDS"
                + (plan.Skipped.Count == 0 ? string.Empty
                    : $"; {plan.Skipped.Count} skipped because this driver refuses them")))
            {
                metadata[key] = value;
            }
        }
        // CapturedAtUtc uses the transaction start time, not the time of capture.
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = AdaptiveSchemaVersion,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(artifact),
            Metadata = metadata
        });
    }
    /// <summary>
    /// A single slot that hands one artifact from CaptureBackupAsync to the next ApplyAsync on the
    /// same instance.
    /// </summary>
    private Saved? prepared;
    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Taken and cleared at once, so each capture allows at most one Apply attempt, even a
        // blocked one.
        var prepared = this.prepared;
        this.prepared = null;
        token.ThrowIfCancellationRequested();
        if (qualification() is { } refusal)
        {
            return ValueTask.FromResult(OperationResult.Blocked(refusal));
        }
        // An Apply without a capture, or with one from another transaction, writes nothing.
        if (prepared is null || prepared.TransactionId != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                "Apply requires this transaction's fresh exact Base Profile original."));
        }
        try
        {
            var plan = Acquire(context);
            // Re-reads the profile and requires the same context and variant, the same skipped IDs
            // in order, and each saved original still in place. Single throws
            // InvalidOperationException if a saved ID is missing, and the catch turns that into
            // Fail.
            if (plan.Context != prepared.Context
                || plan.Definition.Variant != prepared.Variant
                || !plan.Skipped.Select(static s => s.SettingId).SequenceEqual((prepared.Skipped ?? [])
                    .Select(static s => s.SettingId))
                || prepared.Originals.Any(original => plan.States
                    .Single(state => state.SettingId == original.SettingId) != original))
            {
                return ValueTask.FromResult(OperationResult.Blocked(
                    "The Base Profile changed after its original was saved."));
            }
            var definition = plan.Definition;
            var skipped = prepared.Skipped;
            var skipNote = skipped is { Count: > 0 }
                ? $" Skipped by {DriverName(plan.Context)}: {SkippedNames(definition, skipped)}."
                : string.Empty;
            // IDs of the settings this Apply changes: only the differing ones for a normal apply,
            // all accepted ones for a reset.
            uint[] ids = [.. prepared.Originals.Select(static o => o.SettingId)];
            if (reset)
            {
                // Absent states ask the port to remove each override. The read back afterwards
                // accepts either no override or the driver's predefined value.
                port.RestoreBase([.. prepared.Originals.Select(static o =>
                    new NvidiaDrsSettingState(o.SettingId, NvidiaDrsSettingClass.Absent, null))]);
                return ValueTask.FromResult(port.ReadBase(ids).All(DriverDefault)
                    ? OperationResult.Ok(
                        $"{ids.Length} Base Profile overrides were removed; the NVIDIA driver default applies.{skipNote}")
                    : OperationResult.Fail(
                        "A Base Profile override is still present after the reset; recovery is required."));
            }
            // Writes recipe values only for the saved differing settings; settings already at
            // their recipe value are left untouched.
            port.WriteBase([.. prepared.Originals.Select(original => (original.SettingId,
                definition.Settings.Single(s => s.SettingId == original.SettingId).Value))]);
            // Reads back the whole accepted recipe, not just the written IDs, so success also
            // confirms the settings that were not rewritten.
            var readback = port.ReadBase(definition.Settings.Select(static s => s.SettingId).ToArray())
                .Zip(definition.Settings)
                .Where(pair => (prepared.Skipped ?? []).All(s => s.SettingId != pair.First.SettingId))
                .ToArray();
            // Each accepted setting must read back as a user value equal to the recipe. The count
            // reported as applied is the number of accepted settings read back.
            return ValueTask.FromResult(readback.All(static pair
                    => pair.First == NvidiaDrsSettingState.UserValue(pair.Second.SettingId, pair.Second.Value))
                ? OperationResult.Ok(
                    $"{AppliedCount(definition, readback.Length, prepared.Skipped, DriverName(plan.Context))} "
                    + $"{ids.Length} Base Profile settings of the {Label(definition)} were written and read back.{skipNote}")
                : OperationResult.Fail("The Base Profile readback differs from the written recipe; recovery is required."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"The Base Profile write is partial or unverified ({error.GetType().Name})."));
        }
    }
    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // No qualification check is made here; verification only reads.
        token.ThrowIfCancellationRequested();
        try
        {
            var plan = Acquire(context);
            if (reset)
            {
                // Checks the same accepted settings the reset removed, against the same
                // driver-default rule used in Detect.
                return ValueTask.FromResult(plan.Accepted.All(pair => DriverDefault(pair.Original))
                    ? OperationResult.Ok("No Base Profile override of the recipe settings remains; the NVIDIA driver default applies.")
                    : OperationResult.Fail("A Base Profile override is present after the reset."));
            }
            return ValueTask.FromResult(plan.Desired
                ? OperationResult.Ok("Every recipe setting this driver accepts reads back as the written Base Profile value.")
                : OperationResult.Fail("The Base Profile does not hold the recipe."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Base Profile verification is incomplete ({error.GetType().Name})."));
        }
    }

    /// <summary>
    /// Applies the backup on its own terms; neither a detection nor the prepared slot is needed.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context, BackupArtifact backup, CancellationToken token)
    {
        // A Maximum backup whose scope starts with the legacy Maximum scope is handed to the older
        // setting-by-setting tweak, keeping the reset flag through its own reset twin.
        if (kind == NvidiaCompositeProfileKind.Maximum
            && backup?.Metadata is { } identity && identity.TryGetValue("scope", out var legacyScope)
            && legacyScope.StartsWith(NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1.Scope, StringComparison.Ordinal))
        {
            var legacy = new NvidiaBaseProfileSettingTweak(
                NvidiaBaseProfileSettingDefinitions.LegacyMaximumV1, port, qualification);
            return (reset ? legacy.CreateDriverDefaultReset() : legacy).RollbackAsync(context, backup, token);
        }
        Saved saved;
        try
        {
            // Parse throws on every mismatch; a bad backup becomes Blocked because nothing has
            // been written yet.
            saved = Parse(backup!);
        }
        catch (Exception error) when (IsFailure(error) || error is NullReferenceException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(
                $"The Base Profile backup is invalid ({error.GetType().Name})."));
        }
        var definition = NvidiaV3ProfileDefinitions.For(saved.Variant);
        // Parse has already rejected a backup whose asset hash names no known recipe.
        var recipe = definition.SettingsForAsset(backup!.Metadata.TryGetValue("asset", out var asset) ? asset : null)!;
        uint[] ids = [.. saved.Originals.Select(static o => o.SettingId)];
        try
        {
            // Current states are paired with the saved originals by position.
            var current = port.ReadBase(ids);
            var restore = new List<NvidiaDrsSettingState>();
            int preserved = 0;
            foreach (var (state, original) in current.Zip(saved.Originals))
            {
                // A setting that already equals its original needs no write and is not counted as
                // preserved.
                if (state == original)
                {
                    continue;
                }
                var setting = recipe.Single(setting => setting.SettingId == original.SettingId);
                // A setting is restored only while it still holds what this tweak left: the recipe
                // value after a normal apply, a driver default after a reset. Anything else was
                // changed after Apply and is kept.
                if (reset ? DriverDefault(state) : state == NvidiaDrsSettingState.UserValue(setting.SettingId, setting.Value))
                {
                    restore.Add(original);
                }
                else
                {
                    preserved++;
                }
            }
            // Writes the restore list together with the captured driver mirror and reports whether
            // the driver's state copy also came back.
            bool mirrorRestored = NvidiaDrsWriteSupport.RestoreWithDriverMirror(port, restore, saved.DriverMirror);
            var after = port.ReadBase(ids);
            // Every restored setting must read back exactly as saved; settings that were preserved
            // are not checked.
            if (!restore.All(original => after.Single(state => state.SettingId == original.SettingId) == original))
            {
                return ValueTask.FromResult(OperationResult.Fail(
                    "The Base Profile readback differs from the saved originals after Restore."));
            }
            // The setting values came back, but the driver mirror differs; this is still reported
            // as Fail.
            if (!mirrorRestored)
            {
                return ValueTask.FromResult(OperationResult.Fail(
                    "The Base Profile settings returned to their originals, but the NVIDIA driver's state copy still differs."));
            }
            // Preserved settings make the result Blocked rather than Ok, so a partial restore is
            // not reported as complete.
            return ValueTask.FromResult(preserved == 0
                ? OperationResult.Ok($"{restore.Count} Base Profile settings returned to their exact saved originals.")
                : OperationResult.Blocked($"{restore.Count} settings were restored; {preserved} changed after Apply were preserved."));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(
                $"Base Profile recovery is incomplete ({error.GetType().Name})."));
        }
    }

    private Saved Parse(BackupArtifact backup)
    {
        // The identity check requires a matching TweakId and a scope entry before anything is
        // deserialized.
        if (backup is null || backup.TweakId != Metadata.Id || backup.Metadata is null
            || !backup.Metadata.TryGetValue("scope", out var scope))
        {
            throw new InvalidDataException("The Base Profile backup identity, schema or scope is unsupported.");
        }
        // Schema 1 with the v1 scope is accepted only on a non-reset G-SYNC or Competitive
        // instance.
        bool legacy = !reset && kind != NvidiaCompositeProfileKind.Maximum
            && backup.SchemaVersion == 1 && scope == Scope;
        // Because && binds tighter than ||, the receipt check applies to legacy backups too: a
        // receipt must be present exactly on reset instances.
        if (!legacy && (backup.SchemaVersion != AdaptiveSchemaVersion || scope != CurrentScope)
            || WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault) != reset)
        {
            throw new InvalidDataException("The Base Profile backup identity, schema or scope is unsupported.");
        }
        // A payload of JSON null deserializes to null and is rejected as empty.
        var saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson)
            ?? throw new InvalidDataException("The Base Profile backup is empty.");
        // The variant must be a declared member, because For and the recipe lookups below depend
        // on it.
        if (!Enum.IsDefined(saved.Variant) || saved.Originals is null)
        {
            throw new InvalidDataException("The Base Profile backup does not match its recipe.");
        }
        var definition = NvidiaV3ProfileDefinitions.For(saved.Variant);
        uint[] ids = [.. saved.Originals.Select(static o => o.SettingId)];
        // The asset hash in the metadata selects the recipe. An unknown or missing hash rejects
        // the backup, and RollbackAsync relies on this check.
        var recipe = definition.SettingsForAsset(backup.Metadata.TryGetValue("asset", out var asset) ? asset : null)
            ?? throw new InvalidDataException("The Base Profile backup does not match its recipe.");
        var recipeIds = recipe.Select(static s => s.SettingId).ToHashSet();
        IReadOnlyList<NvidiaDrsSkippedSetting> skipped = saved.Skipped ?? [];
        IReadOnlyList<NvidiaDrsDriverMirror> mirror = saved.DriverMirror ?? [];
        // Common rules: a nonempty transaction, a recipe whose G-SYNC flag matches this instance,
        // and each original with a declared class that has a value exactly when it is not Absent.
        bool valid = saved.TransactionId != Guid.Empty && definition.IsGsync == Gsync
            && !saved.Originals.Any(static state => !Enum.IsDefined(state.Class)
                || (state.Class != NvidiaDrsSettingClass.Absent) != state.Value.HasValue);
        if (legacy)
        {
            // Schema 1 backups hold every recipe setting, none predefined, without skips or mirrors.
            return valid
                && !saved.Originals.Any(static state => state.Class == NvidiaDrsSettingClass.Predefined)
                && saved.Originals.Count == recipe.Count
                && !saved.Originals.Zip(recipe).Any(static pair => pair.First.SettingId != pair.Second.SettingId)
                && saved.Skipped is null && saved.DriverMirror is null
                ? saved
                : throw new InvalidDataException("The Base Profile backup does not match its recipe.");
        }
        // Adaptive rules: unique original IDs, at least one, all from the recipe. Empty skip or
        // mirror lists are rejected, since Capture writes null. Skipped IDs are unique, in the
        // recipe and never among the originals. Mirror IDs are unique and each belongs to an
        // Absent original. A reset backup has no mirror, and every original equals the recipe user
        // value, as Capture saved under Desired.
        if (valid
            && ids.Length != 0 && ids.Distinct().Count() == ids.Length && ids.All(recipeIds.Contains)
            && saved.Skipped is not { Count: 0 }
            && saved.DriverMirror is not { Count: 0 }
            && skipped.Select(static s => s.SettingId).Distinct().Count() == skipped.Count
            && !skipped.Any(s => !recipeIds.Contains(s.SettingId) || ids.Contains(s.SettingId))
            && mirror.Select(static m => m.SettingId).Distinct().Count() == mirror.Count
            && !mirror.Any(m => saved.Originals.SingleOrDefault(o => o.SettingId == m.SettingId)
                is not { Class: NvidiaDrsSettingClass.Absent })
            && (!reset || mirror.Count == 0 && !saved.Originals.Any(o => o != NvidiaDrsSettingState.UserValue(
                o.SettingId, definition.Settings.Single(s => s.SettingId == o.SettingId).Value))))
        {
            return saved;
        }
        throw new InvalidDataException("The Base Profile backup does not match its recipe.");
    }

    /// <summary>
    /// Lists the exceptions treated as an expected driver or data failure; any other type
    /// propagates past the catch filters.
    /// </summary>
    private static bool IsFailure(Exception error) => error is IOException or InvalidDataException
        or UnauthorizedAccessException or SecurityException or InvalidOperationException
        or JsonException or Win32Exception or ArgumentException;
    /// <summary>
    /// Serialized as the backup payload. Null skip and mirror lists are omitted when written, which
    /// matches how Parse tells empty from absent.
    /// </summary>
    internal sealed record Saved(
        Guid TransactionId, NvidiaV3ProfileVariant Variant, string Context,
        IReadOnlyList<NvidiaDrsSettingState> Originals,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<NvidiaDrsSkippedSetting>? Skipped = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<NvidiaDrsDriverMirror>? DriverMirror = null);
    /// <summary>
    /// States are aligned with Definition.Settings by position, as Acquire checks before building a
    /// Plan.
    /// </summary>
    private sealed record Plan(
        NvidiaV3ProfileDefinition Definition, string Context,
        IReadOnlyList<NvidiaDrsSettingState> States,
        IReadOnlyList<NvidiaDrsSkippedSetting> Skipped)
    {
        /// <summary>Recipe values this driver accepts, as (readback, recipe setting) pairs.</summary>
        internal (NvidiaDrsSettingState Original, NvidiaV3ProfileSetting Expected)[] Accepted =>
            [.. States.Zip(Definition.Settings).Where(pair =>
                Skipped.All(skip => skip.SettingId != pair.First.SettingId))];

        /// <summary>
        /// Also true when nothing is accepted, since All is true on an empty array; DetectAsync
        /// blocks that case before consulting Desired.
        /// </summary>
        internal bool Desired => Accepted.All(static pair => pair.Original
            == NvidiaDrsSettingState.UserValue(pair.Expected.SettingId, pair.Expected.Value));

        /// <summary>
        /// Originals of the accepted settings that are not already the recipe user value, in recipe
        /// order; these are what Capture saves and Apply writes.
        /// </summary>
        internal NvidiaDrsSettingState[] Differing =>
            [.. Accepted.Where(static pair => pair.Original
                    != NvidiaDrsSettingState.UserValue(pair.Expected.SettingId, pair.Expected.Value))
                .Select(static pair => pair.Original)];
    }
}
