/*
 * Captures and checks the pre-change state of machine-wide Brave and Edge policy registry values,
 * and runs a read-only two-pass audit of the Edge policies. Each instance derives a sorted target
 * list from the catalog declaration for one level. It pairs a caller-supplied store that does the
 * reads with a "shape" store whose I/O delegates all throw, and construction fails unless both
 * describe the same identities. Capture reads and checks the context, captures state through the
 * store, validates it through the shape, re-asserts the context and serializes the state to JSON.
 * Project later parses that JSON back after rechecking level, application, management choice and
 * context. The static Edge audit records failures as error rows instead of throwing, and reduces
 * both passes to status strings.
 */
#pragma warning disable IDE0005
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

/// <summary>Captures one aggregate browser-policy surface before mutation.</summary>
internal sealed class ApplicationBrowserPolicyOriginalCapture
{
    /// <summary>
    /// Level the targets were selected for; Project rejects any original captured at another level.
    /// </summary>
    private readonly ApplicationOptimizationLevel _level;
    /// <summary>
    /// Stays null for the Brave constructor and is "apps.optimize-edge" for the Edge one;
    /// ValidateContext uses the null check to decide which selection hash to expect.
    /// </summary>
    private readonly string _applicationId;
    /// <summary>
    /// Edge management choice: null for Brave and for Edge at Balanced, otherwise required; true
    /// adds the domain-joined EdgeUpdate target and widens the expected context hash.
    /// </summary>
    private readonly bool? _edgeAdDomainJoined;
    /// <summary>
    /// One target per key and value, holding the desired value from the declaration with the
    /// greatest qualifying MinimumLevel, sorted case-insensitively so both stores see the same
    /// order.
    /// </summary>
    private readonly LocalMachineRegistryPreferenceTarget[] _targets;
    /// <summary>
    /// _store is built by the caller's factory and does the real reads; _shape is built over the
    /// same targets with delegates that throw, so it only describes, validates and parses.
    /// </summary>
    private readonly LocalMachineRegistryPreferenceGroupStore _store, _shape;

    internal ApplicationBrowserPolicyOriginalCapture(
        ApplicationOptimizationLevel level,
        Func<IReadOnlyCollection<LocalMachineRegistryPreferenceTarget>, LocalMachineRegistryPreferenceGroupStore> store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Enum.IsDefined rejects integers cast to the enum that match no declared level.
        if (!Enum.IsDefined(level)) throw new InvalidDataException("The selected browser policy level is invalid.");
        _level = level;
        var definition = WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-brave");
        // Every Brave declaration must sit in HKLM under the Brave policy key, apply on any
        // Windows and carry a defined level; otherwise the fixed key path given to both stores
        // would not cover the declaration.
        if (definition.RegistryTargets.Any(target => target.Hive != Microsoft.Win32.RegistryHive.LocalMachine || target.KeyPath != "SOFTWARE\\Policies\\BraveSoftware\\Brave" || target.SupportBoundary != ApplicationPolicySupportBoundary.AnyWindows || !Enum.IsDefined(target.MinimumLevel)))
            throw new InvalidDataException("The reviewed Brave declaration has a different Registry scope.");
        // Keeps declarations at or below the chosen level and groups them by value name ignoring
        // case, so a name declared at two levels forms one group when both qualify.
        var declarations = definition.RegistryTargets.Where(target => target.MinimumLevel <= level).GroupBy(target => target.ValueName, StringComparer.OrdinalIgnoreCase).ToArray();
        // Within a group, the entries at the group's highest level must agree on one desired
        // value; two different values at that level leave no single choice and abort construction.
        if (declarations.Any(group => group.Where(target => target.MinimumLevel == group.Max(item => item.MinimumLevel)).Select(target => target.DesiredValue).Distinct().Count() != 1))
            throw new InvalidDataException("The selected browser policy declaration is ambiguous.");
        // The highest-level entry of each group supplies the value. For example, a name declared
        // as 1 at one level and 0 at a higher qualifying level ends up as 0. The targets are then
        // sorted by value name.
        _targets = declarations.Select(group => group.OrderByDescending(target => target.MinimumLevel).First()).Select(target => new LocalMachineRegistryPreferenceTarget(target.KeyPath, target.ValueName, target.DesiredValue)).OrderBy(target => target.ValueName, StringComparer.OrdinalIgnoreCase).ToArray();
        // Each delegate throws InvalidOperationException, so if _shape ever tries to read, write,
        // delete a key or acquire context, the call fails instead of touching the Registry.
        _shape = LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyBoundForTesting(_targets, "SOFTWARE\\Policies\\BraveSoftware\\Brave", () => throw new InvalidOperationException("Pure shape validation cannot read Registry state."), (_, _, _) => throw new InvalidOperationException("Original acquisition cannot write Registry state."), _ => throw new InvalidOperationException("Original acquisition cannot delete a key."), () => throw new InvalidOperationException("Pure shape validation cannot acquire context."));
        // The factory receives a read-only copy, so it cannot change _targets; a null store aborts
        // construction.
        _store = store(Array.AsReadOnly(_targets.ToArray())) ?? throw new InvalidDataException("Browser policy acquisition has no complete store.");
        // Both identity lists are sorted ordinally and must match element by element, and the
        // store must report a context; a store covering more, fewer or different values is
        // rejected.
        var expected = _shape.DescribeTargets().Select(target => target.Identity).Order(StringComparer.Ordinal).ToArray();
        var actual = _store.DescribeTargets().Select(target => target.Identity).Order(StringComparer.Ordinal).ToArray();
        if (!_store.HasContext || !expected.AsSpan().SequenceEqual(actual, StringComparer.Ordinal)) throw new InvalidDataException("Browser policy acquisition omitted its context or exact selected scope.");
    }

