/*
 * Builds registry-backed tweaks that set one named Win32 service's Start value to 4, and captures
 * a hashed fingerprint of that service's existing configuration for them. Every public entry point
 * resolves a scope or selection and hands a backend, a deferred metadata reader, a
 * qualification-reason delegate and an optional start-type change transport to CreateCore or
 * straight to ScopedWin32ServiceStartupBackend. ReadNativeMetadata reads the Type, Start and
 * DelayedAutoStart registry values, queries the service's base configuration, rechecks key names
 * and registry context, then passes everything to FromAcquired. FromAcquired accepts two
 * absent-service shapes or requires the registry and query results to agree before hashing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Qualification;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Static factory with no state of its own; each call builds a fresh backend and tweak, so no
/// instance is shared between two calls.
/// </summary>
internal static class ScopedWin32ServiceStartupFactory
{
    internal const string FamilyQualificationPendingReason =
        "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.";

    /// <summary>
    /// Production path. The metadata reader and the qualification reason are lambdas, so nothing is
    /// read from the machine while the tweak is being built. A scope for which UsesScm is false
    /// gets a null change transport.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak Create(Win32ServiceStartupScope scope)
    {
        // The resolved selection is discarded here and CreateCore resolves it again, so this call
        // only runs For on the scope before the native backend is constructed.
        _ = Win32ServiceStartupSelection.For(scope);
        // The same backend instance is passed to CreateCore and captured by the metadata lambda,
        // so metadata reads and the tweak's service operations use one backend.
        var backend = new NativeMoldsServiceRegistryBackend();
        return CreateCore(scope, backend, () => ReadNativeMetadata(backend, scope),
            () => NativeFamilyQualifications.ScmStartup,
            ScopedWin32ServiceStartupBackend.UsesScm(scope)
                ? WindowsServiceStartTypeTransport.Change
                : null);
    }

    /// <summary>
    /// Always passes a null change transport, so the resulting backend has no SCM transport
    /// whatever the scope. No argument is null-checked here.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak CreateForTesting(
        Win32ServiceStartupScope scope,
        IMoldsServiceRegistryBackend backend,
        Func<Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason) => CreateCore(
        scope,
        backend,
        captureMetadata,
        qualificationReason,
        null);

    /// <summary>
    /// Returns a bare service backend rather than a tweak: no name, description or evidence is
    /// built. It is bound to the SysMain selection, the native metadata reader and the native SCM
    /// change transport.
    /// </summary>
    internal static IMoldsServiceRegistryBackend CreateSysMainNativeBackend()
    {
        var backend = new NativeMoldsServiceRegistryBackend();
        // Captured by the metadata lambda and also passed as the last constructor argument, so
        // both refer to the same selection.
        var selection = Win32ServiceStartupSelection.SysMain;
        return new ScopedWin32ServiceStartupBackend(
            backend,
            () => ReadNativeMetadata(backend, selection),
            () => NativeFamilyQualifications.ScmStartup,
            Win32ServiceStartupScope.WindowsSearch,
            WindowsServiceStartTypeTransport.Change,
            selection);
    }

    /// <summary>
    /// Test counterpart of CreateSysMainNativeBackend. The transport lambda adapts the
    /// four-argument change signature by inserting the injected openService factory, so tests
    /// control the service session.
    /// </summary>
    internal static IMoldsServiceRegistryBackend CreateSysMainScmBackendForTesting(
        IMoldsServiceRegistryBackend readOnlyBackend,
        Func<Win32ServiceStartupSelection, Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason,
        Func<string, IServiceStartTypeSession> openService)
    {
        // Only these two delegates are checked; readOnlyBackend and qualificationReason go to the
        // constructor as given.
        ArgumentNullException.ThrowIfNull(captureMetadata);
        ArgumentNullException.ThrowIfNull(openService);
        var selection = Win32ServiceStartupSelection.SysMain;
        return new ScopedWin32ServiceStartupBackend(
            readOnlyBackend, () => captureMetadata(selection), qualificationReason,
            Win32ServiceStartupScope.WindowsSearch,
            (name, expected, requested, token) => WindowsServiceStartTypeTransport.Change(
                name, expected, requested, openService, token),
            selection);
    }

    /// <summary>
    /// Test path that keeps an SCM transport, unlike CreateForTesting, but opens services through
    /// the injected factory.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak CreateScmForTesting(
        Win32ServiceStartupScope scope,
        IMoldsServiceRegistryBackend readOnlyBackend,
        Func<Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason,
        Func<string, IServiceStartTypeSession> openService)
    {
        // The scope check runs before the null checks, so a non-SCM scope throws
        // ArgumentOutOfRangeException even when other arguments are null.
        if (!ScopedWin32ServiceStartupBackend.UsesScm(scope))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
        ArgumentNullException.ThrowIfNull(readOnlyBackend);
        ArgumentNullException.ThrowIfNull(captureMetadata);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(openService);
        return CreateCore(scope, readOnlyBackend, captureMetadata,
            qualificationReason,
            (name, expected, requested, token) =>
                WindowsServiceStartTypeTransport.Change(
                    name, expected, requested, openService, token));
    }

    /// <summary>
    /// Shared builder: derives display text, classification and evidence from the scope, then wraps
    /// the caller's backend and delegates in the service backend. A null changeStart means the
    /// backend has no SCM transport.
    /// </summary>
    private static MoldsDynamicMachineRegistryTweak CreateCore(
        Win32ServiceStartupScope scope,
        IMoldsServiceRegistryBackend backend,
        Func<Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason,
        Func<string, ServiceConfigurationScalars, uint, CancellationToken,
            ServiceStartTypeChangeObservation>? changeStart)
    {
        // Supplies the Id, KeyPath and ServiceName used for the metadata, the target key and the
        // service name list below.
        var selection = Win32ServiceStartupSelection.For(scope);
        // True for the five updater scopes. It selects the lighter classification and, after the
        // other flags, the updater source and evidence text.
        var updater = scope is Win32ServiceStartupScope.AdobeUpdateService
            or Win32ServiceStartupScope.AdobeAcrobatUpdateService
            or Win32ServiceStartupScope.GoogleLegacyUpdateService
            or Win32ServiceStartupScope.GoogleLegacyUpdateMachineService
            or Win32ServiceStartupScope.MozillaMaintenanceService;
        // True for three scopes, including MozillaMaintenanceService, so that scope shares the
        // evidence text of the second entry below. Its source string is still chosen by the
        // mozilla flag, which is checked first.
        var googleLegacy = scope is Win32ServiceStartupScope.GoogleLegacyUpdateService
            or Win32ServiceStartupScope.GoogleLegacyUpdateMachineService
            or Win32ServiceStartupScope.MozillaMaintenanceService;
        // Only decides the source string; it is tested before googleLegacy there, so it takes
        // precedence for this one scope.
        var mozilla = scope is Win32ServiceStartupScope.MozillaMaintenanceService;
        // Lists all eleven scopes and throws for any other value. Only this switch throws for an
        // unknown scope, and it runs before the description switch.
        var name = scope switch
        {
            Win32ServiceStartupScope.WindowsSearch => "Disable Windows Search startup",
            Win32ServiceStartupScope.DiscoveryProvider =>
                "Disable discovery provider startup",
            Win32ServiceStartupScope.DiscoveryPublication =>
                "Disable resource publication startup",
            Win32ServiceStartupScope.CompatibilityAssistant =>
                "Disable compatibility assistant startup",
            Win32ServiceStartupScope.SsdpDiscovery => "Disable SSDP Discovery startup",
            Win32ServiceStartupScope.UpnpDeviceHost => "Disable UPnP Device Host startup",
            Win32ServiceStartupScope.AdobeUpdateService =>
                "Disable Adobe Update Service startup",
            Win32ServiceStartupScope.AdobeAcrobatUpdateService =>
                "Disable Adobe Acrobat Update Service startup",
            Win32ServiceStartupScope.GoogleLegacyUpdateService =>
                "Disable legacy Google Update startup (gupdate)",
            Win32ServiceStartupScope.GoogleLegacyUpdateMachineService =>
                "Disable legacy Google Update Machine startup (gupdatem)",
            Win32ServiceStartupScope.MozillaMaintenanceService =>
                "Disable Mozilla Maintenance Service startup",
            _ => throw new ArgumentOutOfRangeException(nameof(scope))
        };
        // Because the name switch has already rejected every unlisted scope, only
        // DiscoveryPublication can reach the default arm here.
        var description = scope switch
        {
            Win32ServiceStartupScope.WindowsSearch =>
                "Sets only Windows Search service startup to Disabled. A running indexer may continue; file and email search can be affected after it stops. The index and delayed-start configuration are unchanged. Performance benefit is workload-dependent and unmeasured.",
            Win32ServiceStartupScope.DiscoveryProvider =>
                "Sets only Function Discovery Provider Host startup to Disabled. Discovering network resources and devices may be affected after it stops. Running services, firewall and other network settings are unchanged. Benefit when unused is unmeasured.",
            Win32ServiceStartupScope.CompatibilityAssistant =>
                "Sets only Program Compatibility Assistant startup to Disabled. Automatic compatibility advice may be unavailable after it stops. Running services, earlier compatibility fixes and compatibility policies are unchanged. Benefit is unmeasured.",
            Win32ServiceStartupScope.SsdpDiscovery =>
                "Sets only SSDP Discovery startup to Disabled. SSDP discovery, announcements and dependent services may be affected after it stops. Running services, firewall and router settings are unchanged. Benefit when unused is unmeasured.",
            Win32ServiceStartupScope.UpnpDeviceHost =>
                "Sets only UPnP Device Host startup to Disabled. Locally hosted UPnP devices and dependent services may become unavailable after it stops. Running services, firewall and router settings are unchanged. Benefit when unused is unmeasured.",
            Win32ServiceStartupScope.AdobeUpdateService => "Sets only Adobe Update Service startup to Disabled. Automatic updates, including security fixes, can be delayed. A running service may continue. Restore covers saved startup configuration, not update delivery or earlier service activity. No stop, restart, process, task, file, credential or Genuine change is requested. Effective update delivery and performance benefit are not verified.",
            Win32ServiceStartupScope.AdobeAcrobatUpdateService => "Sets only Adobe Acrobat Update Service startup to Disabled. Automatic updates, including security fixes, can be delayed. A running service may continue. Restore covers saved startup configuration, not update delivery or earlier service activity. No stop, restart, process, task, file, credential or Genuine change is requested. Effective update delivery and performance benefit are not verified.",
            Win32ServiceStartupScope.GoogleLegacyUpdateService => "Sets only legacy Google service gupdate startup to Disabled. This legacy service can be shared by Google applications, not only Chrome. Automatic updates, including security fixes, can be delayed. A running service may continue. Other updater versions and routes remain separate; neither all updates being blocked nor a working manual update route is verified. No stop, restart, process, task, file, credential or elevation-service change is requested. Restore covers the saved startup configuration, not update delivery or earlier service activity; performance benefit is not verified.",
            Win32ServiceStartupScope.GoogleLegacyUpdateMachineService => "Sets only legacy Google service gupdatem startup to Disabled. This legacy service can be shared by Google applications, not only Chrome. Automatic updates, including security fixes, can be delayed. A running service may continue. Other updater versions and routes remain separate; neither all updates being blocked nor a working manual update route is verified. No stop, restart, process, task, file, credential or elevation-service change is requested. Restore covers the saved startup configuration, not update delivery or earlier service activity; performance benefit is not verified.",
            Win32ServiceStartupScope.MozillaMaintenanceService => "Sets only MozillaMaintenance startup to Disabled. Mozilla Maintenance Service is also used by Thunderbird and normally exits after update installation. Disabling its startup can affect update installation and delay security fixes. A running service may continue. Neither all application updates being blocked nor a working manual update route is verified; no continuous resource saving is claimed. No stop, restart, process, task, file or credential change is requested. Restore covers the saved startup configuration, not update delivery or earlier service activity; performance benefit is not verified.",
            _ => "Sets only Function Discovery Resource Publication startup to Disabled. This computer and its resources may stop being discoverable after the service stops. Running services, firewall and other network settings are unchanged. Benefit when unused is unmeasured."
        };
        // Updater scopes are classed VersionSensitive only; the six other scopes also carry
        // Experimental. Every scope is Simple to reverse and needs no restart.
        var metadata = new TweakMetadata
        {
            Id = selection.Id,
            Name = name,
            Description = description,
            Decision = ProductDecision.Advanced,
            Classification = updater
                ? TweakClassification.VersionSensitive
                : TweakClassification.VersionSensitive | TweakClassification.Experimental,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false
        };
        // The chain tests mozilla, then googleLegacy, then updater, then individual scopes. Its
        // last two arms give the same string, so DiscoveryProvider, DiscoveryPublication,
        // SsdpDiscovery and UpnpDeviceHost share one source.
        var source = mozilla
            ? "https://support.mozilla.org/en-US/kb/what-mozilla-maintenance-service"
            : googleLegacy
            ? "https://raw.githubusercontent.com/chromium/chromium/main/docs/updater/design_doc.md"
            : updater
            ? "https://helpx.adobe.com/creative-cloud/apps/manage-apps/creative-cloud-apps/update-creative-cloud-apps-automatically.html"
            : scope is Win32ServiceStartupScope.WindowsSearch
            ? "https://learn.microsoft.com/en-us/troubleshoot/windows-client/shell-experience/windows-search-performance-issues"
            : scope is Win32ServiceStartupScope.CompatibilityAssistant
            ? "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-appcompat"
            : scope is Win32ServiceStartupScope.SsdpDiscovery or Win32ServiceStartupScope.UpnpDeviceHost
            ? "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services"
            : "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services";
        // Evidence holds exactly three entries: the source, a fixed contract statement, and
        // scope-specific text. The third entry tests googleLegacy first (three scopes), then
        // updater (the two remaining updaters), then CompatibilityAssistant and WindowsSearch; the
        // discovery, SSDP and UPnP scopes share the final text.
        metadata = metadata with { Evidence =
        [
            source,
            "Exact existing named service Start DWORD4 only. Typed original, verified parent, per-resource evidence, partial recovery and newest-owner comparison use the existing service contract. Configuration restore is not runtime, index or network-function recovery.",
            googleLegacy
                ? "The retained Chrome/Firefox adjudication declares only gupdate, gupdatem and MozillaMaintenance for this fixed-name subset. Fresh existing service identity, Win32 type and matching SCM/Registry configuration are required. No guessed vendor/version, newer updater wildcard, elevation-service target or Brave alias is selected. The common SCM-family Native startup and owned-recovery transport is qualified once by its owned-service probe; no per-recipe canary is added."
                : updater
                ? "The two exact updater services are retained in apps.optimize-adobe and source adjudication adobe4298. Adobe documents application update controls; that does not qualify this startup-only request or prove update availability. Existing service presence and complete matching SCM/Registry configuration select the resource, without an invented Adobe version requirement. The common SCM-family Native startup and owned-recovery transport is qualified once by its owned-service probe; no per-recipe canary is required."
                : scope is Win32ServiceStartupScope.CompatibilityAssistant
                ? "PcaSvc startup is distinct from DisablePCA policy, the compatibility engine and DPS. The common SCM startup transport and owned recovery are Native family-qualified; binary identity, application usage and effective assistant behavior are not verified."
                : scope is Win32ServiceStartupScope.WindowsSearch
                ? "The common SCM startup transport and owned recovery are Native family-qualified. Indexed search effects after the service stops are workload-dependent and unmeasured; binary identity and current usage are not certified."
                : "IoT service guidance is conditional and is not a Windows Home/Pro default or universal performance recommendation. The common SCM startup transport and owned recovery are Native family-qualified; binary identity, usage, dependents and functional effects are not verified."
        ] };
        // Targets exactly the selection's key path through a lazily evaluated lambda, writes Start
        // as DWORD 4, requires at least one target and names the single selected service.
        return new MoldsDynamicMachineRegistryTweak(
            metadata, () => [selection.KeyPath],
            [new MoldsDynamicRegistryValue("Start", RegistryValueKind.DWord, 4)],
            minimumTargets: 1,
            targetSemantics: MoldsDynamicRegistryTargetSemantics.Generic,
            serviceNames: [selection.ServiceName],
            serviceBackend: new ScopedWin32ServiceStartupBackend(
                backend, captureMetadata, qualificationReason, scope, changeStart));
    }

    /// <summary>
    /// Resolves the scope to its selection and delegates to the selection overload without other
    /// processing.
    /// </summary>
    internal static Win32ServiceStartupMetadata FromAcquired(
        Win32ServiceStartupScope scope,
        string registryContext,
        bool keyExisted,
        RegistryValueSnapshot type,
        RegistryValueSnapshot start,
        RegistryValueSnapshot delayed,
        ServiceBaseConfigurationObservation observed)
        => FromAcquired(
            Win32ServiceStartupSelection.For(scope), registryContext, keyExisted,
            type, start, delayed, observed);

    /// <summary>
    /// Turns raw registry snapshots and one base-configuration query into startup metadata. It has
    /// three outcomes: an absent service with no key; an absent service whose key remains without a
    /// Type value; or a present service whose registry and query results must match. Any other
    /// combination throws InvalidDataException.
    /// </summary>
    internal static Win32ServiceStartupMetadata FromAcquired(
        Win32ServiceStartupSelection selection,
        string registryContext,
        bool keyExisted,
        RegistryValueSnapshot type,
        RegistryValueSnapshot start,
        RegistryValueSnapshot delayed,
        ServiceBaseConfigurationObservation observed)
    {
        // Returns the value only when the snapshot exists, is a DWORD and holds a value. A missing
        // value or another registry kind yields null. The unchecked cast reinterprets a signed
        // value instead of throwing.
        static uint? Dword(RegistryValueSnapshot state)
        {
            MoldsRegistryBundleTweak.ValidateMaterial(state);
            return state?.Existed == true && state.Kind == RegistryValueKind.DWord
                && state.Value?.DWordValue is { } value
                ? unchecked((uint)value)
                : null;
        }

        // First absent shape: the probe reports the selected service absent, no key exists,
        // completion is not before start, and all three values are missing. The result has
        // keyExisted false, null scalars and a hash of the service name alone.
        if (observed is { ServiceAbsent: true, ServiceName: var absentName }
            && absentName == selection.ServiceName
            && !keyExisted
            && observed.CompletedAtUtc >= observed.StartedAtUtc
            && type is { Existed: false }
            && start is { Existed: false }
            && delayed is { Existed: false })
        {
            return new Win32ServiceStartupMetadata(
                observed.ServiceName, false, null, null, null,
                BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new { Service = observed.ServiceName })),
                registryContext, null, false);
        }

        // Second absent shape: the key still exists, but it has no Type value. Start and
        // DelayedAutoStart may exist; they are validated and included in the hash, so a change to
        // either changes the evidence. The final flag is true only here.
        if (observed is { ServiceAbsent: true, ServiceName: var retainedName }
            && retainedName == selection.ServiceName
            && keyExisted
            && observed.CompletedAtUtc >= observed.StartedAtUtc
            && type is { Existed: false })
        {
            MoldsRegistryBundleTweak.ValidateMaterial(start);
            MoldsRegistryBundleTweak.ValidateMaterial(delayed);
            return new Win32ServiceStartupMetadata(
                observed.ServiceName, true, null, null, null,
                BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(
                    new
                    {
                        Service = observed.ServiceName,
                        Start = start,
                        Delayed = delayed
                    })),
                registryContext, null, true);
        }

        // A null observation fails both patterns above and throws here. Any other absent-service
        // shape that did not match an earlier branch must also pass this full-read check.
        if (observed is null || observed.ServiceName != selection.ServiceName
            || !observed.ReadSucceeded || observed.Configuration is null
            || observed.ErrorCode.HasValue || observed.IncompleteReason is not null
            || observed.CompletedAtUtc < observed.StartedAtUtc)
        {
            throw new InvalidDataException(
                "The complete selected service base configuration is required.");
        }
        var observedType = Dword(type);
        var observedStart = Dword(start);
        var configuration = observed.Configuration;
        // The selection's candidate check must pass, and the registry Type and Start must equal
        // the queried scalars. For example, registry Start 3 against a queried StartType 2 throws.
        if (selection.CandidateRejection(
                observed.ServiceName, keyExisted, observedType, observedStart) is not null
            || observedType != configuration.Scalars.ServiceType
            || observedStart != configuration.Scalars.StartType)
        {
            throw new InvalidDataException(
                "Selected service Registry/base-query configuration did not agree.");
        }
        MoldsRegistryBundleTweak.ValidateMaterial(delayed);
        // An absent DelayedAutoStart is accepted. A present one must be a DWORD of 0 or 1. A value
        // of 2, or a non-DWORD value (which Dword turns into null), throws.
        if (delayed.Existed && Dword(delayed) is not (0 or 1))
        {
            throw new InvalidDataException(
                "Delayed-start configuration was not acquired as a known DWORD.");
        }
        // Running byte total shared by every Text call below. The cap of 8192 applies to all five
        // texts combined, accumulated in initializer order.
        var totalBytes = 0;
        // Validates one queried text as UTF-16 bytes. The byte count must be even. Null text must
        // be empty and not required. Non-null text must end with a two-byte zero terminator, and
        // required text must be longer than that terminator. For example, "A" plus its terminator
        // is 4 bytes and passes, while a bare 2-byte terminator fails only when required.
        object Text(ServiceConfigurationText? text, bool multi, bool required)
        {
            if (text is null || text.IsMultiString != multi)
            {
                throw new InvalidDataException(
                    "Selected service base-query text was incomplete.");
            }
            var bytes = text.CopyQueryBytes();
            totalBytes += bytes.Length;
            if (totalBytes > 8192 || bytes.Length % 2 != 0
                || (text.IsNull
                    ? bytes.Length != 0 || required
                    : bytes.Length < 2 || bytes[^1] != 0 || bytes[^2] != 0
                        || (required && bytes.Length == 2)))
            {
                throw new InvalidDataException(
                    "Selected service base-query text exceeded its bounded representation.");
            }
            // Records the null and multi-string flags with the exact bytes in Base64, so the hash
            // changes if any byte or flag changes.
            return new
            {
                text.IsNull,
                text.IsMultiString,
                Base64 = Convert.ToBase64String(bytes)
            };
        }
        // The hash covers type, error control, tag, five texts and the delayed snapshot, but not
        // the start type, which is returned separately. The account text is required except when
        // the registry Type counts as a kernel driver type.
        var metadata = BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(
            new
            {
                Type = configuration.Scalars.ServiceType,
                configuration.Scalars.ErrorControl,
                configuration.TagId,
                Binary = Text(configuration.BinaryPath, false, true),
                LoadOrderGroup = Text(configuration.LoadOrderGroup, false, false),
                Dependencies = Text(configuration.Dependencies, true, false),
                Account = Text(configuration.ServiceStartName, false,
                    !ServiceStartupBundleDefinitions.IsKernelDriverType(observedType)),
                DisplayName = Text(configuration.DisplayName, false, false),
                Delayed = delayed
            }));
        // Carries both the registry Start and the queried StartType, which were proven equal
        // above, with the final flag false for a present service.
        return new Win32ServiceStartupMetadata(
            observed.ServiceName, keyExisted, observedType, observedStart,
            configuration.Scalars.StartType, metadata, registryContext,
            configuration.Scalars.ErrorControl, false);
    }

    private static Win32ServiceStartupMetadata ReadNativeMetadata(
        NativeMoldsServiceRegistryBackend backend, Win32ServiceStartupScope scope)
        => ReadNativeMetadata(backend, Win32ServiceStartupSelection.For(scope));

    /// <summary>
    /// Reads the service's registry values and its queried base configuration in one bracketed
    /// pass. Key names are validated before and after the reads, and the backend context must be
    /// unchanged, so values from different states are not combined.
    /// </summary>
    internal static Win32ServiceStartupMetadata ReadNativeMetadata(
        NativeMoldsServiceRegistryBackend backend, Win32ServiceStartupSelection selection)
    {
        // A 32-bit process is rejected before any registry access.
        if (!Environment.Is64BitProcess)
        {
            throw new InvalidDataException("The Registry64 process context is required.");
        }
        // Captured first and compared after every read; any difference throws rather than
        // returning mixed data.
        var context = backend.ReadContext();

        // Checks the Services root and, when the leaf was opened, the leaf name against names read
        // back from the native handles. It is passed by ref only to share the tuple and is run
        // twice.
        static void ValidateChain(ref (NativeSystemRegistryNameBinding Binding,
            RegistryKey Root, RegistryKey? Key, string? Path) chain)
        {
            chain.Binding.ValidateServicesRoot(chain.Root.Name,
                NativeRegistryKeyNameReader.Read(chain.Root.Handle, CancellationToken.None));
            if (chain.Key is not null)
            {
                chain.Binding.ValidateLeaf(chain.Path!, chain.Key.Name,
                    NativeRegistryKeyNameReader.Read(chain.Key.Handle, CancellationToken.None));
            }
        }

        // When the service key is missing, this yields a non-existent snapshot, which is what the
        // absent-service branches of FromAcquired require.
        static RegistryValueSnapshot Value(
            string name, (NativeSystemRegistryNameBinding Binding,
                RegistryKey Root, RegistryKey? Key, string? Path) chain)
            => chain.Key is null ? new(false, null, null) : ExactRegistryValueStore.Capture(chain.Key, name);

        // Opened read-only through OpenSubKey without the writable flag, and disposed by the using
        // declaration. A missing root throws immediately.
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")
            ?? throw new InvalidDataException("The Services root could not be acquired.");
        var binding = NativeSystemRegistryNameBinding.Acquire(
            @"SYSTEM\CurrentControlSet\Services", root);
        var path = selection.KeyPath;
        // Null when the service key does not exist. That is not an error here; it becomes
        // keyExisted false below.
        var key = root.OpenSubKey(binding.RelativeLeaf(path));
        var chain = (binding, root, key, path);
        try
        {
            ValidateChain(ref chain);
            var type = Value("Type", chain);
            var start = Value("Start", chain);
            var delayed = Value("DelayedAutoStart", chain);
            // The configuration query runs between the two name validations, so all three registry
            // values and the query fall inside the checked window.
            var observed = WindowsServiceStatusProbe.ReadBaseConfigurationDetails(
                selection.ServiceName);
            ValidateChain(ref chain);
            if (backend.ReadContext() != context)
            {
                throw new InvalidDataException("Selected service Registry context changed.");
            }
            return FromAcquired(selection, context, key is not null, type, start, delayed, observed);
        }
        finally
        {
            // Only the leaf key is released here; the root is released by its using declaration
            // when the method exits.
            key?.Dispose();
        }
    }
}

/// <summary>
/// Thin wrappers that fix the scope to WindowsSearch and forward every call unchanged to the scoped
/// factory.
/// </summary>
internal static class WindowsSearchStartupFactory
{
    internal static MoldsDynamicMachineRegistryTweak Create()
        => ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.WindowsSearch);

    internal static MoldsDynamicMachineRegistryTweak CreateForTesting(
        IMoldsServiceRegistryBackend backend, Func<Win32ServiceStartupMetadata> metadata,
        Func<string> qualificationReason) => ScopedWin32ServiceStartupFactory.CreateForTesting(
            Win32ServiceStartupScope.WindowsSearch, backend, metadata, qualificationReason);

    /// <summary>
    /// Same validation and hashing as the scoped overload, with the selection resolved from
    /// WindowsSearch.
    /// </summary>
    internal static Win32ServiceStartupMetadata FromAcquired(
        string registryContext, bool keyExisted, RegistryValueSnapshot type,
        RegistryValueSnapshot start, RegistryValueSnapshot delayed,
        ServiceBaseConfigurationObservation observed)
        => ScopedWin32ServiceStartupFactory.FromAcquired(
            Win32ServiceStartupScope.WindowsSearch, registryContext, keyExisted,
            type, start, delayed, observed);
}
