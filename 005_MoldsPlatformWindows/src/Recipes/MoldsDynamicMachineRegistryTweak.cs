/*
 * Adapts one Registry recipe to ITweak, for either its own device-key targets or a specialised
 * NetBT-interface or service-startup contract. The constructor checks identity casing, rewrites
 * metadata for the storage, USB and dynamic NIC recipes, and picks at most one contract. Each
 * public stage (describe, detect, backup, apply) runs the same gate order: storage and USB
 * limitations first, then NIC, then the chosen contract, then the generic path. The generic path
 * re-resolves targets at every stage and checks them against the detection, so keys that appear or
 * vanish between detect and apply block the change rather than touching other keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Provides propagated scope ownership for direct Registry recipes.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class MoldsDynamicMachineRegistryTweak : ITweak, IMutationTargetSource, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Written into the backup's SchemaVersion and "dynamicSchema" entry when the targets are not
    /// NVIDIA adapters.
    /// </summary>
    private const Int32 GenericBackupSchemaVersion = 1;
    /// <summary>
    /// Used instead of the generic version when UsesNvidiaAdapterTargets holds; those backups also
    /// capture owned applied state.
    /// </summary>
    private const Int32 NvidiaBackupSchemaVersion = 2;
    internal const String StorageEnhancedId = "molds.power.disable-storage-enhanced";
    internal const String StorageEnhancedLimitation = "The storage driver consumer, eligible device identity and exact recovery are not qualified. No Registry reads or writes are attempted; historical backups are preserved without a recovery claim.";
    internal const String StorageIdleId = "molds.power.disable-storage-idle";
    internal const String StorageIdleLimitation = "The StorPort idle-management field is documented, but the selected adapter/LUN topology, fresh target ownership and exact recovery are not qualified. No Registry reads or writes are attempted; historical backups are preserved without a recovery claim.";
    internal const String UsbSelectiveId = "molds.power.disable-usb-selective";
    internal const String UsbEnhancedId = "molds.power.disable-usb-enhanced";
    internal const String UsbIdleD3Id = "molds.power.disable-usb-idle-d3";
    internal const String UsbPowerLimitation = "The selected USB device identity, driver policy consumer, fresh target ownership and exact recovery are not qualified. No Registry reads or writes are attempted; historical backups are preserved without a recovery claim.";
    /// <summary>
    /// Called again at each stage through ResolveTargets, so the key list can change between
    /// detect, backup and apply.
    /// </summary>
    private readonly Func<IReadOnlyList<String>> _keySelector;
    /// <summary>
    /// Snapshot of the declared values taken in the constructor; each resolved key is paired with
    /// every entry here.
    /// </summary>
    private readonly IReadOnlyList<MoldsDynamicRegistryValue> _values;
    /// <summary>
    /// Fewer resolved keys than this makes detection NotApplicable and backup or apply refuse the
    /// change.
    /// </summary>
    private readonly Int32 _minimumTargets;
    private readonly MoldsDynamicRegistryTargetSemantics _targetSemantics;

    /// <summary>
    /// Set only for the exact SysMain declaration; when it is null, the details observation reports
    /// Blocked.
    /// </summary>
    private readonly SysMainObservationIo? _sysMainObservation;

    /// <summary>
    /// At most one of this and the NetBT contract is non-null, because the NetBT branch rejects any
    /// service names or backend.
    /// </summary>
    private readonly ServiceStartupContract? _serviceStartup;
    private readonly NetBtInterfaceContract? _netBtInterfaces;
    /// <summary>
    /// Read-only capture seam for the dynamic NIC recipes; the internal constructor can replace the
    /// default.
    /// </summary>
    private readonly Func<IReadOnlyList<String>, MoldsDynamicRegistryState> _nicReadCapture;

    /// <summary>
    /// Initializes a new instance of the <see cref="MoldsDynamicMachineRegistryTweak"/> class.
    /// </summary>
    /// <param name="metadata">The metadata.</param>
    /// <param name="keySelector">The key selector.</param>
    /// <param name="values">The values.</param>
    /// <param name="minimumTargets">The minimum targets.</param>
    /// <param name="targetSemantics">The target semantics.</param>
    /// <param name="serviceNames">The service names.</param>
    /// <param name="serviceBackend">The service backend.</param>
    /// <param name="netBtBackend">The net BT backend.</param>
    public MoldsDynamicMachineRegistryTweak(
        TweakMetadata metadata,
        Func<IReadOnlyList<String>> keySelector,
        IReadOnlyCollection<MoldsDynamicRegistryValue> values,
        Int32 minimumTargets = 1,
        MoldsDynamicRegistryTargetSemantics targetSemantics = MoldsDynamicRegistryTargetSemantics.Generic,
        IReadOnlyCollection<String>? serviceNames = null,
        IMoldsServiceRegistryBackend? serviceBackend = null,
        IMoldsNetBtRegistryBackend? netBtBackend = null,
        SysMainObservationIo? sysMainObservationIo = null)
    {
        // Rejects an id that equals the SysMain id only when case is ignored, e.g.
        // "Molds.Advanced.Disable-SysMain", so later exact comparisons cannot be bypassed by
        // casing.
        if (metadata.Id != "molds.advanced.disable-sysmain" && StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, "molds.advanced.disable-sysmain"))
        {
            throw new ArgumentException("The SysMain contract requires its exact canonical identity.", nameof(metadata));
        }

        // The same casing rule for the three USB ids: exact matches pass, and case-only variants
        // throw.
        if (metadata.Id is not UsbSelectiveId and not UsbEnhancedId and not UsbIdleD3Id && (StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, UsbSelectiveId) || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, UsbEnhancedId) || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, UsbIdleD3Id)))
        {
            throw new ArgumentException("The selected USB policy requires its exact canonical identity.", nameof(metadata));
        }

        // The same casing rule for the two storage ids.
        if (metadata.Id is not StorageEnhancedId and not StorageIdleId && (StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, StorageEnhancedId) || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, StorageIdleId)))
        {
            throw new ArgumentException("Storage power declarations require their canonical identifier.", nameof(metadata));
        }

        // A case-only variant of one of the four NIC ids fails IsDynamic but matches here and
        // throws.
        if (!MoldsGenericNicAdmission.IsDynamic(metadata.Id) && (StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, "molds.network.advanced-adapter") || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, "molds.network.disable-power-saving") || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, "molds.network.hidden-registry") || StringComparer.OrdinalIgnoreCase.Equals(metadata.Id, "molds.network.hidden-power.nic")))
        {
            throw new ArgumentException("Network adapter declarations require their canonical identifier.", nameof(metadata));
        }

        // Storage, USB and dynamic NIC ids get Diagnostic, NonReversible metadata, so the
        // catalogue shows them as read-only even though the public stages also gate them.
        Metadata = metadata.Id switch
        {
            StorageEnhancedId => metadata with
            {
                Description = "Stored storage power-management preference. Effective behavior and exact recovery are unverified; this control is read-only.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Diagnostic,
                Reversibility = Reversibility.NonReversible,
                Evidence = ["Historical stored configuration does not qualify a storage driver consumer, fresh mutation ownership or exact recovery."]
            },
            StorageIdleId => metadata with
            {
                Description = "Stored StorPort idle-management preference. Current device eligibility and exact recovery are unverified; this control is read-only.",
                Classification = TweakClassification.Experimental,
                Decision = ProductDecision.Diagnostic,
                Reversibility = Reversibility.NonReversible,
                Evidence = ["StorPort EnableIdlePowerManagement is documented at adapter hardware-key scope for LUN idle management; current topology, fresh target ownership and exact recovery are not qualified."]
            },
            _ when IsUnqualifiedUsbPower(metadata.Id) => RestrictUsbPowerMetadata(metadata),
            _ when MoldsGenericNicAdmission.IsDynamic(metadata.Id) => MoldsGenericNicAdmission.Restrict(metadata),
            _ => metadata
        };
        // These assignments run before the contract checks below, which read _values.
        _keySelector = keySelector;
        _values = values.ToArray();
        _minimumTargets = minimumTargets;
        _targetSemantics = targetSemantics;

        // Default NIC capture: each path becomes a key with a null second part, read without owned
        // applied state.
        _nicReadCapture = paths => Capture(paths.Select(path => new MoldsDynamicResolvedKey(path, null)).ToArray(), includeOwnedAppliedState: false);

        // NetBT is admitted only for the exact interface recipe: exact id, no service names or
        // backend, one target minimum, and a single NetbiosOptions DWord equal to 2.
        if (targetSemantics == MoldsDynamicRegistryTargetSemantics.NetBtInterfaces)
        {
            if (metadata.Id != "molds.network.disable-netbios.interfaces" || serviceNames != null || serviceBackend != null || minimumTargets != 1 || _values.Count != 1 || _values[0] is not { ValueName: "NetbiosOptions", Kind: RegistryValueKind.DWord, DesiredValue: Int32 desiredValue } || desiredValue != 2)
            {
                throw new ArgumentException("The NetBT contract only supports the exact interface child recipe.");
            }

            // Without an injected backend, the native one is created; the desired value 2 matches
            // the check above.
            _netBtInterfaces = new NetBtInterfaceContract(metadata.Id, netBtBackend ?? PresentMoldsNetBtRegistryBackend.CreateNative(), 2);
        }
        else if (netBtBackend != null)
        {
            // A NetBT backend given without NetBT semantics is refused instead of being ignored.
            throw new ArgumentException("A NetBT backend requires the explicit interface contract.");
        }

        if (serviceNames is not null)
        {
            // The service contract needs generic semantics, one minimum target and a single Start
            // DWord of 3 or 4.
            if (targetSemantics != MoldsDynamicRegistryTargetSemantics.Generic || minimumTargets != 1 || _values.Count != 1 || _values[0] is not { ValueName: "Start", Kind: RegistryValueKind.DWord, DesiredValue: 3 or 4 })
            {
                throw new ArgumentException("The service startup contract only supports a declared Start=3 or Start=4 recipe.");
            }

            // Convert.ToInt32 turns the boxed desired value checked above (3 or 4) into the
            // contract's start value.
            _serviceStartup = new ServiceStartupContract(metadata.Id, serviceNames, serviceBackend ?? RegistryResidueGuardedServiceBackend.CreateNative(), Convert.ToInt32(_values[0].DesiredValue));
        }
        else if (serviceBackend is not null)
        {
            // A service backend without service names is refused instead of being ignored.
            throw new ArgumentException("A service backend requires an explicit service-name selection.");
        }

        // An injected observation transport is allowed only for the exact SysMain id whose service
        // names are exactly ["SysMain"] by ordinal comparison.
        if (sysMainObservationIo != null && (metadata.Id != "molds.advanced.disable-sysmain" || serviceNames == null || !serviceNames.SequenceEqual(["SysMain"], StringComparer.Ordinal)))
        {
            throw new ArgumentException("The observation transport requires the exact SysMain declaration.", nameof(sysMainObservationIo));
        }

        // For that declaration, an injected transport wins; a custom service backend with no
        // transport leaves observation null, otherwise the native service-status probe is used.
        if (metadata.Id == "molds.advanced.disable-sysmain" && serviceNames != null && serviceNames.SequenceEqual(["SysMain"], StringComparer.Ordinal))
        {
            _sysMainObservation = sysMainObservationIo ?? (serviceBackend != null ? null : new SysMainObservationIo(WindowsServiceStatusProbe.ReadConfiguration, WindowsServiceStatusProbe.ReadObservation));
        }
    }

    /// <summary>
    /// Gets the metadata.
    /// </summary>
    public TweakMetadata Metadata
    {
        // Set once in the constructors, from the possibly restricted metadata.
        get;
    }

    /// <summary>
    /// Copy used for a service default reset: it shares the source's selector, values and NIC
    /// capture, and swaps in the reset contract; the NetBT contract and SysMain observation stay
    /// null.
    /// </summary>
    private MoldsDynamicMachineRegistryTweak(MoldsDynamicMachineRegistryTweak source, ServiceStartupContract reset)
    {
        Metadata = source.Metadata;
        _keySelector = source._keySelector;
        _values = source._values;
        _minimumTargets = source._minimumTargets;
        _targetSemantics = source._targetSemantics;
        _nicReadCapture = source._nicReadCapture;
        _serviceStartup = reset;
    }

    /// <summary>
    /// Produces a separate tweak that restores the given Windows default Start values; it is
    /// refused unless a non-reset service contract is selected.
    /// </summary>
    internal MoldsDynamicMachineRegistryTweak CreateWindowsDefaultReset(IReadOnlyList<(String Name, Int32 Value)> defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        if (_serviceStartup == null || _serviceStartup.IsWindowsDefaultReset)
        {
            throw new NotSupportedException("Only a declared service-start selection has a Windows default reset.");
        }

        // Names are keyed ordinally; ToDictionary throws on a duplicate name.
        return new MoldsDynamicMachineRegistryTweak(this, _serviceStartup.CreateWindowsDefaultReset(defaults.ToDictionary(static item => item.Name, static item => item.Value, StringComparer.Ordinal)));
    }

    /// <summary>
    /// True when whichever contract is selected was built as a Windows default reset.
    /// </summary>
    internal Boolean IsWindowsDefaultReset =>
        _serviceStartup?.IsWindowsDefaultReset == true
        || _netBtInterfaces?.IsWindowsDefaultReset == true;

    /// <summary>
    /// NetBT counterpart of the copy above: the service contract and SysMain observation stay null.
    /// </summary>
    private MoldsDynamicMachineRegistryTweak(MoldsDynamicMachineRegistryTweak source, NetBtInterfaceContract reset)
    {
        Metadata = source.Metadata;
        _keySelector = source._keySelector;
        _values = source._values;
        _minimumTargets = source._minimumTargets;
        _targetSemantics = source._targetSemantics;
        _nicReadCapture = source._nicReadCapture;
        _netBtInterfaces = reset;
    }

    /// <summary>
    /// Reads the field once, so the check and the call use the same contract instance.
    /// </summary>
    internal MoldsDynamicMachineRegistryTweak CreateNetBtWindowsDefaultReset()
    {
        var contract = _netBtInterfaces;
        if (contract is null || contract.IsWindowsDefaultReset)
        {
            throw new NotSupportedException("Only the declared NetBT interface selection has a Windows default reset.");
        }

        return new MoldsDynamicMachineRegistryTweak(this, contract.CreateWindowsDefaultReset());
    }

    /// <inheritdoc />
    public Boolean SupportsResourceMutationEvidence => _netBtInterfaces != null || _serviceStartup != null;

    /// <summary>
    /// Only the service contract validates these backups; any other selection throws instead of
    /// returning a state.
    /// </summary>
    internal MoldsDynamicRegistryState ReadValidatedServiceStartupBackup(BackupArtifact backup)
        => _serviceStartup?.ReadValidatedBackup(backup) ?? throw new InvalidOperationException("The service startup contract is not selected.");

    /// <summary>
    /// Exact ordinal id comparisons; the constructor has already rejected case-only variants.
    /// </summary>
    private Boolean UsesUnqualifiedStorageEnhanced => Metadata.Id == StorageEnhancedId;

    private Boolean UsesUnqualifiedStorageIdle => Metadata.Id == StorageIdleId;

    private Boolean UsesUnqualifiedUsbPower => IsUnqualifiedUsbPower(Metadata.Id);

    /// <summary>
    /// Also used from the constructor, before Metadata is assigned, so it takes the id as a
    /// parameter.
    /// </summary>
    private static Boolean IsUnqualifiedUsbPower(String id) => id is UsbSelectiveId or UsbEnhancedId or UsbIdleD3Id;

    /// <summary>
    /// Called only for the three USB ids; each default arm throws, so any other id cannot get USB
    /// wording.
    /// </summary>
    private static TweakMetadata RestrictUsbPowerMetadata(TweakMetadata metadata) => metadata with
    {
        Description = metadata.Id switch
        {
            UsbSelectiveId => "Stored USB-device suspend preference. Driver effect and exact recovery are unverified; this control is read-only.",
            UsbEnhancedId => "Stored USB-device enhanced power-management preference. Driver effect and exact recovery are unverified; this control is read-only.",
            UsbIdleD3Id => "Stored USB-device D3 idle preference. Driver effect and exact recovery are unverified; this control is read-only.",
            _ => throw new ArgumentException("Only the three declared USB policy identities are restricted.", nameof(metadata))
        },
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Evidence = new[]
        {
            metadata.Id switch
            {
                UsbSelectiveId => "HID/KMDF documents a SelectiveSuspendEnabled INF support field; the complete selected USB recipe, driver identity, fresh target ownership and exact recovery are not qualified.",
                UsbEnhancedId => "Historical stored USB enhanced power-management configuration does not qualify a current driver consumer, fresh target ownership or exact recovery.",
                UsbIdleD3Id => "USB driver guidance documents AllowIdleIrpInD3 for idle-IRP/D3 support; current selected topology, the requested zero effect, fresh target ownership and exact recovery are not qualified.",
                _ => throw new ArgumentException("Only the three declared USB policy identities are restricted.", nameof(metadata))
            }
        }
    };

    /// <summary>
    /// Chains to the public constructor with defaults, so no contract is selected and NIC metadata
    /// is restricted before the id check below.
    /// </summary>
    internal MoldsDynamicMachineRegistryTweak(
        TweakMetadata metadata,
        Func<IReadOnlyList<String>> keySelector,
        IReadOnlyCollection<MoldsDynamicRegistryValue> values,
        Func<IReadOnlyList<String>, MoldsDynamicRegistryState> nicReadCapture)
        : this(metadata, keySelector, values)
    {
        // The id must be one of the dynamic NIC ids; the replaced capture is never installed for
        // anything else.
        if (!MoldsGenericNicAdmission.IsDynamic(metadata.Id))
        {
            throw new ArgumentException("The read-only seam is limited to the four declared dynamic NIC identities.", nameof(metadata));
        }

        // A null seam throws here, so the default capture assigned by the chained constructor is
        // never silently kept.
        _nicReadCapture = nicReadCapture ?? throw new ArgumentNullException(nameof(nicReadCapture));
    }

    /// <summary>
    /// Describes the mutation targets.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <returns>A value representing the describe mutation targets result.</returns>
    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context)
    {
        // Restricted recipes throw, since they have no mutation targets to declare.
        if (UsesUnqualifiedStorageEnhanced) throw new InvalidOperationException(StorageEnhancedLimitation);
        if (UsesUnqualifiedStorageIdle) throw new InvalidOperationException(StorageIdleLimitation);
        if (UsesUnqualifiedUsbPower) throw new InvalidOperationException(UsbPowerLimitation);
        if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id)) throw new InvalidOperationException("Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        // A contract describes its own targets, bypassing key resolution.
        if (_netBtInterfaces != null) return _netBtInterfaces.DescribeTargets();
        if (_serviceStartup != null) return _serviceStartup.DescribeTargets();
        // A non-authoritative resolution throws with its reason instead of returning a partial
        // target list.
        var resolution = ResolveTargets();
        if (!resolution.IsAuthoritative)
        {
            throw new InvalidOperationException(resolution.FailureReason);
        }

        // Every resolved key is paired with every declared value and the pairs are deduplicated by
        // identity, e.g. 3 keys times 2 values give 6 HKLM targets.
        return resolution.Keys
            .SelectMany(key => _values.Select(value => MutationTarget.RegistryValue("HKLM", key.KeyPath, value.ValueName)))
            .DistinctBy(target => target.Identity)
            .ToArray();
    }

    /// <summary>
    /// Determines whether the requested state is detected asynchronously.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A value task representing the detect async result.</returns>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        // Detection reports restricted recipes as Blocked instead of throwing, unlike the mutating
        // stages.
        if (UsesUnqualifiedStorageEnhanced) return ValueTask.FromResult(TweakDetection.Blocked(StorageEnhancedLimitation));
        if (UsesUnqualifiedStorageIdle) return ValueTask.FromResult(TweakDetection.Blocked(StorageIdleLimitation));
        if (UsesUnqualifiedUsbPower) return ValueTask.FromResult(TweakDetection.Blocked(UsbPowerLimitation));
        // The details observation runs only for SysMain when the context property is exactly
        // "true"; it comes before the HDD check, so it works on any disk type.
        if (Metadata.Id == "molds.advanced.disable-sysmain" && context.Properties.TryGetValue("molds.sysmain-details-observation", out var observationValue) && observationValue == "true")
        {
            return ValueTask.FromResult(_sysMainObservation is null ? TweakDetection.Blocked("The exact SysMain observation selection is unavailable.") : SysMainServiceObservation.Read(_sysMainObservation, cancellationToken));
        }

        // NIC recipes only read the historical state, through DetectUnqualifiedNic.
        if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id))
        {
            return ValueTask.FromResult(DetectUnqualifiedNic(cancellationToken));
        }

        if (_netBtInterfaces is not null) return ValueTask.FromResult(_netBtInterfaces.Detect(context, cancellationToken));
        // The HDD check follows the NetBT branch and precedes the service contract, so SysMain on
        // a hard disk is reported NotApplicable without reading the service.
        if (Metadata.Id == "molds.advanced.disable-sysmain" && SysMainServiceObservation.HddReason(context.System) is { } hddReason)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(hddReason));
        }

        if (_serviceStartup is not null) return ValueTask.FromResult(_serviceStartup.Detect(context, cancellationToken));

        // Only the generic path checks cancellation here; contracts receive the token themselves.
        cancellationToken.ThrowIfCancellationRequested();

        var resolution = ResolveTargets();
        if (!resolution.IsAuthoritative)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(resolution.FailureReason));
        }

        // E.g. with a minimum of 1 and no resolved keys, detection is NotApplicable, and its
        // wording depends on NVIDIA semantics.
        if (resolution.Keys.Count < _minimumTargets)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(UsesNvidiaAdapterTargets
                ? "No authoritative NVIDIA display-driver target was detected on this system."
                : "No compatible audited device targets were detected on this system."));
        }

        MoldsDynamicRegistryState state;

        // Expected Registry errors become Blocked; any other exception propagates to the caller.
        try
        {
            state = Capture(resolution.Keys, includeOwnedAppliedState: false);
        }
        catch (Exception exception) when (IsExpectedRegistryFailure(exception))
        {
            return ValueTask.FromResult(TweakDetection.Blocked($"Dynamic Registry state could not be read authoritatively: {exception.Message}"));
        }

        // Compliant only when every captured key already holds the desired state; the fingerprint
        // is returned so later stages can compare targets.
        var desiredCount = CountDesiredTargets(state);
        if (desiredCount == state.Keys.Count)
        {
            return ValueTask.FromResult(TweakDetection.AlreadyCompliant($"{Metadata.Name} is already enabled on {resolution.Keys.Count} target(s).", resolution.StateFingerprint));
        }

        // E.g. NVIDIA with 2 of 3 desired reports "partially enabled on 2/3"; with none desired,
        // or for generic targets, it reports updating all 3.
        return ValueTask.FromResult(TweakDetection.Applicable(
            UsesNvidiaAdapterTargets && desiredCount > 0
                ? $"{Metadata.Name} is partially enabled on {desiredCount}/{state.Keys.Count} authoritative NVIDIA target(s)."
                : $"{Metadata.Name} will update {resolution.Keys.Count} detected target(s).",
            resolution.StateFingerprint));
    }

    /// <summary>
    /// Captures the backup asynchronously.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="detection">The detection.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A value task representing the capture backup async result.</returns>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Mutating stages throw for restricted recipes so no backup is produced for them.
        if (UsesUnqualifiedStorageEnhanced) throw new InvalidOperationException(StorageEnhancedLimitation);
        if (UsesUnqualifiedStorageIdle) throw new InvalidOperationException(StorageIdleLimitation);
        if (UsesUnqualifiedUsbPower) throw new InvalidOperationException(UsbPowerLimitation);
        if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id)) throw new InvalidOperationException("Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.");
        if (_netBtInterfaces != null) return ValueTask.FromResult(_netBtInterfaces.Backup(context, detection, cancellationToken));
        if (_serviceStartup != null) return ValueTask.FromResult(_serviceStartup.Backup(context, detection, cancellationToken));
        cancellationToken.ThrowIfCancellationRequested();

        // Targets are resolved again instead of reusing the detection's list.
        var resolution = ResolveTargets();
        if (!resolution.IsAuthoritative)
        {
            throw new InvalidOperationException(resolution.FailureReason);
        }

        if (resolution.Keys.Count < _minimumTargets)
        {
            throw new InvalidOperationException("Compatible device targets disappeared before backup.");
        }

        // Backup stops if the current targets differ from the ones detection saw, giving the
        // mismatch as the reason.
        if (!TargetsMatchDetection(detection, resolution, out var targetMismatch))
        {
            throw new InvalidOperationException(targetMismatch);
        }

        // Owned applied state is captured only for NVIDIA targets, matching the schema 2 metadata
        // below.
        var state = Capture(resolution.Keys, UsesNvidiaAdapterTargets);
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = UsesNvidiaAdapterTargets ? NvidiaBackupSchemaVersion : GenericBackupSchemaVersion,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(state),
            Metadata = new Dictionary<String, String>(StringComparer.Ordinal)
            {
                ["dynamicSchema"] = UsesNvidiaAdapterTargets ? NvidiaBackupSchemaVersion.ToString() : GenericBackupSchemaVersion.ToString(),
                ["dynamicTargets"] = resolution.Keys.Count.ToString(),
                ["dynamicTargetSemantics"] = UsesNvidiaAdapterTargets ? "nvidia-display-adapter" : "generic",
                ["restore"] = UsesNvidiaAdapterTargets ? "exact-per-nvidia-adapter-with-fingerprint-and-owned-applied-state" : "exact-per-device"
            }
        });
    }

    /// <summary>
    /// Applies the async.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="detection">The detection.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A value task representing the apply async result.</returns>
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        // Apply turns every guard into a Blocked result; only Registry write errors below give
        // Fail.
        if (UsesUnqualifiedStorageEnhanced) return ValueTask.FromResult(OperationResult.Blocked(StorageEnhancedLimitation));
        if (UsesUnqualifiedStorageIdle) return ValueTask.FromResult(OperationResult.Blocked(StorageIdleLimitation));
        if (UsesUnqualifiedUsbPower) return ValueTask.FromResult(OperationResult.Blocked(UsbPowerLimitation));
        if (MoldsGenericNicAdmission.IsDynamic(Metadata.Id)) return ValueTask.FromResult(OperationResult.Blocked("Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted."));
        // Contracts return their own task, which may complete asynchronously.
        if (_netBtInterfaces != null) return _netBtInterfaces.ApplyAsync(context, detection, cancellationToken);
        if (_serviceStartup != null) return _serviceStartup.ApplyAsync(context, detection, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var resolution = ResolveTargets();
        if (!resolution.IsAuthoritative)
        {
            return ValueTask.FromResult(OperationResult.Blocked(resolution.FailureReason));
        }

        // Targets may disappear between detection and apply; the change stops before any write.
        if (resolution.Keys.Count < _minimumTargets)
        {
            return ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation. Compatible targets are no longer present."));
        }

        // The same target comparison as the backup, so apply writes only to the keys that were
        // backed up.
        if (!TargetsMatchDetection(detection, resolution, out var targetMismatch))
        {
            return ValueTask.FromResult(OperationResult.Blocked(targetMismatch));
        }

        try
        {
            // NVIDIA targets take the path that receives the cancellation token; the generic path
            // does not take one.
            if (UsesNvidiaAdapterTargets)
            {
                ApplyNvidiaTargets(resolution.Keys, cancellationToken);
            }
            else
            {
                ApplyGenericTargets(resolution.Keys);
            }
            return ValueTask.FromResult(OperationResult.Ok($"{Metadata.Name} was applied to {resolution.Keys.Count} target(s)."));
        }
        catch (Exception exception) when (IsExpectedRegistryFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail($"The dynamic Registry change failed: {exception.Message}"));
        }
    }

    /// <summary>
    /// True for either contract, the same condition as SupportsResourceMutationEvidence.
    /// </summary>
    internal Boolean SupportsSkippedCompositeApplyVerification => _netBtInterfaces != null || _serviceStartup != null;
}
