using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Backup, apply and verify of the bundle, plus the declarations and value helpers the other
/// pieces share.
/// </summary>
internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// The nineteen machine verb keys of the Print contract; each receives an empty
    /// ProgrammaticAccessOnly marker.
    /// </summary>
    internal static IReadOnlyList<string> HidePrintPaths { get; } =
    [
        @"SOFTWARE\Classes\SystemFileAssociations\image\shell\print",
        @"SOFTWARE\Classes\batfile\shell\print",
        @"SOFTWARE\Classes\cmdfile\shell\print",
        @"SOFTWARE\Classes\docxfile\shell\print",
        @"SOFTWARE\Classes\fonfile\shell\print",
        @"SOFTWARE\Classes\htmlfile\shell\print",
        @"SOFTWARE\Classes\inffile\shell\print",
        @"SOFTWARE\Classes\inifile\shell\print",
        @"SOFTWARE\Classes\JSEFile\Shell\Print",
        @"SOFTWARE\Classes\otffile\shell\print",
        @"SOFTWARE\Classes\pfmfile\shell\print",
        @"SOFTWARE\Classes\regfile\shell\print",
        @"SOFTWARE\Classes\rtffile\shell\print",
        @"SOFTWARE\Classes\ttcfile\shell\print",
        @"SOFTWARE\Classes\ttffile\shell\print",
        @"SOFTWARE\Classes\txtfile\shell\print",
        @"SOFTWARE\Classes\VBEFile\Shell\Print",
        @"SOFTWARE\Classes\VBSFile\Shell\Print",
        @"SOFTWARE\Classes\WSFFile\Shell\Print",
    ];

    /// <summary>
    /// Every reviewed declaration, keyed case-insensitively to its canonical spelling.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CanonicalContractIds = new[]
    {
        PowerThrottlingId, SettingsOnlineTipsId, SmartScreenId, TcpHeuristicsId, DeepIoId, AfdId, NdisTuningId,
        DiagnosticDataId, NvmeIdleId, TimerCoalescingId, FastDesktopSwitchId, HideGalleryId, HideHomeId,
        QuickAccessId, HideNetworkId, DriverWindowsUpdateId, SleepStudyId, BackgroundAppsId, FastStartupId,
        MaintenanceId, CeipId, OnlineTipsId, RotatingLockId, MachineLocationId, MachineAppDiagnosticsId,
        MachineNotificationAccessId, PreemptionsId, DriverLoggingId, FaultTolerantHeapId, HvciId, AslrId, CfgId,
        SehopId, HagsId, ActivityPoliciesId, HidePrintId,
        "molds.advanced.disable-page-combining.registry", "molds.network.hidden-power.ndis",
        "molds.appearance.dark-mode", "molds.appearance.disable-notification-center",
        "molds.advanced.process-scheduling",
    }.ToDictionary(id => id, id => id, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the id names one of the reviewed declarations above, in any casing.</summary>
    internal static bool IsReviewedDeclaration(string id) => CanonicalContractIds.ContainsKey(id);

    /// <summary>
    /// A bundle that only reads and restores historical receipts through the supplied delegates.
    /// It never opens the Registry itself.
    /// </summary>
    public MoldsRegistryBundleTweak(
        TweakMetadata metadata,
        IReadOnlyCollection<MoldsRegistryTarget> targets,
        Func<MoldsRegistryBundleState> capture,
        Action<MoldsRegistryBundleState> restore)
        : this(metadata, targets)
    {
        _legacyRollbackCapture = capture ?? throw new ArgumentNullException(nameof(capture));
        _legacyRollbackRestore = restore ?? throw new ArgumentNullException(nameof(restore));
        _legacyCallbacksOnly = true;
    }

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
        _targets
            .Select(target => MutationTarget.RegistryValue(
                target.Hive == MoldsRegistryHive.CurrentUser ? "HKCU" : "HKLM", target.KeyPath, target.ValueName))
            .DistinctBy(target => target.Identity)
            .ToArray();

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // A stale preparation never survives a new capture.
        _prepared = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (_nativePrintUnqualified) throw new InvalidOperationException(PrintNativeLimitation);
        if (ReadOnlyLimitation() is { } limitation) throw new InvalidOperationException(limitation);
        if (_unsupportedReasonProvider?.Invoke(context) is { } reason && !string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException(reason);

        if (_exactIo is null)
        {
            var state = _legacyRollbackCapture();
            // The backup must hold the state detection classified.
            if (LegacyConfigurationFingerprint(state) != detection.StateFingerprint)
                throw new InvalidOperationException("The selected Registry state changed after detection.");
            return ValueTask.FromResult(new BackupArtifact
            {
                TweakId = Metadata.Id,
                SchemaVersion = 1,
                CapturedAtUtc = DateTimeOffset.UtcNow,
                PayloadJson = JsonSerializer.Serialize(state),
                Metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["restore"] = "exact-selected-values" }
            });
        }

        // The context brackets the state read, and the pair must hash to the detection
        // fingerprint, so the original is bound to what detection saw in the same account/view.
        var registryContext = ReadExactContext();
        var original = ReadExactState(registryContext);
        if (ReadExactContext() != registryContext)
            throw new InvalidDataException("The Registry context changed during backup acquisition.");
        var fingerprint = Fingerprint(original, registryContext);
        if (string.IsNullOrEmpty(detection.StateFingerprint) || fingerprint != detection.StateFingerprint)
            throw new InvalidOperationException("The selected Registry state or context changed after detection.");
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            // The activity pair receipts are schema 2; schema 1 pair receipts are historical.
            SchemaVersion = IsActivityPoliciesContract ? 2 : 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(original),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["registry-context"] = registryContext,
                ["restore"] = "exact-contextual-selected-values"
            }
        };
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = new PreparedState(context.TransactionId, fingerprint, registryContext, original);
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_nativePrintUnqualified) return ValueTask.FromResult(OperationResult.Blocked(PrintNativeLimitation));
        if (ReadOnlyLimitation() is { } limitation) return ValueTask.FromResult(OperationResult.Blocked(limitation));
        if (_exactIo is not null) return ValueTask.FromResult(ApplyExact(context, detection, cancellationToken));

        cancellationToken.ThrowIfCancellationRequested();
        if (_unsupportedReasonProvider?.Invoke(context) is { } reason && !string.IsNullOrWhiteSpace(reason))
            return ValueTask.FromResult(OperationResult.Blocked(reason));
        try
        {
            // Nothing is written when the state differs from the one detection classified.
            if (LegacyConfigurationFingerprint(Capture()) != detection.StateFingerprint)
                return ValueTask.FromResult(OperationResult.Blocked("The selected Registry state changed after detection; no change was requested."));
            ApplyDesired();
            return ValueTask.FromResult(OperationResult.Ok($"{Metadata.Name} was requested; verification is required."));
        }
        catch (Exception exception) when (IsExpectedRegistryFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The selected Registry change failed: " + exception.Message));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        if (_nativePrintUnqualified) return ValueTask.FromResult(OperationResult.Blocked(PrintNativeLimitation));
        if (ReadOnlyLimitation() is { } limitation) return ValueTask.FromResult(OperationResult.Blocked(limitation));
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (_exactIo is null)
            {
                return ValueTask.FromResult(IsDesired(Capture())
                    ? OperationResult.Ok("Every selected Registry value was read back with its requested data.")
                    : OperationResult.Fail("At least one selected Registry value does not hold its requested data."));
            }

            // Verification reads under the context the apply was prepared in, when there is one.
            var registryContext = ReadExactContext();
            if (_prepared is { } prepared && prepared.RegistryContext != registryContext)
                return ValueTask.FromResult(OperationResult.Fail("The Registry context differs from the prepared apply context."));
            var state = ReadExactState(registryContext);
            var desired = IsDesired(state) && ReadExactContext() == registryContext;
            return ValueTask.FromResult(desired
                ? OperationResult.Ok("The selected configuration was read back in the acquired context; effective behavior is separate.")
                : OperationResult.Fail("The selected configuration was not read back in the acquired context."));
        }
        catch (Exception exception) when (IsExpectedRegistryFailure(exception) || (_exactIo is not null && IsContractFailure(exception)))
        {
            return ValueTask.FromResult(OperationResult.Fail("Verification could not read the selected Registry state (" + exception.GetType().Name + ")."));
        }
    }

    /// <summary>
    /// The limitation of a read-only historical recipe, or null for a recipe that may change the
    /// Registry. The list is the same as the read-only branches of detection and rollback.
    /// </summary>
    private string? ReadOnlyLimitation() => Metadata.Id switch
    {
        "molds.advanced.disable-page-combining.registry" => "The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored.",
        "molds.network.hidden-power.ndis" => MoldsGenericNicAdmission.Limitation,
        AfdId => AfdLimitation,
        DeepIoId => DeepIoLimitation,
        TcpHeuristicsId => TcpHeuristicsLimitation,
        NdisTuningId => NdisTuningLimitation,
        NvmeIdleId => NvmeIdleLimitation,
        DiagnosticDataId => DiagnosticDataLimitation,
        TimerCoalescingId => TimerCoalescingLimitation,
        HideNetworkId => HideNetworkLimitation,
        HideGalleryId => HideGalleryLimitation,
        HideHomeId => HideHomeLimitation,
        FastDesktopSwitchId => FastDesktopSwitchLimitation,
        DriverWindowsUpdateId => DriverWindowsUpdateLimitation,
        SleepStudyId => SleepStudyLimitation,
        BackgroundAppsId => BackgroundAppsLimitation,
        FastStartupId => FastStartupLimitation,
        MaintenanceId => MaintenanceLimitation,
        CeipId => CeipLimitation,
        OnlineTipsId => OnlineTipsLimitation,
        RotatingLockId => RotatingLockLimitation,
        MachineLocationId or MachineAppDiagnosticsId or MachineNotificationAccessId => MachineConsentLimitation,
        PreemptionsId => PreemptionsLimitation,
        DriverLoggingId => DriverLoggingLimitation,
        CfgId => CfgLimitation,
        SehopId => SehopLimitation,
        AslrId => AslrLimitation,
        FaultTolerantHeapId => FaultTolerantHeapLimitation,
        HvciId => HvciLimitation,
        QuickAccessId => QuickAccessLimitation,
        HagsId => HagsLimitation,
        _ => null
    };

    /// <summary>
    /// Throws unless the snapshot is complete: an absent value carries no kind or data, a present
    /// one carries a supported kind and exactly the data field of that kind.
    /// </summary>
    internal static void ValidateMaterial(RegistryValueSnapshot snapshot)
    {
        if (snapshot is null) throw new InvalidDataException("A Registry value snapshot is missing.");
        ExactRegistryValueStore.ValidateSnapshot(snapshot);
    }

    /// <summary>
    /// Presence, kind and data must all be equal; multi-strings compare element by element,
    /// ordinally.
    /// </summary>
    private static bool SnapshotsEqual(RegistryValueSnapshot left, RegistryValueSnapshot right)
    {
        if (left.Existed != right.Existed || left.Kind != right.Kind) return false;
        if (left.Value is null || right.Value is null) return left.Value is null && right.Value is null;
        var a = left.Value;
        var b = right.Value;
        return string.Equals(a.StringValue, b.StringValue, StringComparison.Ordinal)
            && a.DWordValue == b.DWordValue
            && a.QWordValue == b.QWordValue
            && string.Equals(a.BinaryBase64, b.BinaryBase64, StringComparison.Ordinal)
            && (a.MultiStringValue is null
                ? b.MultiStringValue is null
                : b.MultiStringValue is not null && a.MultiStringValue.SequenceEqual(b.MultiStringValue, StringComparer.Ordinal));
    }

    /// <summary>
    /// Every key of the expected state must be present in the current one with the same presence,
    /// and every expected value must be equal; the key and value sets must have the same size.
    /// </summary>
    private static bool Matches(MoldsRegistryBundleState current, MoldsRegistryBundleState expected)
    {
        if (current.Keys.Count != expected.Keys.Count) return false;
        foreach (var key in expected.Keys)
        {
            var candidate = current.Keys.FirstOrDefault(item =>
                MoldsRegistryKeyIdentityComparer.Instance.Equals((item.Hive, item.KeyPath), (key.Hive, key.KeyPath)));
            if (candidate is null || candidate.KeyExisted != key.KeyExisted || candidate.Values.Count != key.Values.Count)
                return false;
            foreach (var value in key.Values)
            {
                var observed = candidate.Values.FirstOrDefault(item =>
                    string.Equals(item.ValueName, value.ValueName, StringComparison.OrdinalIgnoreCase));
                if (observed is null || !SnapshotsEqual(observed.Snapshot, value.Snapshot)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The data the target writes, in the CLR type the Registry API expects for its kind. A DWORD
    /// or QWORD given as an unsigned number keeps its bit pattern.
    /// </summary>
    private static object NormalizeDesiredValue(MoldsRegistryTarget target) => target.Kind switch
    {
        RegistryValueKind.DWord => target.DesiredValue switch
        {
            int value => value,
            uint value => unchecked((int)value),
            _ => Convert.ToInt32(target.DesiredValue, System.Globalization.CultureInfo.InvariantCulture)
        },
        RegistryValueKind.QWord => target.DesiredValue switch
        {
            long value => value,
            ulong value => unchecked((long)value),
            _ => Convert.ToInt64(target.DesiredValue, System.Globalization.CultureInfo.InvariantCulture)
        },
        RegistryValueKind.String or RegistryValueKind.ExpandString =>
            Convert.ToString(target.DesiredValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        RegistryValueKind.MultiString when target.DesiredValue is string[] items => items,
        RegistryValueKind.Binary or RegistryValueKind.None when target.DesiredValue is byte[] bytes => bytes,
        _ => throw new NotSupportedException($"Registry value kind '{target.Kind}' is unsupported.")
    };

    /// <summary>
    /// The root key and relative path of a hive-qualified key in the process's own view.
    /// </summary>
    private static (RegistryKey Root, string RelativePath) Resolve(MoldsRegistryHive hive, string path) => hive switch
    {
        MoldsRegistryHive.CurrentUser => (Microsoft.Win32.Registry.CurrentUser, path),
        MoldsRegistryHive.LocalMachine => (Microsoft.Win32.Registry.LocalMachine, path),
        _ => throw new InvalidDataException("The selected hive is unsupported.")
    };

    /// <summary>
    /// An existing key with no values and no subkeys. A missing key is not reported as empty.
    /// </summary>
    private static bool IsKeyEmpty(RegistryKey root, string relativePath)
    {
        using var key = root.OpenSubKey(relativePath, writable: false);
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }

    private static bool IsExpectedRegistryFailure(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException or IOException or
            InvalidOperationException;

    /// <summary>
    /// Uppercase hex SHA-256 of the serialized captured values; it depends only on the values, not
    /// on any context.
    /// </summary>
    private static string LegacyConfigurationFingerprint(MoldsRegistryBundleState state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state))));

    /// <summary>
    /// The preparation one backup gives the exact apply: its transaction, detection fingerprint,
    /// acquired context and original. ApplyStarted and ApplyConsumed make it single-use.
    /// </summary>
    private sealed class PreparedState(Guid transactionId, string fingerprint, string registryContext, MoldsRegistryBundleState original)
    {
        public Guid TransactionId { get; } = transactionId;
        public string Fingerprint { get; } = fingerprint;
        public string RegistryContext { get; } = registryContext;
        public MoldsRegistryBundleState Original { get; } = original;
        public bool ApplyStarted { get; set; }
        public bool ApplyConsumed { get; set; }
    }

    /// <summary>
    /// The account and view a contextual appearance state was acquired in.
    /// </summary>
    private sealed record AppearanceContext(
        int Version,
        string MachineName,
        string WindowsVersion,
        string ProcessArchitecture,
        string RegistryView,
        int SessionId,
        string InteractiveSid,
        string ExecutionSid);
}