    /// <summary>
    /// Binds the Brave capture to a store from CreateBrowserPolicyNativeBound over the Brave policy
    /// key.
    /// </summary>
    internal static ApplicationBrowserPolicyOriginalCapture Native(
        ApplicationOptimizationLevel level) =>
        new(level, targets => LocalMachineRegistryPreferenceGroupStore.CreateBrowserPolicyNativeBound(targets, "SOFTWARE\\Policies\\BraveSoftware\\Brave"));

    /// <summary>
    /// Order matters: the context is read and checked first, the state is captured under that
    /// context and validated through _shape, then EnsureContext is called with the same context. A
    /// cancellation at any step stops the capture before anything is returned. ApplicationId and
    /// EdgeAdDomainJoined are copied from the fields so that Project can later compare them.
    /// </summary>
    internal ApplicationBrowserPolicyOriginal Capture(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var context = _store.ReadContext() ?? throw new InvalidDataException("Browser policy context is absent.");
        ValidateContext(context); token.ThrowIfCancellationRequested();
        var state = _shape.Validate(_store.Capture(context)); token.ThrowIfCancellationRequested(); _store.EnsureContext(context);
        token.ThrowIfCancellationRequested();
        return new ApplicationBrowserPolicyOriginal(_level, context, JsonSerializer.Serialize(state))
        { ApplicationId = _applicationId, EdgeAdDomainJoined = _edgeAdDomainJoined };
    }

    /// <summary>
    /// Brackets one registry capture with two file-context observations taken through the callback.
    /// The first must fall between the start timestamp and the moment registry work begins, and the
    /// second between the end of registry work and completion. Stopwatch timestamps give monotonic
    /// bounds for these intervals. The assembled original goes through the same checks as a stored
    /// one before the registry context is re-asserted.
    /// </summary>
    internal ApplicationBrowserPolicyFileOriginal CaptureForFiles(
        Func<CancellationToken, ApplicationNativeReadContextObservation> observeFileContext,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(observeFileContext);
        token.ThrowIfCancellationRequested();
        var before = Stopwatch.GetTimestamp();
        var fileBefore = observeFileContext(token); var registryFirst = Stopwatch.GetTimestamp(); token.ThrowIfCancellationRequested();
        ValidateFileObservation(fileBefore, before, registryFirst);
        var registry = Capture(token); var after = Stopwatch.GetTimestamp(); token.ThrowIfCancellationRequested();
        var fileAfter = observeFileContext(token); var completed = Stopwatch.GetTimestamp(); token.ThrowIfCancellationRequested();
        ValidateFileObservation(fileAfter, after, completed);
        var original = new ApplicationBrowserPolicyFileOriginal(registry, fileBefore, fileAfter, registryFirst, after);
        ValidateFileOriginal(original);
        _store.EnsureContext(registry.Context); token.ThrowIfCancellationRequested(); return original;
    }

