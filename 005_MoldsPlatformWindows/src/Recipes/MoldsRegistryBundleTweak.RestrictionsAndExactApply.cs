/*
 * Turns stored registry-bundle tweak metadata into diagnostic, unqualified entries, reads recovery
 * material without writing it, checks that selected contracts declare exactly their expected
 * targets and context, and runs the guarded exact apply. Each Restrict*Metadata helper copies a
 * TweakMetadata record with `with`, forces a Diagnostic decision and replaces classification,
 * reversibility and evidence, and most also replace the description.
 * ObserveUnqualifiedRegistryRecovery reads recovery state twice and reports Blocked or Fail, never
 * Ok. ApplyExact uses the shared _prepared backup: it needs a matching transaction and
 * fingerprint, rereads context and state through ReadExactContext and ReadExactState, and only
 * then asks _exactIo to write.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

internal sealed partial class MoldsRegistryBundleTweak : ITweak, IMutationTargetSource
{
    /// <summary>
    /// Builds read-only diagnostic metadata for the three machine consent-store identities; fields
    /// not named in the `with` block, such as Id, carry over from the input record.
    /// </summary>
    private static TweakMetadata RestrictMachineConsentMetadata(TweakMetadata metadata)
    {
        // The description is chosen by Id, and any Id other than the three machine consent
        // constants throws ArgumentException naming the metadata parameter, so this helper must
        // only be used for those three entries.
        var target = metadata with
        {
            Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
            Decision = ProductDecision.Diagnostic,
            Reversibility = Reversibility.Simple,
            Description = metadata.Id switch
            {
                MachineLocationId => "Stored machine location consent request. Effective app access and exact recovery are unverified; this control is read-only.",
                MachineAppDiagnosticsId => "Stored machine app-diagnostics consent request. Effective access to other apps' information and exact recovery are unverified; this control is read-only.",
                MachineNotificationAccessId => "Stored machine notification-listener consent request. Effective access and exact recovery are unverified; this is read-only and separate from notification banners.",
                _ => throw new ArgumentException("The machine-consent identity is not selected.", nameof(metadata))
            },
            Evidence =
            [
                "Historical selected REG_SZ Value Deny was observed; OFF deleted the value instead of establishing contextual original restoration.",
                "Effective app access, supported consumer and policy precedence are not qualified; user settings, app-scoped permission APIs and public AppPrivacy policies are distinct mechanisms.",
                metadata.Id == MachineLocationId
                    ? "Microsoft documents device ConsentStore Allow in location configuration; this does not qualify generic Deny or its support scope."
                    : "Documented app-scoped consent APIs establish permission and caller boundaries, not the selected machine Registry binding or support scope.",
                "Fresh mutation ownership and exact contextual recovery are not qualified; selected historical material remains readable without restore writes."
            ]
        };
        return target;
    }

    /// <summary>
    /// Unlike most helpers here, this one sets only the Experimental flag, without
    /// VersionSensitive, and replaces the evidence outright instead of filtering what was already
    /// there.
    /// </summary>
    private static TweakMetadata RestrictPreemptionsMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = PreemptionsDescription,
        Evidence =
        [
            "Nine stored requests were observed historically; OFF removed the values rather than qualifying restoration of arbitrary originals.",
            "WDDM preemption capabilities and CUDA compute preemption have distinct documented semantics; they do not qualify this Windows Registry recipe or a universal latency benefit.",
            "Current driver consumption, pinned context, fresh attempt ownership and exact recovery remain unqualified; historical typed material stays readable without restore writes."
        ]
    };
    /// <summary>
    /// Marks the Memory Integrity entry Experimental and VersionSensitive; the incoming evidence is
    /// dropped and replaced by exactly these three statements.
    /// </summary>
    private static TweakMetadata RestrictHvciMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = HvciDescription,
        Evidence =
        [
            "Memory Integrity configuration and runtime protection are separate; policy, lock, edition, hardware and workload matter.",
            "Historical two-value reference recipe retained; MAT requirements are not an HVCI-off state or a proven binding for this private policy value.",
            "Fresh context, partial-attempt ownership and exact recovery are unqualified; no mutation is admitted and typed history remains readable without setters."
        ]
    };
    /// <summary>
    /// The CFG, SEHOP and ASLR helpers share the same classification and two of the same evidence
    /// sentences, so an edit to the shared wording should be made in all three.
    /// </summary>
    private static TweakMetadata RestrictCfgMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = CfgDescription,
        Evidence =
        [
            "Historical CFG recipe retained as stored material, not proof of effective Windows protection.",
            "Documented application mitigation controls have separate image, architecture, policy and compatibility requirements.",
            "Current consumer, context, partial-attempt ownership and exact recovery remain unqualified; historical typed material stays readable without restore writes.",
            "https://learn.microsoft.com/en-us/defender-endpoint/exploit-protection-reference"
        ]
    };
    private static TweakMetadata RestrictSehopMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = SehopDescription,
        Evidence =
        [
            "Historical SEHOP recipe retained as stored material, not proof of effective Windows protection.",
            "Documented application mitigation controls have separate image, architecture, policy and compatibility requirements.",
            "Current consumer, context, partial-attempt ownership and exact recovery remain unqualified; historical typed material stays readable without restore writes.",
            "https://learn.microsoft.com/en-us/defender-endpoint/exploit-protection-reference"
        ]
    };
    /// <summary>
    /// Evidence states that the stored MoveImages value is a legacy request only, so the metadata
    /// never presents it as turning ASLR off.
    /// </summary>
    private static TweakMetadata RestrictAslrMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = AslrDescription,
        Evidence =
        [
            "Historical MoveImages DWORD0 is a stored legacy request, not proof that all ASLR is disabled.",
            "Documented image relocation, allocation randomization and entropy mitigations have distinct system/application semantics and compatibility effects.",
            "Current consumer, pinned context, fresh attempt ownership and exact recovery remain unqualified; typed historical material stays readable without restore writes.",
            "https://learn.microsoft.com/en-us/defender-endpoint/exploit-protection-reference"
        ]
    };
    /// <summary>
    /// Marks the fault-tolerant-heap entry as version-sensitive, because its evidence is tied to
    /// older Windows behaviour.
    /// </summary>
    private static TweakMetadata RestrictFaultTolerantHeapMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = FaultTolerantHeapDescription,
        Evidence =
        [
            "Microsoft Windows 7 FTH developer/tester override documents a restart before future application activations stop; Windows 11 effects remain unqualified.",
            "Stored compatibility preference, effective application behavior and acquired-original recovery are separate questions; modern WDI policy and tracked-application reset are distinct mechanisms.",
            "Pinned context, fresh attempt ownership and exact recovery remain unqualified; typed historical material stays readable without restore writes."
        ]
    };
    /// <summary>
    /// Like the preemption helper, this sets only Experimental and replaces the evidence with three
    /// fixed statements.
    /// </summary>
    private static TweakMetadata RestrictDriverLoggingMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = DriverLoggingDescription,
        Evidence =
        [
            "Four stored requests were observed historically; an OFF recipe deleting values is not restoration of arbitrary originals.",
            "NVIDIA diagnostic reports aid fault investigation; current consumption of these private Windows values, diagnostic loss and any performance benefit are unqualified.",
            "Pinned context, fresh attempt ownership and exact recovery remain unqualified; typed historical material stays readable without restore writes."
        ]
    };

    /// <summary>
    /// Covers a pair of values; the evidence states that the original two-value material can be
    /// read but is never written back.
    /// </summary>
    private static TweakMetadata RestrictRotatingLockMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = RotatingLockDescription,
        Evidence =
        [
            "The selected private ContentDeliveryManager pair was observed historically; current consumers, account context and visible Spotlight or overlay effects remain unqualified.",
            "Windows personalization choices and public CloudContent policies are separate documented mechanisms, not proof of these two private preference encodings or their defaults.",
            "Fresh mutation ownership and partial exact contextual recovery are not qualified; original two-value material remains readable without restore writes."
        ]
    };
    /// <summary>
    /// One of only two helpers that set SafeAndDocumented, yet the decision is still Diagnostic, so
    /// the classification does not make the bundle applicable.
    /// </summary>
    private static TweakMetadata RestrictDriverWindowsUpdateMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = DriverWindowsUpdateDescription,
        Evidence =
        [
            "The five selected stored Registry values were observed; current bundle applicability, effective driver behavior and exact contextual recovery are not qualified.",
            "The documented quality-update driver policy excludes a narrower package class and remains a separate supported-policy research opportunity.",
            "Device metadata, device driver search and quality-update driver packages have distinct consumers; the historical bundle is available for read-only research."
        ]
    };
    /// <summary>
    /// Replaces the evidence with three fixed statements separating per-timer tolerance APIs from
    /// this global stored preference.
    /// </summary>
    private static TweakMetadata RestrictTimerCoalescingMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = TimerCoalescingDescription,
        Evidence =
        [
            "Public timer-tolerance APIs apply to owned timer objects and do not qualify this stored global Registry preference.",
            "The current Windows consumer, supported build and effective timer behavior are unverified.",
            "Current fresh mutation ownership and exact contextual recovery are not qualified."
        ]
    };
    /// <summary>
    /// Version-sensitive diagnostic entry; the evidence keeps the documented power-plan settings
    /// apart from this Registry value.
    /// </summary>
    private static TweakMetadata RestrictNvmeIdleMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = NvmeIdleDescription,
        Evidence =
        [
            "Selected stored Registry preference was observed; the current NVMe-driver consumer and accepted encoding are not qualified.",
            "Documented NVMe power-plan settings are distinct from this global Registry value; effective idle behavior and workload benefit are unverified.",
            "Current fresh mutation ownership and exact contextual recovery are not qualified."
        ]
    };
    /// <summary>
    /// Unlike the replacing helpers, this keeps the incoming evidence, removes two exact entries by
    /// ordinal comparison (any case or spacing difference keeps them), and appends one statement,
    /// so the result grows by one if neither entry was there.
    /// </summary>
    private static TweakMetadata RestrictTcpHeuristicsMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = "Stored TCP Registry configuration; effective TCP behavior and exact recovery are unverified.",
        Evidence = metadata.Evidence
            .Where(item => !string.Equals(item, "MOLDS exact-state restore", StringComparison.Ordinal)
                && !string.Equals(item, "Reference 2026.714.3.0 controlled before/after audit", StringComparison.Ordinal))
            .Append("Observed Registry configuration; effective TCP mechanism, Windows applicability and contextual recovery are not qualified.")
            .ToArray()
    };
    /// <summary>
    /// Same filter as the TCP helper, but appends two statements; for example, input evidence of
    /// three items that includes both filtered entries comes out as one kept item plus the two new
    /// ones.
    /// </summary>
    private static TweakMetadata RestrictNdisTuningMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = NdisTuningDescription,
        Evidence = metadata.Evidence
            .Where(item => !string.Equals(item, "MOLDS exact-state restore", StringComparison.Ordinal)
                && !string.Equals(item, "Reference 2026.714.3.0 controlled before/after audit", StringComparison.Ordinal))
            .Append("TrackNblOwner is documented NBL diagnostic tracking configuration; reduced diagnostic visibility is a tradeoff, not a measured performance gain.")
            .Append("The other five selected NDIS values, current Windows applicability and exact contextual recovery remain unqualified.")
            .ToArray()
    };
    /// <summary>
    /// Same two-entry filter as the TCP and NDIS helpers, followed by one appended AFD statement.
    /// </summary>
    private static TweakMetadata RestrictAfdMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = AfdDescription,
        Evidence = metadata.Evidence
            .Where(item => !string.Equals(item, "MOLDS exact-state restore", StringComparison.Ordinal)
                && !string.Equals(item, "Reference 2026.714.3.0 controlled before/after audit", StringComparison.Ordinal))
            .Append("Selected AFD Registry recipe was observed; effective consumers, encodings, Windows applicability and contextual recovery remain unqualified.")
            .ToArray()
    };
    /// <summary>
    /// Replaces the evidence with three fixed statements; the incoming evidence is discarded.
    /// </summary>
    private static TweakMetadata RestrictDeepIoMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.Simple,
        Description = DeepIoDescription,
        Evidence =
        [
            "Selected stored Registry recipe was observed; effective I/O behavior is unverified.",
            "Current Windows consumer, build eligibility and latency benefit have not been established.",
            "Exact contextual recovery and fresh mutation ownership are not qualified."
        ]
    };
    /// <summary>
    /// Sets Reversibility to NonReversible instead of Simple, together with Experimental alone.
    /// </summary>
    private static TweakMetadata RestrictHagsMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Description = HagsDescription,
        Evidence =
        [
            "Hardware-accelerated GPU scheduling is a conditional hardware/driver feature; a stored request is not support or effective-state proof.",
            "https://devblogs.microsoft.com/directx/hardware-accelerated-gpu-scheduling/",
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/display/querying-wddm-feature-support-and-enablement",
            "Prepared contextual ownership and exact recovery of this shared machine value remain unqualified."
        ]
    };
    /// <summary>
    /// Combines SafeAndDocumented with NonReversible and a Diagnostic decision, so even a
    /// documented marker is only described here.
    /// </summary>
    private static TweakMetadata RestrictQuickAccessMetadata(TweakMetadata metadata) => metadata with
    {
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.NonReversible,
        Description = QuickAccessDescription,
        Evidence =
        [
            "Microsoft documents the empty REG_SZ ProgrammaticAccessOnly marker for static verbs; it suppresses menu enumeration, not every invocation or existing pins.",
            "https://learn.microsoft.com/en-us/windows/win32/shell/context-menu-handlers",
            "Current pintohome registration, merged user/view context and prepared partial-attempt recovery are not qualified."
        ]
    };
    /// <summary>
    /// Passes the TCP-specific limitation text into the shared read-only recovery observation.
    /// </summary>
    private OperationResult ObserveUnqualifiedTcpHeuristicsRecovery(MoldsRegistryBundleState original) =>
        ObserveUnqualifiedRegistryRecovery(original, TcpHeuristicsLimitation);

    /// <summary>
    /// Reports on recovery without writing: the result is Blocked when both reads succeed and Fail
    /// when any read fails, so callers never get Ok from this path.
    /// </summary>
    private OperationResult ObserveUnqualifiedRegistryRecovery(MoldsRegistryBundleState original, string limitation)
    {
        // Capacity two matches the two reads below, each of which adds exactly one finding.
        var findings = new List<string>(2);
        var failed = false;
        // Indexes the original key presence by hive and path using the identity comparer;
        // ToDictionary throws ArgumentException if two original keys compare equal under that
        // comparer.
        var originalKeyPresence = original.Keys.ToDictionary(
            key => (key.Hive, key.KeyPath),
            key => key.KeyExisted,
            MoldsRegistryKeyIdentityComparer.Instance);
        // Reads twice, so the message shows whether the material held across two separate reads;
        // for example, a match followed by a failed read yields Fail with one observed finding and
        // one failure finding.
        for (var i = 0; i < 2; i++)
        {
            try
            {
                // Each pass reads fresh legacy recovery state instead of reusing the first read.
                var legacy = ReadLegacyRecoveryState();
                // A legacy key missing from the original map, or present with a different existed
                // flag, counts as not preserved before value matching is even tried.
                var preserved = legacy.Keys.All(key =>
                        originalKeyPresence.TryGetValue((key.Hive, key.KeyPath), out var existed)
                        && key.KeyExisted == existed)
                    && Matches(legacy, original);
                // A mismatch is reported as preserved material, because nothing is written back in
                // either case.
                findings.Add(preserved
                    ? "Selected original Registry material was observed."
                    : "Selected Registry material differs from the historical original; it was preserved.");
            }
            catch (Exception ex) when (MoldsGenericNicAdmission.IsObservationFailure(ex))
            {
                // Only exceptions that IsObservationFailure accepts are caught here; any other
                // exception leaves the method.
                failed = true;
                findings.Add("Read-only Registry acquisition failed (" + ex.GetType().Name + ").");
            }
        }
        // The message always starts by stating that no restore writes were attempted, then the two
        // findings, then the caller's limitation.
        var message = "No restore writes were attempted. " + string.Join(" ", findings) + " " + limitation;
        return failed ? OperationResult.Fail(message) : OperationResult.Blocked(message);
    }

    /// <summary>
    /// Keeps the incoming Description and replaces only the decision, classification, reversibility
    /// and evidence.
    /// </summary>
    private static TweakMetadata RestrictSmartScreenMetadata(TweakMetadata metadata) => metadata with
    {
        Decision = ProductDecision.Diagnostic,
        Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
        Reversibility = Reversibility.Simple,
        Evidence =
        [
            "https://learn.microsoft.com/en-us/windows/security/operating-system-security/virus-and-threat-protection/microsoft-defender-smartscreen/available-settings",
            "Documented shell reputation policy; stored configuration is distinct from effective protection and browser policies.",
            "Prepared logical-state capability is retained; native consumer, management scope and contextual recovery acceptance are pending."
        ]
    };

    /// <summary>
    /// Requires exactly one target: a LocalMachine DWORD named EnableSmartScreen under
    /// ActivityPoliciesPath, with names and paths compared without regard to case.
    /// </summary>
    private void ValidateSmartScreenDeclaration()
    {
        // `DesiredValue is not 0` checks for a boxed int zero, so a zero stored as another numeric
        // type such as long or uint also fails the check.
        if (_targets.Count != 1 || _targets[0].Hive != MoldsRegistryHive.LocalMachine ||
            !string.Equals(_targets[0].KeyPath, ActivityPoliciesPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_targets[0].ValueName, "EnableSmartScreen", StringComparison.OrdinalIgnoreCase) ||
            _targets[0].Kind != RegistryValueKind.DWord || _targets[0].DesiredValue is not 0)
            throw new ArgumentException("The shell SmartScreen contract requires its exact historical machine DWORD 0 declaration.");
    }

    /// <summary>
    /// Requires exactly two LocalMachine DWORD 0 targets under ActivityPoliciesPath whose names are
    /// the two expected ones, compared without regard to case.
    /// </summary>
    private void ValidateActivityPoliciesDeclaration()
    {
        // Comparing the names as a set means two targets with the same name reduce to a set of one
        // and fail, even though the count check passed.
        string[] expectedNames = ["PublishUserActivities", "UploadUserActivities"];
        if (_targets.Count != 2 ||
            _targets.Any(target =>
                target.Hive != MoldsRegistryHive.LocalMachine ||
                !string.Equals(target.KeyPath, ActivityPoliciesPath, StringComparison.OrdinalIgnoreCase) ||
                target.Kind != RegistryValueKind.DWord ||
                target.DesiredValue is not 0) ||
            !_targets.Select(target => target.ValueName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(expectedNames))
            throw new ArgumentException("The activity policy contract requires exactly its two machine DWORD 0 requests.");
    }

    /// <summary>
    /// Requires the single AllowOnlineTips machine DWORD 0 declaration under the Explorer policies
    /// key.
    /// </summary>
    private void ValidateSettingsOnlineTipsDeclaration()
    {
        if (_targets.Count != 1 ||
            _targets[0].Hive != MoldsRegistryHive.LocalMachine ||
            !string.Equals(_targets[0].KeyPath,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_targets[0].ValueName, "AllowOnlineTips", StringComparison.OrdinalIgnoreCase) ||
            _targets[0].Kind != RegistryValueKind.DWord ||
            _targets[0].DesiredValue is not 0)
            throw new ArgumentException("The Settings online tips contract requires its exact documented machine DWORD 0 declaration.");
    }

    /// <summary>
    /// Requires the single PowerThrottlingOff machine DWORD declaration; unlike the other
    /// validators, the desired value must be int 1.
    /// </summary>
    private void ValidatePowerThrottlingDeclaration()
    {
        if (_targets.Count != 1 ||
            _targets[0].Hive != MoldsRegistryHive.LocalMachine ||
            !string.Equals(_targets[0].KeyPath,
                @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling",
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_targets[0].ValueName, "PowerThrottlingOff", StringComparison.OrdinalIgnoreCase) ||
            _targets[0].Kind != RegistryValueKind.DWord ||
            _targets[0].DesiredValue is not 1)
            throw new ArgumentException(
                "The Power Throttling contract requires its exact historical global DWORD 1 declaration.");
    }

    /// <summary>
    /// Checks the pipe-separated context string used by the power throttling, online tips,
    /// SmartScreen and activity policy contracts.
    /// </summary>
    private static void ValidatePowerThrottlingContext(string context)
    {
        // An empty or whitespace context is rejected before splitting.
        if (string.IsNullOrWhiteSpace(context))
            throw new InvalidDataException("The policy Registry context is unavailable.");
        // Expects machine, version, default view, SID and hive in that order, for example
        // "HOST|10.0.1|RegistryDefault64|<sid>|HKLM", where the SID must pass IsSidText.
        var fields = context.Split('|');
        // Every field must be non-blank and free of control characters, the second must parse as a
        // Version, the third must be one of the two default views, and the last must be exactly
        // HKLM, compared with case.
        if (fields.Length != 5 || fields.Any(field =>
                string.IsNullOrWhiteSpace(field) || field.Any(char.IsControl)) ||
            !Version.TryParse(fields[1], out _) ||
            fields[2] is not ("RegistryDefault32" or "RegistryDefault64") ||
            !IsSidText(fields[3]) || fields[4] != "HKLM")
            throw new InvalidDataException(
                "The acquired policy machine, version, default-view, execution SID or hive context is incomplete.");
    }

    /// <summary>
    /// Captures only after the caller's context passes validation and still equals the freshly read
    /// native context, so a context that changed in between throws instead of capturing.
    /// </summary>
    private MoldsRegistryBundleState CapturePowerThrottlingNative(string registryContext)
    {
        ValidatePowerThrottlingContext(registryContext);
        if (ReadNativeContext() != registryContext)
            throw new InvalidDataException("The selected policy context changed before acquisition.");
        return Capture();
    }

    /// <summary>
    /// Reads the context once from _exactIo and applies each active contract's check; several
    /// contract checks can apply to the same context.
    /// </summary>
    private string ReadExactContext()
    {
        var context = _exactIo.ReadContext();
        // The appearance contract parses the context with ReadAppearanceContext; any return value
        // is discarded here.
        if (IsAppearanceContract) ReadAppearanceContext(context);
        if (IsPowerThrottlingContract) ValidatePowerThrottlingContext(context);
        // The online tips, SmartScreen and activity policy contracts reuse the power throttling
        // context format check.
        if (IsSettingsOnlineTipsContract) ValidatePowerThrottlingContext(context);
        if (IsSmartScreenContract) ValidatePowerThrottlingContext(context);
        if (IsActivityPoliciesContract) ValidatePowerThrottlingContext(context);
        // This blank check is the only context check for contracts that matched none of the flags
        // above.
        if (string.IsNullOrWhiteSpace(context))
            throw new InvalidDataException("The Registry context is unavailable.");
        return context;
    }
    /// <summary>
    /// Serializes the captured state to JSON and parses it back through ReadExactPayload, so the
    /// state goes through the same payload checks as stored material; requireExisting defaults to
    /// true.
    /// </summary>
    private MoldsRegistryBundleState ReadExactState(string registryContext, bool requireExisting = true)
        => ReadExactPayload(JsonSerializer.Serialize(_exactIo.Capture(registryContext)), requireExisting);
    /// <summary>
    /// Performs the single write for a prepared backup: it returns Blocked for any failed
    /// precondition, returns Ok once the write is requested, and returns Fail only after the write
    /// attempt has begun.
    /// </summary>
    private OperationResult ApplyExact(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // Records whether the write began, which decides Fail or Blocked when an exception is
        // caught.
        var writeAttemptStarted = false;
        try
        {
            // Reads the shared _prepared field once so every check below uses the same backup
            // object.
            var prepared = _prepared;
            // A backup that is missing, already started, bound to another transaction, or taken
            // for a different detection fingerprint is refused; appearance and machine-singleton
            // contracts also refuse a backup already consumed.
            if (prepared is null || prepared.ApplyStarted ||
                ((IsAppearanceContract || IsMachineSingletonContract) && prepared.ApplyConsumed) ||
                prepared.TransactionId != context.TransactionId ||
                prepared.Fingerprint != detection.StateFingerprint)
                return OperationResult.Blocked("Apply requires an unused backup bound to this transaction and detection.");
            // Consumption is marked before the unsupported-configuration and state checks, so for
            // these contracts a blocked attempt still uses up the backup and a retry needs a new
            // one.
            if (IsAppearanceContract || IsMachineSingletonContract) prepared.ApplyConsumed = true;
            // Any non-blank reason from the optional provider blocks the apply; a null provider or
            // a null result lets it continue.
            if (!string.IsNullOrWhiteSpace(_unsupportedReasonProvider?.Invoke(context)))
                return OperationResult.Blocked("Apply is unavailable in the current configuration.");

            // Reads the context before and after the state read, so a context change during the
            // state read is caught as well as one that happened before it.
            if (ReadExactContext() != prepared.RegistryContext ||
                !SelectedExactMatches(ReadExactState(prepared.RegistryContext), prepared.Original) ||
                ReadExactContext() != prepared.RegistryContext)
            {
                return OperationResult.Blocked("The selected state or context changed after backup; no change was requested.");
            }
            // Cancellation is checked before ApplyStarted is set, so a cancelled attempt has not
            // marked the backup as started.
            cancellationToken.ThrowIfCancellationRequested();
            // ApplyStarted is set before the write, so even a write that throws leaves the backup
            // unusable for a second apply.
            prepared.ApplyStarted = true;
            writeAttemptStarted = true;
            // For appearance and singleton contracts the original state goes through the JSON
            // payload parse again before it is written; other contracts write the stored original
            // object directly.
            _exactIo.Apply(
                IsAppearanceContract || IsMachineSingletonContract
                    ? ReadExactPayload(JsonSerializer.Serialize(prepared.Original), true)
                    : prepared.Original,
                prepared.RegistryContext);
            // Ok only means the write was requested; the message tells the caller that
            // verification is still needed.
            return OperationResult.Ok(IsAppearanceContract || IsMachineSingletonContract
                ? "The selected Registry configuration was requested; verification is required."
                : "The scheduling Registry preset was requested; verification is required.");
        }
        catch (Exception ex) when (IsContractFailure(ex) || (IsAppearanceContract && IsAppearanceFailure(ex)))
        {
            // A failure after the write began may have left a partial change, so it returns Fail;
            // a failure before that returns Blocked, because nothing was requested.
            return writeAttemptStarted
                ? OperationResult.Fail((IsAppearanceContract || IsMachineSingletonContract
                    ? "Selected Registry write failed ("
                    : "Scheduling write failed (") + ex.GetType().Name + "); recovery may be incomplete.")
                : OperationResult.Blocked((IsAppearanceContract || IsMachineSingletonContract
                    ? "Selected Registry preparation could not be revalidated ("
                    : "Scheduling preparation could not be revalidated (") + ex.GetType().Name + ").");
        }
    }
}
