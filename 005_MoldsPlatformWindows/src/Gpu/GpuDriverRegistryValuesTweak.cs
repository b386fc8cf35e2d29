/*
 * Sets or resets a declared group of driver registry values on every matching device adapter as a
 * reversible tweak, and saves each value's exact prior state so it can be put back. Select walks
 * the definition's values across the service key, the display class keys and the per-device Enum
 * keys, and yields one Item for each location it reaches. DetectAsync, CaptureBackupAsync and
 * ApplyAsync each run Select again and compare the results, so a change in between stops the run.
 * Within one transaction the calls must come in the order DetectAsync, CaptureBackupAsync, then
 * ApplyAsync and VerifyAsync, linked through the _prepared and _applied fields. RollbackAsync
 * works only from the serialized backup, which ReadSaved checks against the definition before any
 * value is touched.
 */
using System.Buffers;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Gpu;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class GpuDriverRegistryValuesTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Upper bound on selected items and on saved values. Select throws once the list grows past
    /// it, and ReadSaved rejects a backup holding more.
    /// </summary>
    private const int MaximumValues = 256;
    /// <summary>
    /// Snapshot standing for "no such value". It is used for child keys that do not exist yet and
    /// as the reset target of values without an INF default.
    /// </summary>
    private static readonly RegistryValueSnapshot Absent = new(false, null, null);
    private readonly GpuDriverRegistryDefinition _definition;
    private readonly IGpuDriverRegistryPort _port;
    /// <summary>
    /// Optional older tweak. RollbackAsync hands it any backup whose scope metadata is missing or
    /// belongs to another scope.
    /// </summary>
    private readonly ITweak? _legacy;
    /// <summary>
    /// True for the driver-default reset direction. It switches the target snapshots, the backup
    /// scope, the receipt metadata and several blocking rules.
    /// </summary>
    private readonly bool _reset;
    private readonly Func<bool>? _canonicalOwnershipHeld;
    private readonly Func<bool>? _gpuLabHeld;
    /// <summary>
    /// Set by CaptureBackupAsync and taken exactly once by ApplyAsync through Interlocked.Exchange,
    /// so a second apply for one capture finds null and is blocked.
    /// </summary>
    private Saved? _prepared;
    /// <summary>
    /// Set by ApplyAsync, even when writing fails partway, so that VerifyAsync can read back the
    /// targets of the same transaction.
    /// </summary>
    private Saved? _applied;

    // The GPU Lab holds these same values through the NVIDIA optimization
    // service; two owners must never hold the same value at once.
    private const string GpuLabHeldMessage = "An earlier MOLDS GPU Lab change still holds these driver values; restore it in the GPU extras on this page first, so each value keeps a single owner.";

    /// <summary>
    /// Takes only instances returned by GpuDriverRegistryDefinitions.Find, compared by reference,
    /// so a copy with equal fields is still rejected. Port, legacy tweak and both ownership checks
    /// can be injected. When an ownership check is not injected, the native check is used, but only
    /// if the definition declares an owner.
    /// </summary>
    internal GpuDriverRegistryValuesTweak(
        GpuDriverRegistryDefinition definition,
        IGpuDriverRegistryPort? port = null,
        ITweak? legacy = null,
        bool resetToDriverDefault = false,
        Func<bool>? canonicalOwnershipHeld = null,
        Func<bool>? gpuLabHeld = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        if (!ReferenceEquals(GpuDriverRegistryDefinitions.Find(definition.Id), definition))
        {
            throw new ArgumentException(Words("Only a declared GPU driver recipe can be composed."), nameof(definition));
        }
        // A reset needs a documented default, and the forward direction needs ForwardApply; the
        // flag selects which of the two conditions is checked.
        if (resetToDriverDefault ? !definition.HasDocumentedDefault : !definition.ForwardApply)
        {
            throw new ArgumentException(Words("This GPU driver recipe has no such direction."), nameof(resetToDriverDefault));
        }
        // A value may carry an InfDefault only when the definition's DriverDefault is InfValue,
        // and under InfValue every value must carry one. Either mismatch throws, for example a
        // null InfDefault under InfValue.
        if (definition.Values.Any(value => (value.InfDefault is null) == (definition.DriverDefault == GpuDriverDefault.InfValue)))
        {
            throw new ArgumentException("Only an INF-value row declares INF defaults.", nameof(definition));
        }
        _port = port ?? NativeGpuDriverRegistryPort.Instance;
        _legacy = legacy;
        _reset = resetToDriverDefault;
        // No check is kept when the definition has no canonical owner, so CanonicalOwnershipHeld
        // then returns false.
        _canonicalOwnershipHeld = definition.CanonicalOwner == GpuDriverCanonicalOwner.None
            ? null
            : canonicalOwnershipHeld ?? NativeCanonicalOwnership(definition.CanonicalOwner);
        // The lab check counts as held if any listed policy id has an owned registry backup. With
        // no policy ids it is never consulted.
        _gpuLabHeld = definition.GpuLabPolicyIds.Count == 0
            ? null
            : gpuLabHeld ?? (() => definition.GpuLabPolicyIds.Any(WindowsNvidiaOptimizationService.HasOwnedRegistryBackup));

        Metadata = new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.Name,
            Description = definition.Description,
            Classification = TweakClassification.HardwareSpecific
                | (definition.Experimental ? TweakClassification.Experimental : TweakClassification.None),
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.SnapshotAndRestart,
            RequiresRestart = true,
            Evidence = [.. definition.Evidence, definition.SelectionEvidence,
                "Each value's exact original (absence, type and bytes) is saved before the first write; Restore returns only values that still hold what MOLDS wrote."],
        };
    }

    /// <summary>
    /// Builds forward-direction tweaks for declared definitions whose ids are not already in
    /// present. Reset tweaks are created only through CreateDriverDefaultReset.
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateNew(IReadOnlySet<string> present)
    {
        var tweaks = new List<ITweak>();
        tweaks.AddRange(GpuDriverRegistryDefinitions.Forward
            .Where(definition => !present.Contains(definition.Id))
            .Select(definition => (ITweak)new GpuDriverRegistryValuesTweak(definition)));
        return tweaks;
    }

    /// <summary>
    /// An unknown id and a definition without a documented default both raise
    /// NotSupportedException, before the constructor repeats its own checks.
    /// </summary>
    internal static GpuDriverRegistryValuesTweak CreateDriverDefaultReset(string tweakId)
    {
        var definition = GpuDriverRegistryDefinitions.Find(tweakId);
        return definition is null || !definition.HasDocumentedDefault
            ? throw new NotSupportedException("No GPU driver default is declared for '" + tweakId + "'.")
            : new(definition, resetToDriverDefault: true);
    }

    /// <summary>
    /// Maps a declared owner to its persisted-ownership lookup. Any other owner throws here, so an
    /// unsupported owner fails when the tweak is constructed rather than when it is checked.
    /// </summary>
    private static Func<bool> NativeCanonicalOwnership(GpuDriverCanonicalOwner owner) => owner switch
    {
        GpuDriverCanonicalOwner.NvidiaRmElcg => () => WindowsNvidiaCanonicalRegistryStateOwner.HasPersistedOwnership("nvidia.engine-clocks.rmelcg"),
        GpuDriverCanonicalOwner.NvidiaDynamicPstatePolicy => () => WindowsNvidiaOptimizationService.HasOwnedRegistryBackup("force-p0-state"),
        _ => throw new ArgumentOutOfRangeException(nameof(owner)),
    };

    /// <summary>
    /// Any owner other than NvidiaRmElcg gets the performance-state wording. The text is shown only
    /// after CanonicalOwnershipHeld returned true.
    /// </summary>
    private string OwnerName => _definition.CanonicalOwner == GpuDriverCanonicalOwner.NvidiaRmElcg
        ? "the canonical RMElcg owner"
        : "the GPU Lab performance-state policy";

    /// <summary>
    /// An expected failure while checking counts as held. Every caller then blocks, so an
    /// unreadable ownership state never lets a reset or rollback go ahead.
    /// </summary>
    private bool CanonicalOwnershipHeld()
    {
        if (_canonicalOwnershipHeld is null)
        {
            return false;
        }
        try
        {
            return _canonicalOwnershipHeld();
        }
        catch (Exception error) when (IsFailure(error))
        {
            return true;
        }
    }

    /// <summary>
    /// Like CanonicalOwnershipHeld, an expected failure reports the values as held, so detection,
    /// capture and apply stop with GpuLabHeldMessage.
    /// </summary>
    private bool GpuLabHeld()
    {
        if (_gpuLabHeld is null)
        {
            return false;
        }
        try
        {
            return _gpuLabHeld();
        }
        catch (Exception error) when (IsFailure(error))
        {
            return true;
        }
    }

    /// <summary>
    /// For non-GPU definitions, rewrites the GPU wording: "A GPU driver" takes the right article,
    /// then any remaining "GPU driver" becomes SettingWords. With SettingWords "audio setting", "A
    /// GPU driver value" becomes "An audio setting value". Only a lowercase 'a' selects "An".
    /// </summary>
    private string Words(string gpuText) => _definition.IsGpu
        ? gpuText
        : gpuText.Replace("A GPU driver", _definition.SettingWords.StartsWith('a') ? "An " + _definition.SettingWords : "A " + _definition.SettingWords, StringComparison.Ordinal)
            .Replace("GPU driver", _definition.SettingWords, StringComparison.Ordinal);

    public TweakMetadata Metadata { get; }
    internal GpuDriverRegistryDefinition Definition => _definition;
    internal bool IsDriverDefaultReset => _reset;
    /// <summary>
    /// Forward backups and reset receipts carry different scope strings. ReadSaved refuses one kind
    /// for the other, and RollbackAsync sends other scopes to the legacy tweak.
    /// </summary>
    private string BackupScope => _reset ? "gpu-driver-registry-driver-default-reset-v1" : "gpu-driver-registry-v1";
    /// <summary>
    /// Fingerprint of the declared value list stored in backup metadata. ReadSaved demands an exact
    /// match, so adding, removing or reordering a declared value makes earlier backups unreadable.
    /// </summary>
    private string ValueList => string.Join(",", _definition.Values.Select(value => $"{value.Location}:{value.SubKey}:{value.Name}"));

    /// <summary>
    /// Reports one value target for each selected item. A selection failure yields an empty list
    /// instead of throwing.
    /// </summary>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        try
        {
            var targets = new List<MutationTarget>();
            targets.AddRange(Select().Items.Select(item => MutationTarget.RegistryValue("HKLM", item.KeyPath, item.Value.Name)));
            return targets;
        }
        catch (Exception error) when (IsFailure(error))
        {
            return [];
        }
    }

    /// <summary>
    /// Binary data is stored as Base64 and DWords are reinterpreted as signed, so 0xFFFFFFFF is
    /// held as -1. The shape must match what the port reads back for
    /// ExactRegistryRecipeTweak.Matches to succeed.
    /// </summary>
    private static RegistryValueSnapshot DesiredSnapshot(GpuDriverRegistryValue value) => value.IsBinary
        ? new RegistryValueSnapshot(true, RegistryValueKind.Binary, new RegistryCapturedValue(null, null, null, null, Convert.ToBase64String(value.BinaryData)))
        : new RegistryValueSnapshot(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, unchecked((int)value.Dword), null, null, null));

    // Driver-default reset: a value with an INF default returns to it;
    // any other value is removed.
    private static RegistryValueSnapshot ResetSnapshot(GpuDriverRegistryValue value) =>
        value.InfDefault is uint preset
            ? new RegistryValueSnapshot(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, unchecked((int)preset), null, null, null))
            : Absent;

    /// <summary>
    /// The snapshot that ApplyAsync writes and that ReadSaved expects in saved targets, chosen by
    /// direction.
    /// </summary>
    private RegistryValueSnapshot Target(GpuDriverRegistryValue value) =>
        _reset ? ResetSnapshot(value) : DesiredSnapshot(value);

    /// <summary>
    /// Produces items in a fixed order, declared value first and then adapter order. ApplyAsync
    /// depends on that order when it zips the current items with the saved ones. With no adapters
    /// it returns early, before any key is probed.
    /// </summary>
    private (IReadOnlyList<GpuDriverAdapter> Adapters, IReadOnlyList<Item> Items) Select()
    {
        var adapters = _port.ReadAdapters(_definition.Vendor);
        var items = new List<Item>();
        if (adapters.Count == 0)
        {
            return (adapters, items);
        }
        var serviceRoot = "SYSTEM\\CurrentControlSet\\Services\\" + _definition.ServiceName;
        foreach (var value in _definition.Values)
        {
            switch (value.Location)
            {
                case GpuDriverRegistryLocation.ServiceKey:
                    // An empty SubKey means the value sits directly on the service key. A missing
                    // key skips the value instead of creating it.
                    var servicePath = value.SubKey.Length == 0 ? serviceRoot : serviceRoot + "\\" + value.SubKey;
                    if (_port.KeyExists(servicePath))
                    {
                        items.Add(new Item(servicePath, value, null, true, _port.Read(servicePath, value.Name)));
                    }
                    break;
                case GpuDriverRegistryLocation.DisplayClass:
                    foreach (var adapter in adapters)
                    {
                        // One item per adapter whose class key exists, for example 2 adapters and
                        // 3 display-class values giving 6 items.
                        var path = _definition.ClassRoot + "\\" + adapter.ClassIndex + (value.SubKey.Length == 0 ? "" : "\\" + value.SubKey);
                        if (_port.KeyExists(path))
                        {
                            items.Add(new Item(path, value, adapter.ClassIndex, true, _port.Read(path, value.Name)));
                        }
                    }
                    break;
                case GpuDriverRegistryLocation.MessageSignaledInterrupts:
                case GpuDriverRegistryLocation.InterruptAffinityPolicy:
                    var routingChildKey = value.Location == GpuDriverRegistryLocation.MessageSignaledInterrupts
                        ? "Device Parameters\\Interrupt Management\\MessageSignaledInterruptProperties"
                        : "Device Parameters\\Interrupt Management\\Affinity Policy";
                    foreach (var adapter in adapters)
                    {
                        var pciRoot = "SYSTEM\\CurrentControlSet\\Enum\\" + adapter.InstanceId;
                        // The parent Interrupt Management key must exist; the routing child key
                        // itself may be missing.
                        if (!_port.KeyExists(pciRoot + "\\Device Parameters\\Interrupt Management"))
                        {
                            continue;
                        }
                        var routingPath = pciRoot + "\\" + routingChildKey;
                        var routingKeyExists = _port.KeyExists(routingPath);
                        // A missing routing key is still selected with KeyExisted false and an
                        // absent current value. ApplyAsync then creates the key, and rollback
                        // removes it again if it is left empty.
                        items.Add(new Item(routingPath, value, adapter.ClassIndex, routingKeyExists, routingKeyExists ? _port.Read(routingPath, value.Name) : Absent));
                    }
                    break;
                case GpuDriverRegistryLocation.DeviceParameters:
                    foreach (var adapter in adapters)
                    {
                        var pciRoot = "SYSTEM\\CurrentControlSet\\Enum\\" + adapter.InstanceId + "\\Device Parameters";
                        if (_port.KeyExists(pciRoot))
                        {
                            // With a SubKey, a missing child key is selected as absent and may be
                            // created. Without one, the value is only selected when it already
                            // exists on Device Parameters.
                            if (value.SubKey.Length > 0)
                            {
                                var childPath = pciRoot + "\\" + value.SubKey;
                                var childKeyExists = _port.KeyExists(childPath);
                                items.Add(new Item(childPath, value, adapter.ClassIndex, childKeyExists, childKeyExists ? _port.Read(childPath, value.Name) : Absent));
                            }
                            else
                            {
                                var snapshot = _port.Read(pciRoot, value.Name);
                                if (snapshot.Existed)
                                {
                                    items.Add(new Item(pciRoot, value, adapter.ClassIndex, true, snapshot));
                                }
                            }
                        }
                    }
                    break;
                default:
                    throw new InvalidDataException(Words("Unsupported GPU driver value location."));
            }
            // Checked after each declared value, so an oversized selection throws before the
            // remaining values are read.
            if (items.Count > MaximumValues)
            {
                throw new InvalidDataException(Words("The GPU driver value selection exceeds its bound."));
            }
        }
        return (adapters, items);
    }

    /// <summary>
    /// Always compares with the forward value, even in reset mode, where "on" means the recipe was
    /// set and can be reset.
    /// </summary>
    private bool IsOn(Item item) => ExactRegistryRecipeTweak.Matches(item.Current, DesiredSnapshot(item.Value));

    /// <summary>
    /// With no AcceptedOriginals, any current state is accepted. Otherwise the value must already
    /// be on, or be an existing DWord listed as an accepted original. With originals {0, 1}, DWord
    /// 1 passes, while DWord 2 or an absent value blocks the run.
    /// </summary>
    private bool Accepts(Item item)
    {
        if (item.Value.AcceptedOriginals.Count == 0 || IsOn(item))
        {
            return true;
        }
        return item.Current?.Existed == true
            && item.Current.Kind == RegistryValueKind.DWord
            && item.Current.Value is { DWordValue: { } userValue }
            && item.Value.AcceptedOriginals.Contains(unchecked((uint)userValue));
    }

    /// <summary>
    /// Distinct adapter descriptions, so two identical cards are named once.
    /// </summary>
    private static string Names(IReadOnlyList<GpuDriverAdapter> adapters) => string.Join(", ", adapters.Select(adapter => adapter.Description).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Checks run in a fixed order: adapters present, keys present, elevation, lab ownership, then
    /// direction-specific rules. The fingerprint is taken from the same selection, and
    /// CaptureBackupAsync recomputes it to detect drift.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var (adapters, items) = Select();
            if (adapters.Count == 0)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable($"No {_definition.VendorName} {_definition.DeviceNoun} is installed."));
            }
            if (items.Count == 0)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable("The " + _definition.VendorName + " driver keys these settings use are not present."));
            }
            if (!context.System.IsElevated)
            {
                return ValueTask.FromResult(TweakDetection.NotApplicable(_definition.Vendor switch
                {
                    GpuDriverVendor.UsbHostController => "Administrator rights are required to change USB host controller settings.",
                    GpuDriverVendor.AudioDevice => "Administrator rights are required to change audio device power settings.",
                    GpuDriverVendor.UsbDevice => "Administrator rights are required to change USB device power settings.",
                    GpuDriverVendor.StorageDevice => "Administrator rights are required to change storage power settings.",
                    _ => "Administrator rights are required to change GPU driver settings.",
                }));
            }
            var names = Names(adapters);
            var fingerprint = Fingerprint(items);
            if (GpuLabHeld())
            {
                return ValueTask.FromResult(TweakDetection.Blocked(GpuLabHeldMessage));
            }
            if (_reset)
            {
                if (CanonicalOwnershipHeld())
                {
                    return ValueTask.FromResult(TweakDetection.Blocked(
                        "MOLDS holds these values through " + OwnerName + "; turn the card off to use its own Restore instead of a driver-default reset."));
                }
                // A reset is applicable only when every item holds the recipe. When every item
                // already matches its reset snapshot it is compliant, and any mixture is blocked
                // so nothing is reset partially.
                return ValueTask.FromResult(items.All(IsOn)
                    ? TweakDetection.Applicable("Set outside MOLDS on " + names + ". Turning it off saves the current values and resets them so the " + _definition.DefaultWords + " applies. " + _definition.RestartText, fingerprint)
                    : items.All(item => ExactRegistryRecipeTweak.Matches(item.Current, ResetSnapshot(item.Value)))
                        ? TweakDetection.AlreadyCompliant("No override is stored; the " + _definition.DefaultWords + " applies.", fingerprint)
                        : TweakDetection.Blocked("Only some of these driver values hold the recipe; nothing will be reset."));
            }
            // The first unaccepted item names the blocking value, and the remaining items are not
            // examined.
            if (items.FirstOrDefault(item => !Accepts(item)) is { } other)
            {
                return ValueTask.FromResult(TweakDetection.Blocked(other.Value.Name + " holds other " + _definition.VendorName + " driver settings on this PC, so MOLDS leaves it unchanged."));
            }
            // For example 4 items with 1 already on gives "3 of 4" and Applicable. 0 pending gives
            // AlreadyCompliant.
            var pending = items.Count(item => !IsOn(item));
            return ValueTask.FromResult(pending == 0
                ? TweakDetection.AlreadyCompliant(_definition.IsGpu
                    ? $"The {_definition.VendorName} driver values are already set on {names}; runtime behavior is not measured."
                    : $"The {_definition.SettingWords} values are already set on {names}; runtime behavior is not measured.", fingerprint)
                : TweakDetection.Applicable(_definition.IsGpu
                    ? $"{pending} of {items.Count} {_definition.VendorName} driver value(s) differ on {names}. {_definition.RestartText}"
                    : $"{pending} of {items.Count} {_definition.SettingWords} value(s) differ on {names}. {_definition.RestartText}", fingerprint));
        }
        catch (Exception error) when (IsFailure(error))
        {
            // Expected read failures become a blocked detection that names the exception type.
            // Other exceptions propagate.
            return ValueTask.FromResult(TweakDetection.Blocked($"The {_definition.VendorName} driver settings could not be read ({error.GetType().Name})."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Cleared first, so a capture that throws leaves no earlier transaction's state for
        // ApplyAsync or VerifyAsync to pick up.
        _prepared = null;
        _applied = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException(Words("The GPU driver backup needs a real transaction identity."));
        }
        if (!context.System.IsElevated)
        {
            throw new InvalidOperationException("Administrator rights are required.");
        }
        var (adapters, items) = Select();
        // The detection must still be Applicable, and a fresh selection must hash to the same
        // fingerprint. Because the hash includes the port context and each current value, any
        // change since detection throws before anything is saved.
        if (detection.Applicability != Applicability.Applicable
            || detection.StateFingerprint != Fingerprint(items)
            || items.Count == 0
            || (_reset && !items.All(IsOn)))
        {
            throw new InvalidOperationException(Words("The GPU driver settings changed after detection; nothing was saved or changed."));
        }
        if (_reset && CanonicalOwnershipHeld())
        {
            throw new InvalidOperationException("MOLDS now holds these values through " + OwnerName + "; nothing was saved or changed.");
        }
        if (GpuLabHeld())
        {
            throw new InvalidOperationException(GpuLabHeldMessage);
        }
        // In reset mode the all-on test above already stands in for Accepts.
        if (!_reset && !items.All(Accepts))
        {
            throw new InvalidOperationException("A driver value holds other settings; nothing was saved or changed.");
        }
        var context2 = _port.ReadContext();
        var adapterLabels = new List<string>();
        adapterLabels.AddRange(adapters.Select(adapter => $"{adapter.ClassIndex} {adapter.Description}"));
        // Each saved value pairs the exact current state with the target for this direction.
        // Rollback writes Original back only while the registry still holds Target.
        var saved = new Saved(context.TransactionId, Metadata.Id, context2, adapterLabels,
            new List<SavedValue>(items.Select(item => new SavedValue(item.KeyPath, item.Value.Name, item.ClassIndex, item.KeyExisted, item.Current, Target(item.Value)))));
        // Stored before the artifact is built; the artifact carries the same Saved serialized as
        // JSON.
        _prepared = saved;
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = BackupScope,
            ["values"] = ValueList,
            ["vendor"] = _definition.VendorName,
        };
        // Reset captures also carry the default-reset receipt keys. ReadSaved checks the receipt
        // marker against the direction, so a reset receipt never restores through a forward tweak.
        if (_reset)
        {
            foreach (var (key, value) in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                WindowsDefaultResetTransport.GpuDriverRegistryDefault,
                _definition.VendorName + " driver values set outside MOLDS on " + Names(adapters) + ": "
                    + string.Join(", ", _definition.Values.Select(value => value.Name + " " + value.DisplayValue).Distinct(StringComparer.Ordinal))))
            {
                metadata[key] = value;
            }
        }
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata,
        });
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Takes the prepared state atomically, so only one apply can use it, and only for the
        // transaction that captured it.
        var saved = Interlocked.Exchange(ref _prepared, null);
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked(Words("No saved GPU driver original belongs to this transaction; nothing was changed.")));
        }
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Administrator rights are required; nothing was changed."));
        }
        if (_reset && CanonicalOwnershipHeld())
        {
            return ValueTask.FromResult(OperationResult.Blocked("MOLDS now holds these values through " + OwnerName + "; nothing was changed."));
        }
        if (GpuLabHeld())
        {
            return ValueTask.FromResult(OperationResult.Blocked(GpuLabHeldMessage));
        }
        var changed = 0;
        try
        {
            var (_, items) = Select();
            // A fresh selection must line up item by item with the saved values: same path, name
            // and key presence, and a current value equal to the saved original. Any difference
            // blocks before the first write.
            if (items.Count != saved.Values.Count
                || !items.Zip(saved.Values).All(pair => pair.First.KeyPath == pair.Second.KeyPath
                    && pair.First.Value.Name == pair.Second.ValueName
                    && pair.First.KeyExisted == pair.Second.KeyExisted
                    && ExactRegistryRecipeTweak.Matches(pair.First.Current, pair.Second.Original)))
            {
                return ValueTask.FromResult(OperationResult.Blocked(Words("The GPU driver settings changed after the original was saved; nothing was changed.")));
            }
            // Values already at their target are skipped and not counted, so changed can be lower
            // than the number of saved values.
            foreach (var value in saved.Values.Where(value => !ExactRegistryRecipeTweak.Matches(value.Original, value.Target)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When the key did not exist before, the write creates it.
                _port.Write(value.KeyPath, value.ValueName, value.Target, createKey: !value.KeyExisted);
                changed++;
            }
            // Success is judged by reading back every saved value, not only the written ones. A
            // mismatch returns Fail, since some values may already have changed.
            _applied = saved;
            return ValueTask.FromResult(saved.Values.All(value => ExactRegistryRecipeTweak.Matches(_port.Read(value.KeyPath, value.ValueName), value.Target))
                ? OperationResult.Ok(_reset
                    ? _definition.IsGpu
                        ? $"{changed} {_definition.VendorName} driver value(s) were reset; the driver default applies after a Windows restart."
                        : $"{changed} {_definition.SettingWords} value(s) were reset; the {_definition.DefaultWords} applies after a Windows restart."
                    : _definition.IsGpu
                        ? $"{changed} {_definition.VendorName} driver value(s) were written and read back; restart Windows to finish."
                        : $"{changed} {_definition.SettingWords} value(s) were written and read back; {_definition.RestartText}")
                : OperationResult.Fail(Words("A GPU driver value does not read back as written; recovery is required.")));
        }
        catch (Exception error) when (IsFailure(error) || error is OperationCanceledException)
        {
            // Kept even after a failure or a cancellation, so VerifyAsync still sees what was
            // attempted. With 0 writes the result is Blocked; after any write it is Fail and
            // recovery is required.
            _applied = saved;
            return ValueTask.FromResult(changed == 0
                ? OperationResult.Blocked(Words("The GPU driver settings could not be changed (" + error.GetType().Name + "); nothing was changed."))
                : OperationResult.Fail(Words("A GPU driver value could not be changed (" + error.GetType().Name + "); recovery is required.")));
        }
    }

    /// <summary>
    /// Reads only and does not consume _applied, so it can be repeated within the transaction.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var saved = _applied;
        if (saved is null || saved.Origin != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Fail(Words("No applied GPU driver change belongs to this transaction.")));
        }
        try
        {
            return ValueTask.FromResult(saved.Values.All(value => ExactRegistryRecipeTweak.Matches(_port.Read(value.KeyPath, value.ValueName), value.Target))
                ? OperationResult.Ok(Words("Every GPU driver value reads back as written; the driver uses it after a Windows restart."))
                : OperationResult.Fail(Words("A GPU driver value does not read back as written.")));
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(OperationResult.Fail(Words("GPU driver readback failed (" + error.GetType().Name + ").")));
        }
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Backups without this tweak's scope go to the legacy tweak, with cancellation turned off
        // for that call.
        if (_legacy is not null && (!backup.Metadata.TryGetValue("scope", out var scope) || scope != BackupScope))
        {
            return await _legacy.RollbackAsync(context, backup, CancellationToken.None);
        }
        Saved saved;
        try
        {
            saved = ReadSaved(backup);
        }
        catch (InvalidDataException malformed)
        {
            return OperationResult.Blocked(malformed.Message);
        }
        // The port context recorded at capture must equal the current one; otherwise no value is
        // touched.
        if (_port.ReadContext() != saved.Context)
        {
            return OperationResult.Blocked("The machine or Registry view changed; nothing was restored.");
        }
        if (_reset && CanonicalOwnershipHeld())
        {
            return OperationResult.Blocked(
                "MOLDS now holds these values through " + OwnerName + "; the saved values were not put back.");
        }
        // Delete or restore each value only while it still holds what MOLDS
        // wrote; a value changed afterwards is never touched.
        var restored = 0;
        var drifted = 0;
        var failed = 0;
        foreach (var value in saved.Values)
        {
            try
            {
                var current = _port.KeyExists(value.KeyPath) ? _port.Read(value.KeyPath, value.ValueName) : Absent;
                // A value already back at its original is left alone and counted neither as
                // restored nor as drifted.
                if (ExactRegistryRecipeTweak.Matches(current, value.Original))
                {
                    continue;
                }
                // Anything other than the written target counts as drifted and is kept.
                if (!ExactRegistryRecipeTweak.Matches(current, value.Target))
                {
                    drifted++;
                    continue;
                }
                // The key is not created here. An emptied key is removed separately below, and
                // only when this tweak created it.
                _port.Write(value.KeyPath, value.ValueName, value.Original, createKey: false);
                // Only a key this tweak created is offered for removal once empty. After removal
                // the readback treats the missing key as Absent, which matches an absent original.
                if (!value.KeyExisted)
                {
                    _port.DeleteKeyIfEmpty(value.KeyPath);
                }
                if (!ExactRegistryRecipeTweak.Matches(_port.KeyExists(value.KeyPath) ? _port.Read(value.KeyPath, value.ValueName) : Absent, value.Original))
                {
                    failed++;
                    continue;
                }
                restored++;
            }
            catch (Exception error) when (IsFailure(error))
            {
                failed++;
            }
        }
        // Any failure gives Fail. Drift with nothing restored gives Blocked, and drift alongside
        // restores gives Fail. For example, 2 restored and 1 drifted reports both counts as a
        // failure, while all values already at their originals gives Ok with 0 restored.
        return failed > 0
            ? OperationResult.Fail(Words($"{failed} GPU driver value(s) could not be restored; review them in History."))
            : drifted > 0 && restored == 0
                ? OperationResult.Blocked(Words("The GPU driver values were changed outside MOLDS and were kept as they are."))
                : drifted > 0
                    ? OperationResult.Fail(Words($"{restored} GPU driver value(s) were restored; {drifted} changed outside MOLDS were kept."))
                    : OperationResult.Ok(Words($"{restored} GPU driver value(s) returned to their exact saved originals; restart Windows to finish."));
    }

    /// <summary>
    /// Checks the artifact identity, schema 1, scope, value list and receipt direction before
    /// parsing. It then validates every saved value against the current definition and throws
    /// InvalidDataException, which RollbackAsync turns into Blocked.
    /// </summary>
    internal Saved ReadSaved(BackupArtifact backup)
    {
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || backup.SchemaVersion != 1
            || !backup.Metadata.TryGetValue("scope", out var scope)
            || scope != BackupScope
            || !backup.Metadata.TryGetValue("values", out var values)
            || values != ValueList
            || WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.GpuDriverRegistryDefault) != _reset)
        {
            throw new InvalidDataException(Words("The saved GPU driver original has another identity, schema or value set; nothing was restored."));
        }
        Saved? saved;
        try
        {
            saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson);
        }
        catch (JsonException)
        {
            throw new InvalidDataException(Words("The saved GPU driver original is malformed; nothing was restored."));
        }
        // Value names are compared case-insensitively, matching the case-insensitive registry.
        var names = _definition.Values.Select(value => value.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (saved is null
            || saved.Origin == Guid.Empty
            || !string.Equals(saved.TweakId, Metadata.Id, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(saved.Context)
            || saved.Adapters is null
            || saved.Values is null
            || saved.Values.Count > MaximumValues
            || saved.Values.Count == 0
            || saved.Values.Any(value => value is null
                || string.IsNullOrWhiteSpace(value.KeyPath)
                || !names.Contains(value.ValueName)
                || !IsDeclaredKey(value.KeyPath)
                || value.Original is null
                || value.Target is null
                || value.Original.Existed != (value.Original.Kind.HasValue && value.Original.Value is not null)
                || !_definition.Values.Any(declared => string.Equals(declared.Name, value.ValueName, StringComparison.OrdinalIgnoreCase)
                    && ExactRegistryRecipeTweak.Matches(value.Target, Target(declared)))))
        {
            throw new InvalidDataException(Words("The saved GPU driver original is incomplete; nothing was restored."));
        }
        return saved;
    }

    /// <summary>
    /// Accepted key shapes are the service key, the definition's class root, PCI interrupt routing
    /// keys, and, only for USB or storage definitions, their Enum Device Parameters keys.
    /// </summary>
    private bool IsDeclaredKey(string keyPath) =>
        keyPath.StartsWith("SYSTEM\\CurrentControlSet\\Services\\" + _definition.ServiceName, StringComparison.OrdinalIgnoreCase)
        || keyPath.StartsWith(_definition.ClassRoot + "\\", StringComparison.OrdinalIgnoreCase)
        || (keyPath.StartsWith("SYSTEM\\CurrentControlSet\\Enum\\PCI\\", StringComparison.OrdinalIgnoreCase)
            && (keyPath.EndsWith("Device Parameters\\Interrupt Management\\MessageSignaledInterruptProperties", StringComparison.OrdinalIgnoreCase)
                || keyPath.EndsWith("Device Parameters\\Interrupt Management\\Affinity Policy", StringComparison.OrdinalIgnoreCase)))
        || (_definition.Vendor == GpuDriverVendor.UsbDevice
            && keyPath.StartsWith("SYSTEM\\CurrentControlSet\\Enum\\USB\\", StringComparison.OrdinalIgnoreCase)
            && keyPath.EndsWith("\\Device Parameters", StringComparison.OrdinalIgnoreCase))
        || (_definition.Vendor == GpuDriverVendor.StorageDevice
            && keyPath.StartsWith("SYSTEM\\CurrentControlSet\\Enum\\SCSI\\", StringComparison.OrdinalIgnoreCase)
            && keyPath.EndsWith("\\Device Parameters\\StorPort", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// SHA-256 over a JSON view of the definition id, the direction, the port context and each
    /// item's path, name, key presence and current snapshot. A change in any of these gives a
    /// different hex string.
    /// </summary>
    private string Fingerprint(IReadOnlyList<Item> items) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { Definition = _definition.Id, Reset = _reset, Context = _port.ReadContext(), Items = items.Select(item => new { item.KeyPath, item.Value.Name, item.KeyExisted, item.Current }).ToArray() }))));

    /// <summary>
    /// Exception types handled as expected registry or data failures. Anything else, including
    /// cancellation outside ApplyAsync, propagates to the caller.
    /// </summary>
    private static bool IsFailure(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException
        or InvalidDataException or InvalidOperationException or ArgumentException or FormatException or Win32Exception;

    /// <summary>
    /// Payload serialized into BackupArtifact.PayloadJson. Origin ties it to the capturing
    /// transaction, and Context must match the port context again at rollback.
    /// </summary>
    internal sealed record Saved(Guid Origin, string TweakId, string Context, IReadOnlyList<string> Adapters, IReadOnlyList<SavedValue> Values);

    internal sealed record SavedValue(string KeyPath, string ValueName, string ClassIndex, bool KeyExisted, RegistryValueSnapshot Original, RegistryValueSnapshot Target);

    /// <summary>
    /// Live selection row. ClassIndex is null for service-key values, and KeyExisted false marks a
    /// child key that applying would create.
    /// </summary>
    private sealed record Item(string KeyPath, GpuDriverRegistryValue Value, string? ClassIndex, bool KeyExisted, RegistryValueSnapshot Current);
}