    /// <summary>
    /// Checks an original as a whole, including one captured earlier. Projection rechecks the
    /// registry part, the file observations must lie before and after the registry interval, and
    /// both observations must agree with the registry context on host and account.
    /// </summary>
    internal void ValidateFileOriginal(ApplicationBrowserPolicyFileOriginal original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The snapshots are discarded; only the checks done by Project (level, application,
        // management, context, parse) matter here.
        _ = Project(original.Registry);
        // The before observation may start at any timestamp from 0 up, but it must finish by the
        // time registry capture started.
        ValidateFileObservation(original.FileBefore, 0, original.RegistryStartedTimestamp);
        // The after observation must start no earlier than the end of registry capture, with no
        // upper bound.
        ValidateFileObservation(original.FileAfter, original.RegistryEndedTimestamp, long.MaxValue);
        // File context and origin must be identical in the two observations, and the registry
        // interval must not be negative or reversed.
        if (original.RegistryStartedTimestamp < 0 || original.RegistryEndedTimestamp < original.RegistryStartedTimestamp ||
            original.FileBefore.FileContext != original.FileAfter.FileContext ||
            original.FileBefore.Origin != original.FileAfter.Origin) throw new InvalidDataException("Browser policy/file context changed during acquisition.");
        foreach (var observation in new[] { original.FileBefore, original.FileAfter })
        {
            var registry = original.Registry.Context;
            // The machine name and account-domain SID hashes of each observation must equal the
            // registry context's, and the file actor hash must equal the registry execution SID
            // hash.
            if (observation.Origin.MachineNameSha256 != registry.MachineNameSha256 ||
                observation.Origin.AccountDomainSidSha256 != registry.AccountDomainSidSha256 ||
                observation.FileContext.ActorSha256 != registry.ExecutionSidSha256)
                throw new InvalidDataException("Registry/file observations do not share the acquired logical host/account origin.");
        }
    }

    /// <summary>
    /// Rejects a missing row or origin and any row outside [begin, end]. For example, with begin
    /// 100 and end 200, a row started at 120 and finished at 250 fails. A row that finishes before
    /// it starts, or that has a default StartedUtc, also fails.
    /// </summary>
    private static void ValidateFileObservation(
        ApplicationNativeReadContextObservation? row, long begin, long end)
    {
        if (row is null || row.Origin is null || row.StartedTimestamp < begin || row.FinishedTimestamp < row.StartedTimestamp ||
            row.FinishedTimestamp > end || row.StartedUtc == default || row.FinishedUtc < row.StartedUtc)
            throw new InvalidDataException("File-context observation is missing,incomplete or outside this acquisition interval.");
        // Structural checks on the origin and the file context run only after the interval checks
        // pass.
        row.Origin.Validate(); ApplicationIniFileBinding.ValidateContext(row.FileContext);
    }

    /// <summary>
    /// Turns a stored original back into one ApplicationRegistrySnapshot per target, in _targets
    /// order, after rejecting any mismatch in level, application, management choice or context.
    /// </summary>
    internal IReadOnlyList<ApplicationRegistrySnapshot> Project(ApplicationBrowserPolicyOriginal original)
    {
        ArgumentNullException.ThrowIfNull(original);
        if (original.Level != _level || original.ApplicationId != _applicationId ||
            original.EdgeAdDomainJoined != _edgeAdDomainJoined) throw new InvalidDataException("The acquired browser policy application, level or management selection changed.");
        ValidateContext(original.Context);
        // Parsing goes through _shape, so stored JSON that does not fit the selected targets is
        // rejected here.
        var captured = _shape.Parse(original.StateJson);
        // Keys each captured value as "KeyPath|ValueName" ignoring case; ToDictionary throws on a
        // duplicate identity.
        var values = captured.Keys.SelectMany(key => key.Values.Select(value => new { Identity = $"{key.KeyPath}|{value.ValueName}", value.Snapshot })).ToDictionary(value => value.Identity, value => value.Snapshot, StringComparer.OrdinalIgnoreCase);
        // An existing value of kind None cannot be carried in ApplicationRegistrySnapshot, so the
        // whole projection is refused.
        if (values.Values.Any(v => v.Existed && v.Kind == Microsoft.Win32.RegistryValueKind.None)) throw new InvalidDataException("The existing Apps original contract cannot represent REG_NONE as an eligible mutable member.");
        return Array.AsReadOnly(_targets.Select(target =>
        {
            // The indexer throws KeyNotFoundException if a target is missing from the parsed
            // state.
            var value = values[target.KeyPath + "|" + target.ValueName];
            return new ApplicationRegistrySnapshot
            {
                Hive = Microsoft.Win32.RegistryHive.LocalMachine,
                KeyPath = target.KeyPath,
                ValueName = target.ValueName,
                DesiredValue = target.DesiredDword,
                Existed = value.Existed,
                Kind = value.Kind ?? default, StringValue = value.Value?.StringValue,
                StringArrayValue = value.Value?.MultiStringValue is { } strings ? Array.AsReadOnly(strings.ToArray()) : null,
                IntegerValue = value.Value?.DWordValue is { } lower ? lower : value.Value?.QWordValue,
                BinaryBase64 = value.Value?.BinaryBase64
            };
        }).ToArray());
    }

    /// <summary>
    /// The context must pass its own Validate, use the 64-bit view and carry the selection hash for
    /// this instance's scope. Brave hashes the Brave key; Edge includes the updater key only when
    /// _edgeAdDomainJoined is true.
    /// </summary>
    private void ValidateContext(LocalMachineRegistryPreferenceContext context)
    {
        ArgumentNullException.ThrowIfNull(context); context.Validate();
        var expected = _applicationId is null
            ? NativeLocalMachineRegistryPreferenceContext.BrowserPolicySelectionHash("SOFTWARE\\Policies\\BraveSoftware\\Brave", @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies", @"\REGISTRY\MACHINE\SOFTWARE\Policies")
            : NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
                _edgeAdDomainJoined == true,
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies", @"\REGISTRY\MACHINE\SOFTWARE\Policies");
        if (context.View != LocalMachineRegistryView.Registry64 || context.SelectedKeysSha256 != expected)
            throw new InvalidDataException("The acquired browser original has the wrong view or selected key context.");
    }

    /// <summary>
    /// Edge factory that lets the caller choose how the store is built.
    /// </summary>
    internal static ApplicationBrowserPolicyOriginalCapture EdgeForSelectedOriginal(
        ApplicationOptimizationLevel level, bool? edgeAdDomainJoined,
        Func<IReadOnlyCollection<LocalMachineRegistryPreferenceTarget>, LocalMachineRegistryPreferenceGroupStore> store) =>
        new(level, edgeAdDomainJoined, store);

    /// <summary>
    /// Edge instance whose store throws on any attempt to acquire Registry state or current
    /// context.
    /// </summary>
    internal static ApplicationBrowserPolicyOriginalCapture EdgeForOriginalValidation(
        ApplicationOptimizationLevel level, bool? edgeAdDomainJoined) =>
        EdgeForSelectedOriginal(level, edgeAdDomainJoined,
            targets => LocalMachineRegistryPreferenceGroupStore.CreateEdgePolicyOriginalBound(
                targets,
                () => throw new InvalidOperationException("Edge original validation cannot acquire Registry state."),
                () => throw new InvalidOperationException("Edge original validation cannot acquire current context.")));

    private ApplicationBrowserPolicyOriginalCapture(
        ApplicationOptimizationLevel level, bool? edgeAdDomainJoined,
        Func<IReadOnlyCollection<LocalMachineRegistryPreferenceTarget>, LocalMachineRegistryPreferenceGroupStore> store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Balanced must come with no management choice, and every other level must come with one;
        // any other combination throws.
        if (!Enum.IsDefined(level) || (level == ApplicationOptimizationLevel.Balanced ? edgeAdDomainJoined.HasValue : !edgeAdDomainJoined.HasValue))
            throw new InvalidDataException("The Edge original requires its exact level and known management selection when applicable.");
        _level = level; _edgeAdDomainJoined = edgeAdDomainJoined; _applicationId = "apps.optimize-edge";
        var definition = WindowsApplicationOptimizationCatalog.FileRecipeDefinition(_applicationId);
        const string edgeKey = "SOFTWARE\\Policies\\Microsoft\\Edge", updaterKey = "SOFTWARE\\Policies\\Microsoft\\EdgeUpdate";
        // The catalog's Edge declaration must equal these seven entries exactly and in this order,
        // so any change to it stops capture until this list matches.
        var reviewed = new[]
        {
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, edgeKey, "BackgroundModeEnabled", 0, ApplicationOptimizationLevel.Balanced, ApplicationPolicySupportBoundary.AnyWindows),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, edgeKey, "StartupBoostEnabled", 0, ApplicationOptimizationLevel.Balanced, ApplicationPolicySupportBoundary.AnyWindows),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, edgeKey, "EfficiencyModeEnabled", 1, ApplicationOptimizationLevel.Balanced, ApplicationPolicySupportBoundary.AnyWindows),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, edgeKey, "EfficiencyMode", 4, ApplicationOptimizationLevel.Balanced, ApplicationPolicySupportBoundary.AnyWindows),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, updaterKey, "UpdateDefault", 2, ApplicationOptimizationLevel.Aggressive, ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, updaterKey, "UpdateDefault", 0, ApplicationOptimizationLevel.Maximum, ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined),
            new ApplicationRegistryTarget(Microsoft.Win32.RegistryHive.LocalMachine, edgeKey, "EfficiencyMode", 5, ApplicationOptimizationLevel.Maximum, ApplicationPolicySupportBoundary.AnyWindows)
        };
        if (definition.Id != _applicationId ||
            !definition.RegistryTargets.SequenceEqual(reviewed))
            throw new InvalidDataException("The Edge original declaration differs from the complete reviewed seven policy declarations.");
        // Domain-joined-only entries qualify only when edgeAdDomainJoined is true. Grouping uses
        // key and value name because UpdateDefault lives under a different key from the Edge
        // values.
        var declarations = definition.RegistryTargets
            .Where(target => target.MinimumLevel <= level &&
                (target.SupportBoundary == ApplicationPolicySupportBoundary.AnyWindows || (target.SupportBoundary == ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined && edgeAdDomainJoined == true)))
            .GroupBy(target => target.KeyPath + "|" + target.ValueName, StringComparer.OrdinalIgnoreCase).ToArray();
        // Same rule as for Brave: the entries at a group's highest level must share one desired
        // value.
        if (declarations.Any(group => group.Where(target => target.MinimumLevel == group.Max(item => item.MinimumLevel)).Select(target => target.DesiredValue).Distinct().Count() != 1))
            throw new InvalidDataException("The selected Edge policy declaration is ambiguous.");
        // The highest-level entry supplies the value: EfficiencyMode is 4 at Balanced and 5 at
        // Maximum, and UpdateDefault is 2 at Aggressive and 0 at Maximum, so the greater
        // qualifying level decides. The targets are sorted by key and then by value name.
        _targets = declarations.Select(group => group.OrderByDescending(target => target.MinimumLevel).First())
            .Select(target => new LocalMachineRegistryPreferenceTarget(target.KeyPath, target.ValueName, target.DesiredValue))
            .OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase).ThenBy(target => target.ValueName, StringComparer.OrdinalIgnoreCase).ToArray();
        // Four Edge values always qualify, and UpdateDefault adds a fifth only for a domain-joined
        // selection.
        if (_targets.Length != (edgeAdDomainJoined == true ? 5 : 4))
            throw new InvalidDataException("The selected Edge original omitted or extended its reviewed resources.");
        _shape = LocalMachineRegistryPreferenceGroupStore.CreateEdgePolicyOriginalBound(
            _targets, () => throw new InvalidOperationException("Pure Edge shape validation cannot acquire Registry state."),
            () => throw new InvalidOperationException("Pure Edge shape validation cannot acquire context."));
        _store = store(Array.AsReadOnly(_targets.ToArray())) ?? throw new InvalidDataException("Edge original acquisition has no complete read-only store.");
        var shapeIdentities = _shape.DescribeTargets().Select(target => target.Identity).Order(StringComparer.Ordinal).ToArray();
        var storeIdentities = _store.DescribeTargets().Select(target => target.Identity).Order(StringComparer.Ordinal).ToArray();
        // Beyond matching identities, the store must be Edge-original bound, have a context and
        // select exactly _targets in the same order.
        if (!_store.IsEdgePolicyOriginalBound || !_store.HasContext || !_store.SelectedTargets.SequenceEqual(_targets) ||
            !shapeIdentities.AsSpan().SequenceEqual(storeIdentities, StringComparer.Ordinal))
            throw new InvalidDataException("The supplied Edge original store omitted its read-only parent, context or exact resource selection.");
    }

    /// <summary>
    /// Runs the read-only audit with the native Edge store and per-value sessions from
    /// WindowsExistingBrowserPolicyValueSession.OpenEdge.
    /// </summary>
    internal static EdgePolicyReadOnlyAuditResult ObserveEdgeReadOnly(
        bool includeUpdater,
        CancellationToken token) =>
        ObserveEdgeReadOnlyWithPorts(includeUpdater, token,
            LocalMachineRegistryPreferenceGroupStore.CreateEdgePolicyOriginalNativeBound,
            (target, context, current) => WindowsExistingBrowserPolicyValueSession.OpenEdge(
                target, context, false, current));

    /// <summary>
    /// Runs two full passes between two clock readings and classifies the result. Clock and read
    /// failures become error rows; cancellation and out-of-memory still propagate. The store and
    /// session factories are injectable, and the clock defaults to SystemClock.Instance.
    /// </summary>
    internal static EdgePolicyReadOnlyAuditResult ObserveEdgeReadOnlyWithPorts(
        bool includeUpdater, CancellationToken token,
        Func<IReadOnlyCollection<LocalMachineRegistryPreferenceTarget>, LocalMachineRegistryPreferenceGroupStore> store,
        Func<ApplicationRegistrySnapshot, LocalMachineRegistryPreferenceContext, CancellationToken, IApplicationBrowserPolicyValueSession> openReadOnly,
        IClock? clock = null)
    {
        ArgumentNullException.ThrowIfNull(store); ArgumentNullException.ThrowIfNull(openReadOnly);
        token.ThrowIfCancellationRequested(); clock ??= SystemClock.Instance;
        var errors = new List<EdgePolicyReadOnlyAuditError>();
        var start = EdgeAuditTime(clock, errors, "StartUtc");
        var targets = EdgeAuditTargets(includeUpdater);
        var passes = new List<EdgePolicyReadOnlyPassAudit>();
        for (var pass = 0; pass < 2; pass++)
        {
            token.ThrowIfCancellationRequested();
            passes.Add(ReadEdgeAuditPass(pass, includeUpdater, targets, store, openReadOnly, clock, token));
        }
        var completed = EdgeAuditTime(clock, errors, "CompletedUtc");
        token.ThrowIfCancellationRequested();
        // The interval is valid only if every timestamp was acquired and they nest: audit start ≤
        // first pass start, first pass end ≤ second pass start, second pass end ≤ audit end, and
        // each pass's own interval is valid.
        var validInterval = start is { } first && completed is { } last && last >= first &&
            passes.All(row => row.IntervalValid) &&
            passes[0].StartedUtc is { } firstStarted && passes[0].CompletedUtc is { } firstCompleted &&
            passes[1].StartedUtc is { } secondStarted && passes[1].CompletedUtc is { } secondCompleted &&
            firstStarted >= first && secondCompleted <= last && firstCompleted <= secondStarted;
        var stable = errors.Count == 0 && passes.All(row => row.Status == "OBSERVED_STABLE");
        // Continuity requires the first pass to have before-context and before-state hashes and
        // the second pass to repeat them exactly, so a change between passes is detected even when
        // each pass is stable internally.
        var continuity = passes[0].BeforeContextSha256 is not null && passes[0].BeforeStateSha256 is not null &&
            passes[0].BeforeContextSha256 == passes[1].BeforeContextSha256 &&
            passes[0].BeforeStateSha256 == passes[1].BeforeStateSha256;
        // Checks run in order: an invalid interval wins, then stable and continuous (flagged when
        // any value sits under an absent key), then unavailable if any pass was incomplete or the
        // audit clock failed. Anything else counts as an observed change. For example, two stable
        // passes with different before-state hashes give EDGE_READONLY_OBSERVED_CHANGE.
        var classification = !validInterval ? "EDGE_READONLY_INVALID_INTERVAL"
            : stable && continuity
                ? passes.Any(row => row.Values.Any(value => value.Status == "KEY_ABSENT"))
                    ? "EDGE_READONLY_OBSERVED_STABLE_WITH_ABSENT_KEYS"
                    : "EDGE_READONLY_OBSERVED_STABLE"
                : passes.Any(row => row.Status == "READ_INCOMPLETE") || errors.Count > 0
                    ? "EDGE_READONLY_UNAVAILABLE" : "EDGE_READONLY_OBSERVED_CHANGE";
        return new EdgePolicyReadOnlyAuditResult(includeUpdater, start, completed,
            validInterval, classification, Array.AsReadOnly(passes.ToArray()), Array.AsReadOnly(errors.ToArray()));
    }

    /// <summary>
    /// Desired values match the Balanced Edge entries; UpdateDefault with 2 is appended only when
    /// includeUpdater is set.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] EdgeAuditTargets(bool includeUpdater)
    {
        const string edgeKey = "SOFTWARE\\Policies\\Microsoft\\Edge";
        var targets = new[]
        {
            new LocalMachineRegistryPreferenceTarget(edgeKey, "BackgroundModeEnabled", 0),
            new LocalMachineRegistryPreferenceTarget(edgeKey, "StartupBoostEnabled", 0),
            new LocalMachineRegistryPreferenceTarget(edgeKey, "EfficiencyModeEnabled", 1),
            new LocalMachineRegistryPreferenceTarget(edgeKey, "EfficiencyMode", 4)
        };
        return includeUpdater
            ? [.. targets, new LocalMachineRegistryPreferenceTarget("SOFTWARE\\Policies\\Microsoft\\EdgeUpdate", "UpdateDefault", 2)]
            : targets;
    }

    /// <summary>
    /// A pass captures context and state, reads each value through its own session, captures
    /// context and state again and compares them. Failures are kept in passErrors so the pass
    /// always returns a row unless cancellation or out-of-memory propagates.
    /// </summary>
    private static EdgePolicyReadOnlyPassAudit ReadEdgeAuditPass(
        int pass, bool includeUpdater, LocalMachineRegistryPreferenceTarget[] targets,
        Func<IReadOnlyCollection<LocalMachineRegistryPreferenceTarget>, LocalMachineRegistryPreferenceGroupStore> store,
        Func<ApplicationRegistrySnapshot, LocalMachineRegistryPreferenceContext, CancellationToken, IApplicationBrowserPolicyValueSession> openReadOnly,
        IClock clock, CancellationToken token)
    {
        var passErrors = new List<EdgePolicyReadOnlyAuditError>();
        var started = EdgeAuditTime(clock, passErrors, "StartUtc");
        LocalMachineRegistryPreferenceGroupStore? nativeStore = null;
        LocalMachineRegistryPreferenceContext? beforeContext = null;
        LocalMachineRegistryPreferenceContext? afterContext = null;
        LocalMachineRegistryPreferenceState? beforeState = null;
        LocalMachineRegistryPreferenceState? afterState = null;
        var rows = new List<EdgePolicyReadOnlyValueAudit>();
        // Without a start time the store is never opened, so every value row below becomes
        // UNAVAILABLE.
        if (started is not null)
            try
            {
                token.ThrowIfCancellationRequested();
                var candidate = store(Array.AsReadOnly(targets.ToArray()))
                    ?? throw new InvalidDataException("Selected read-only store is absent.");
                // SelectedTargets is compared with the targets sorted by key and then value name,
                // which is the order the store is expected to hold them in.
                if (!candidate.IsEdgePolicyOriginalBound || !candidate.HasContext ||
                    !candidate.SelectedTargets.SequenceEqual(targets.OrderBy(row => row.KeyPath, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(row => row.ValueName, StringComparer.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Selected read-only store differs from the complete Edge scope.");
                nativeStore = candidate;
                beforeContext = EdgeAuditContext(nativeStore, includeUpdater);
                token.ThrowIfCancellationRequested();
                beforeState = nativeStore.Validate(nativeStore.Capture(beforeContext));
                token.ThrowIfCancellationRequested();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException and not OperationCanceledException)
            { passErrors.Add(EdgeAuditError("OriginalBefore", failure)); }
        var stateBeforeCompleted = EdgeAuditTime(clock, passErrors, nameof(EdgePolicyReadOnlyPassAudit.StateBeforeCompletedUtc));
        foreach (var target in targets)
        {
            token.ThrowIfCancellationRequested();
            if (beforeState is null || beforeContext is null)
            { rows.Add(new EdgePolicyReadOnlyValueAudit(target.KeyPath, target.ValueName, null, null,
                null, null, null, null, "UNAVAILABLE", Array.Empty<EdgePolicyReadOnlyAuditError>())); continue; }
            // Single throws if the validated state lacks the key or value, or holds it twice; this
            // loop is not inside a try, so such an exception leaves the pass.
            var key = beforeState.Keys.Single(row => row.KeyPath == target.KeyPath);
            var original = key.Values.Single(row => row.ValueName == target.ValueName).Snapshot;
            // No session is opened under a missing key; the row keeps only the hash of the
            // captured snapshot.
            if (!key.KeyExisted)
            { rows.Add(new EdgePolicyReadOnlyValueAudit(target.KeyPath, target.ValueName, false, false, null, EdgeAuditHash(original), null, null, "KEY_ABSENT", Array.Empty<EdgePolicyReadOnlyAuditError>())); continue; }
            rows.Add(ReadEdgeAuditValue(target, beforeContext, original, openReadOnly, token));
        }
        var statePairCompleted = EdgeAuditTime(clock, passErrors, nameof(EdgePolicyReadOnlyPassAudit.StateAfterStartedUtc));
        // The after capture runs only if the before step got as far as accepting the store, and it
        // uses a freshly read context.
        if (nativeStore is not null)
            try
            {
                token.ThrowIfCancellationRequested();
                afterContext = EdgeAuditContext(nativeStore, includeUpdater);
                token.ThrowIfCancellationRequested();
                afterState = nativeStore.Validate(nativeStore.Capture(afterContext));
                token.ThrowIfCancellationRequested();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException and not OperationCanceledException)
            { passErrors.Add(EdgeAuditError("OriginalAfter", failure)); }
        var completed = EdgeAuditTime(clock, passErrors, nameof(EdgePolicyReadOnlyPassAudit.CompletedUtc));
        // All four timestamps must exist and be non-decreasing in phase order.
        var intervalValid = started is not null && stateBeforeCompleted is not null &&
            statePairCompleted is not null && completed is not null &&
            started.Value <= stateBeforeCompleted.Value && stateBeforeCompleted.Value <= statePairCompleted.Value &&
            statePairCompleted.Value <= completed.Value;
        // Null means a side is missing and the comparison was not possible, which is different
        // from false (a difference was observed).
        var contextStable = beforeContext is null || afterContext is null ? (bool?)null : beforeContext == afterContext;
        var beforeHash = beforeState is null ? null : nativeStore!.Fingerprint(beforeState);
        var afterHash = afterState is null ? null : nativeStore!.Fingerprint(afterState);
        var stateStable = beforeHash is null || afterHash is null ? (bool?)null : beforeHash == afterHash;
        var stable = passErrors.Count == 0 && contextStable is true && stateStable is true && rows.All(row => row.Status is "MATCH" or "KEY_ABSENT");
        // An invalid interval takes precedence. Any error, unavailable row or missing comparison
        // makes the pass READ_INCOMPLETE. Otherwise it is OBSERVED_STABLE only when contexts and
        // state hashes match and every row is MATCH or KEY_ABSENT.
        var status = intervalValid
            ? passErrors.Count == 0 && rows.All(row => row.Status != "UNAVAILABLE") && contextStable is not null && stateStable is not null
                ? stable ? "OBSERVED_STABLE" : "OBSERVED_CHANGE"
                : "READ_INCOMPLETE"
            : "INVALID_INTERVAL";
        return new EdgePolicyReadOnlyPassAudit(pass, started, completed,
            beforeContext is null ? null : BoundResourceMutationEvidence.Hash(beforeContext.Serialize()),
            afterContext is null ? null : BoundResourceMutationEvidence.Hash(afterContext.Serialize()),
            beforeHash, afterHash, contextStable, stateStable, intervalValid, status,
            Array.AsReadOnly(rows.ToArray()), Array.AsReadOnly(passErrors.ToArray()))
        { StateBeforeCompletedUtc = stateBeforeCompleted, StateAfterStartedUtc = statePairCompleted };
    }

    /// <summary>
    /// The context must be Native transport, 64-bit view and carry the Edge selection hash for the
    /// requested updater scope.
    /// </summary>
    private static LocalMachineRegistryPreferenceContext EdgeAuditContext(
        LocalMachineRegistryPreferenceGroupStore store, bool includeUpdater)
    {
        var context = store.ReadContext() ?? throw new InvalidDataException("Selected read-only context is absent.");
        context.Validate();
        if (context.Transport != "Native" || context.View != LocalMachineRegistryView.Registry64 ||
            context.SelectedKeysSha256 != NativeLocalMachineRegistryPreferenceContext.EdgePolicyOriginalSelectionHash(
                includeUpdater, @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies", @"\REGISTRY\MACHINE\SOFTWARE\Policies"))
            throw new InvalidDataException("The observed read-only context differs from the requested logical scope.");
        return context;
    }

    /// <summary>
    /// Opens one read-only session for a value, reads it, normalizes the read through a
    /// single-target store and compares it with the captured snapshot. The session is always
    /// disposed, and read and dispose failures are reported separately.
    /// </summary>
    private static EdgePolicyReadOnlyValueAudit ReadEdgeAuditValue(
        LocalMachineRegistryPreferenceTarget target,
        LocalMachineRegistryPreferenceContext context,
        RegistryValueSnapshot original,
        Func<ApplicationRegistrySnapshot, LocalMachineRegistryPreferenceContext, CancellationToken, IApplicationBrowserPolicyValueSession> openReadOnly,
        CancellationToken token)
    {
        var valueErrors = new List<EdgePolicyReadOnlyAuditError>();
        IApplicationBrowserPolicyValueSession? session = null;
        RegistryValueSnapshot? read = null;
        Exception? readFailure = null, cleanupFailure = null;
        try
        {
            // The session receives the target's identity, desired value and whether the value
            // existed in the captured state.
            var shape = new ApplicationRegistrySnapshot
            {
                Hive = Microsoft.Win32.RegistryHive.LocalMachine,
                KeyPath = target.KeyPath, ValueName = target.ValueName,
                DesiredValue = target.DesiredDword, Existed = original.Existed
            };
            session = openReadOnly(shape, context, token) ?? throw new InvalidDataException("Selected read-only session is absent.");
            token.ThrowIfCancellationRequested();
            var observed = session.Read() ?? throw new InvalidDataException("Selected read-only session returned no value.");
            // The session must report the same context as the state capture, so both readings
            // describe one scope.
            if (observed.Context != context)
                throw new InvalidDataException("Selected session context differs from its original.");
            // A store over just this target validates the raw read, so the read is normalized the
            // same way as the captured state before comparison.
            var parser = new LocalMachineRegistryPreferenceGroupStore([target]);
            read = parser.Validate(new LocalMachineRegistryPreferenceState([
                new LocalMachineRegistryKeyState(target.KeyPath, true,
                    [new LocalMachineRegistryValueState(target.ValueName, observed.Value)])])).Keys[0].Values[0].Snapshot;
            token.ThrowIfCancellationRequested();
        }
        catch (Exception failure) when (failure is not OutOfMemoryException) { readFailure = failure; }
        finally
        {
            if (session is not null)
                try { session.Dispose(); }
                catch (Exception failure) when (failure is not OutOfMemoryException) { cleanupFailure = failure; }
        }
        // Cancellation from either step is rethrown with its stack trace preserved. When both the
        // read and the dispose failed, both exceptions are wrapped in one AggregateException.
        if (readFailure is OperationCanceledException || cleanupFailure is OperationCanceledException)
        {
            if (readFailure is not null && cleanupFailure is not null)
                throw new AggregateException("Read-only session cancellation and cleanup failed.", readFailure, cleanupFailure);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(readFailure ?? cleanupFailure!).Throw();
        }
        if (readFailure is not null) valueErrors.Add(EdgeAuditError("SessionRead", readFailure));
        if (cleanupFailure is not null) valueErrors.Add(EdgeAuditError("SessionDispose", cleanupFailure));
        // Null means nothing was read, so no comparison exists.
        var matches = read is null ? (bool?)null : ApplicationBrowserPolicyResourceTransport.Same(original, read);
        // MATCH or DIFFERENT needs a read with no read or dispose error; otherwise the row is
        // UNAVAILABLE.
        var classification = valueErrors.Count == 0 && read is not null
            ? matches!.Value ? "MATCH" : "DIFFERENT" : "UNAVAILABLE";
        return new EdgePolicyReadOnlyValueAudit(target.KeyPath, target.ValueName, true, original.Existed,
            original.Kind?.ToString(), EdgeAuditHash(original),
            read is null ? null : EdgeAuditHash(read), matches, classification,
            Array.AsReadOnly(valueErrors.ToArray()));
    }

    /// <summary>
    /// Fingerprints a snapshot by hashing its JSON serialization, so equal snapshots give equal
    /// hashes in the audit rows.
    /// </summary>
    private static string EdgeAuditHash(RegistryValueSnapshot value) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));

    /// <summary>
    /// Returns null and records an error for the phase when the clock throws or returns the default
    /// value. Cancellation and out-of-memory propagate. Callers treat null as a failed interval.
    /// </summary>
    private static DateTimeOffset? EdgeAuditTime(
        IClock clock, List<EdgePolicyReadOnlyAuditError> errors, string phase)
    {
        try
        {
            var value = clock.UtcNow;
            if (value == default) throw new InvalidDataException("Read-only observation clock was not acquired.");
            return value;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException and not OperationCanceledException)
        { errors.Add(EdgeAuditError(phase, failure)); return null; }
    }

    /// <summary>
    /// The exception type name is kept only if it has 1 to 80 characters, all ASCII letters,
    /// digits, '.' or '_'. A generic name such as "List`1" becomes "UnknownError". The native error
    /// code is kept only for Win32Exception.
    /// </summary>
    private static EdgePolicyReadOnlyAuditError EdgeAuditError(string phase, Exception failure)
    {
        var exceptionType = failure.GetType().Name;
        if (exceptionType.Length is < 1 or > 80 || exceptionType.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '.' and not '_'))
            exceptionType = "UnknownError";
        return new EdgePolicyReadOnlyAuditError(
            phase, exceptionType,
            failure.HResult, failure is System.ComponentModel.Win32Exception native ? native.NativeErrorCode : null);
    }
}
