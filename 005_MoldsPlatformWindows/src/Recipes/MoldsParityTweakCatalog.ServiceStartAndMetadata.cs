/*
 * Builds catalog tweaks that change the Windows service "Start" value under
 * SYSTEM\CurrentControlSet\Services, along with the metadata records that describe them.
 * ServiceStart checks that the id and the service names belong together, then picks base metadata
 * and applies the per-id blocks in order; a later block replaces the fields an earlier one set. It
 * then wraps everything in a MoldsDynamicMachineRegistryTweak with a deferred list of existing
 * service keys, a desired Start value and a backend chosen from the id. Below that sit the NetBIOS
 * reset rebuild, the shared metadata helpers and three current-user input-preference tweaks, each
 * built on one preference group store.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Builds one service-startup tweak in three stages: validate the vendor-specific ids against
    /// their names, layer metadata blocks keyed on id, and choose the backend and observation IO.
    /// Callers such as SysMain and the catalog pass the declared names. A caller-supplied backend
    /// or observation IO always takes precedence over the defaults picked at the end.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak ServiceStart(string id, string name, string description, string[] serviceNames, IMoldsServiceRegistryBackend? serviceBackend = null, SysMainObservationIo? sysMainObservationIo = null)
    {
        // A non-null result from either lookup marks the id as a vendor driver control. Both
        // results drive the exact-name check below, the two vendor metadata blocks and the
        // serviceNames choice in the constructor call.
        var nvidiaServiceName = NvidiaStartupServiceName(id);
        var radeonServiceName = RadeonStartupServiceName(id);
        // The two listed ids are refused outright when the lookup gives no name, rather than
        // falling through to generic metadata and a generic backend.
        if (radeonServiceName is null && (id.Equals("molds.radeon.service-amdlog", StringComparison.OrdinalIgnoreCase)
            || id.Equals("molds.radeon.service-log-utility", StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The selected AMD startup control requires its exact declared identity.", nameof(id));
        }
        // The ?? takes the first lookup when both are non-null, so only one operational name is
        // ever enforced.
        var operationalServiceName = nvidiaServiceName ?? radeonServiceName;
        // The property pattern also rejects a null array, because a null never matches { Length: 1
        // }. The index is only read once the length is known to be 1. The comparison is ordinal,
        // so an array of two names, or one name that differs only in letter case, throws.
        if (operationalServiceName is not null
            && (serviceNames is not { Length: 1 } || !string.Equals(serviceNames[0], operationalServiceName, StringComparison.Ordinal)))
        {
            throw new ArgumentException("The selected startup control requires its exact single service name.", nameof(serviceNames));
        }
        // Only the SysMain id gets its own first-stage metadata; every other id starts from M's
        // defaults. The with expression copies the record and keeps Id, Name and Description.
        var metadata = id == "molds.advanced.disable-sysmain"
            ? M(id, name, description) with
            {
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes SysMain startup configuration only through the Native family-qualified SCM startup transport (ChangeServiceConfig with readback); running state is separate.", "MOLDS v3 catalog: Advanced, only on systems without an HDD; listed in Microsoft soft real-time recommendations. Unavailable when the storage inventory reports an HDD.", "Launch times and hard faults can change; no universal improvement is established and the benefit is not measured.", "Durable exact typed Start original, owned recovery and compare-before-restore through the existing service contract."]
            }
            : M(id, name, description);
        // The six id checks that follow compare against distinct literals, so at most one of them
        // runs. Each one replaces Evidence completely. The bundle and vendor blocks further down
        // can still overwrite what these set.
        if (id == "molds.services.vpn")
        {
            metadata = metadata with
            {
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only the declared RasAuto, RasMan and SstpSvc startup values; running services and connections are separate.", "New remote-access, automatic-dial and SSTP connections or dependent features can become unavailable. Benefit depends on actual use and is not measured.", "Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. Current usage, dependencies and connection recovery are not verified.", "Bound historical originals and the existing exact typed Start restore contract remain preserved. OFF values are not acquired originals."]
            };
        }
        // Same overlay shape as the block above, keyed on a different literal id.
        if (id == "molds.services.wifi")
        {
            metadata = metadata with
            {
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only WlanSvc, Wcmsvc and EapHost startup values; running services and connections are separate.", "WLAN, connection management and wired or VPN EAP authentication can become unavailable. Absence of Wi-Fi does not establish that these services are unused.", "Benefit is conditional and unmeasured. Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. Dependencies, management and functional recovery are not verified.", "Bound exact typed Start originals remain supported; historical OFF values are not original acquisition."]
            };
        }
        // Here Classification is set explicitly, even though M already defaults it to the same
        // value.
        if (id == "molds.services.diagnostics")
        {
            metadata = metadata with
            {
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only the six declared diagnostic and telemetry service startup values; no runtime stop, WER policy, diagnostic-file or ETW-session mutation is included.", "Troubleshooting and developer ETW tooling can become unavailable. A conditional feature opt-out is not a measured CPU, network or latency improvement.", "Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. Usage, dependencies and functional recovery are not verified. DiagTrack Start also overlaps the separate Compatibility Telemetry mechanism; newest-owner checks keep the two owners apart.", "Existing bound typed Start originals and compare-before-restore are preserved; neither fixed historical OFF values nor a successful configuration write proves feature recovery."]
            };
        }
        // Same overlay shape as the block above, keyed on a different literal id.
        if (id == "molds.services.bluetooth")
        {
            metadata = metadata with
            {
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only the six declared startup values; running services, pairing data, devices and radio state are separate.", "Device association, Store notification connections and radio management extend beyond Bluetooth; required input, audio or communication features can become unavailable.", "Benefit is conditional and unmeasured. Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. Current usage, dependencies and functional recovery are not verified.", "Bound exact typed Start originals and compare-before-restore remain preserved. Historical OFF values are not acquired originals or proof of device recovery."]
            };
        }
        // Same overlay shape as the block above, keyed on a different literal id.
        if (id == "molds.services.restore-points")
        {
            metadata = metadata with
            {
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only VSS and swprv startup values; no service stop, shadow-copy deletion or Windows restore-point creation is included.", "Backup requesters, writers and providers can depend on these services. Original startup restoration does not prove that a shadow copy or restore point is usable.", "Benefit is conditional and unmeasured. Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. Current backup consumers, lifecycle and functional recovery are not verified.", "Bound exact typed Start originals remain supported. MOLDS saved tweak originals are distinct from Windows System Restore checkpoints; historical OFF values are not original acquisition."]
            };
        }
        // Same overlay shape as the block above, keyed on a different literal id.
        if (id == "molds.services.printing")
        {
            metadata = metadata with
            {
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = ["Changes only PrintNotify, PrintWorkflowUserSvc, Spooler and StiSvc startup values; no runtime stop or management of the temporary per-session workflow instance is included.", "Printing, printer-extension/workflow and WIA scanner/camera features can become unavailable. Conditional opt-out when unused remains useful; benefit is unmeasured.", "Each present Win32 member must be the exact declared Win32 service with Start 2..4; the Native family-qualified SCM startup transport (ChangeServiceConfig with readback) is its only writer, with durable per-service originals and owned Restore. Declared per-user template members use the qualified template Registry Start route. An absent member or a Registry residue the SCM does not register is recorded and skipped; an undeclared template, driver, per-session instance or unknown member refuses the whole bundle. PrintWorkflowUserSvc is a per-user service template (its SCM entry denies configuration changes to administrators): its documented template Registry Start value is written through the Native family-qualified service Registry handle, with Type, UserServiceFlags and the SCM template definition as context. Current jobs, dependents and functional recovery are not verified.", "Bound exact typed Start originals and compare-before-restore are preserved. Historical OFF values are not acquired originals or proof of feature recovery."]
            };
        }
        // Find may return null. The property pattern fails on null, so an id without a bundle
        // definition skips this overlay.
        var catalogBundle = Molds.Core.Domain.ServiceStartupBundleDefinitions.Find(id);
        // ScmBundleEvidence is shared text. The first entry lists the bundle's own service names,
        // joined with commas.
        if (catalogBundle is { FromMoldsCatalog: true })
        {
            metadata = metadata with
            {
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = [$"MOLDS v3 catalog (Services): {string.Join(", ", catalogBundle.ServiceNames)} to Disabled startup; the catalog prefers Manual where it suffices and requires checking dependents first.", "Changes only the declared startup values; running services, data and app settings are separate. Benefit is conditional on the feature being unused and is not measured.", ScmBundleEvidence, "Durable exact typed Start originals and compare-before-restore are preserved; restoring startup does not recreate missed notifications, reports or feature state."]
            };
        }
        // This is the same lookup as catalogBundle. Only the flag being tested differs.
        var adjudicatedBundle = Molds.Core.Domain.ServiceStartupBundleDefinitions.Find(id);
        // When a bundle carries both flags, this block runs second and its Evidence wins.
        // AdjudicatedServiceGuidance throws for any bundle Id its switch does not list, so an
        // adjudicated bundle with an unlisted Id makes the whole ServiceStart call throw.
        if (adjudicatedBundle is { FromIndividualAdjudication: true })
        {
            metadata = metadata with
            {
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = [$"Individual research adjudication (pending12810): {string.Join(", ", adjudicatedBundle.ServiceNames)} is an optional Windows feature service, SUPPORTED_CONDITIONAL only through the SCM startup contract; the historical static recipe value is not an acquired original.", AdjudicatedServiceGuidance(adjudicatedBundle.Id), ScmBundleEvidence, "Durable exact typed Start originals and compare-before-restore are preserved; restoring startup does not repair earlier links or deliver missed trap messages."]
            };
        }
        // This block switches Classification to HardwareSpecific and replaces every bundle or
        // per-id Evidence set before it.
        if (nvidiaServiceName is not null)
        {
            metadata = metadata with
            {
                Classification = TweakClassification.HardwareSpecific,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = [$"Sets the {nvidiaServiceName} kernel-driver service to Disabled startup (Start 4) through the SCM ChangeServiceConfig writer with readback; a driver that is already loaded stays loaded until the next restart.", "Only the exact declared NVIDIA driver service of type SERVICE_KERNEL_DRIVER with Start 2..4 is selected; an absent service or a Registry residue the SCM does not register is reported as not installed and never written.", "The NVIDIA feature that uses this driver (virtual audio over HDMI/DisplayPort streaming, virtual controllers, module tracking) stops working while it is disabled. The benefit is one fewer driver loaded and is not measured.", "Durable exact typed Start original and compare-before-restore through the existing service contract; Nvvad_WaveExtensible set outside MOLDS resets to its INF default Manual (3)."]
            };
        }
        // The Radeon block is Advanced, never automatic Apply, as its evidence says, and it
        // replaces every field set earlier.
        if (radeonServiceName is not null)
        {
            // Same as the block above, with different Evidence.
            metadata = metadata with
            {
                Classification = TweakClassification.HardwareSpecific,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                Evidence = [$"Windows documents Start=4 as Disabled startup; changing this value does not prove that a running service or driver has stopped.", "Only the exact declared existing Start value is captured, compared and verified; historical absence does not prove current absence.", "Current component identity, dependencies, native context, effective feature recovery and measured benefit remain unqualified; automatic product Apply is unavailable."]
            };
        }
        // The target lambda is deferred, so the key-existence check reflects the registry when the
        // tweak runs, not when it is built. Start defaults to 4 when no bundle exists or the
        // bundle is null. For example, an id with no bundle definition and no vendor or SysMain
        // match gets Start 4 and null serviceNames. The backend is chosen in this order: the
        // caller's backend, then BundleBackend for a bundle id, then SysMainBackend, then null.
        // Native observation IO is created only for SysMain, and only when the caller supplied no
        // backend.
        return new MoldsDynamicMachineRegistryTweak(
            metadata,
            () => ExistingServiceKeys(serviceNames),
            [DV("Start", Molds.Core.Domain.ServiceStartupBundleDefinitions.Find(id)?.DesiredStart ?? 4)],
            minimumTargets: 1,
            serviceNames: nvidiaServiceName is not null || radeonServiceName is not null || Molds.Core.Domain.ServiceStartupBundleDefinitions.Find(id) is not null || id == "molds.advanced.disable-sysmain" ? serviceNames : null,
            serviceBackend: serviceBackend ?? (Molds.Core.Domain.ServiceStartupBundleDefinitions.Find(id) is { } bundleDefinition ? BundleBackend(bundleDefinition, serviceNames) : id == "molds.advanced.disable-sysmain" ? SysMainBackend(serviceNames) : null),
            sysMainObservationIo: sysMainObservationIo ?? (id == "molds.advanced.disable-sysmain" && serviceBackend is null ? SysMainServiceObservation.NativeIo() : null));
    }

    /// <summary>
    /// Maps each adjudicated bundle id to its guidance text. Any other id throws
    /// ArgumentOutOfRangeException, which propagates out of ServiceStart.
    /// </summary>
    private static string AdjudicatedServiceGuidance(string id) => id switch
    {
        "molds.services.link-tracking" => "Microsoft system-services guidance: TrkWks maintains links between NTFS files within a computer or across computers, default Automatic startup. Manual stops its start with Windows without disabling it; the benefit (one fewer boot-started service) is not measured.",
        "molds.services.snmp-trap" => "Microsoft system-services guidance: SNMPTRAP forwards SNMP trap messages to local SNMP management programs, default Manual startup. Disabled only prevents it from being started; no performance benefit is expected.",
        "molds.services.sensors" => "Microsoft system-services guidance: SensorService loads the orientation sensor (auto-rotation), SensrSvc adapts display brightness and SensorDataService delivers sensor data, each default Manual and trigger-started. Benefit is the absence of sensor-triggered starts and is not measured; the adjudicated device-usage gate is replaced by this disclosure (owner directive 2026-10-26).",
        "molds.services.mobile-hotspot" => "Microsoft system-services guidance: icssvc provides the ability to share a cellular data connection with another device, default Manual. Benefit is not measured; the adjudicated Mobile Hotspot eligibility gate is replaced by this disclosure (owner directive 2026-10-26).",
        "molds.services.webdav-client" => "WebClient is the Windows WebDAV redirector (trigger-started Manual on Windows 11). Disabling it also removes the WebDAV path that NTLM-relay coercion techniques use; benefit is not measured. The adjudicated WebDAV-mapping gate is replaced by this disclosure (owner directive 2026-10-26).",
        "molds.services.remote-management" => "WinRM implements WS-Management for remote management and listens only when a listener is configured (Manual on Windows 11 clients; Microsoft lists Automatic and Do not disable for Windows Server). Benefit is not measured; the adjudicated managed-device and listener gate is replaced by this disclosure (owner directive 2026-10-26).",
        _ => throw new ArgumentOutOfRangeException(nameof(id), "Only an adjudicated optional-feature bundle has guidance."),
    };

    /// <summary>
    /// Passes no backend or IO, so ServiceStart resolves the SysMain native backend and the native
    /// observation IO itself.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak SysMain()
    {
        return ServiceStart("molds.advanced.disable-sysmain", "Disable SysMain (SuperFetch)", "Sets SysMain startup to Disabled. A running service may continue until it stops; application launch caching and prefetch stop, so first launches can be slower. Unavailable when an HDD is reported.", ["SysMain"]);
    }

    private static IMoldsServiceRegistryBackend SysMainBackend(string[] serviceNames)
    {
        // The span comparison checks length, order and ordinal case. Both ["sysmain"] and
        // ["SysMain","X"] throw.
        ReadOnlySpan<string> exact = ["SysMain"];
        if (!((ReadOnlySpan<string>)serviceNames).SequenceEqual(exact, StringComparer.Ordinal))
        {
            throw new ArgumentException("SysMain requires its exact declared service name.", nameof(serviceNames));
        }

        return ScopedWin32ServiceStartupFactory.CreateSysMainNativeBackend();
    }


    /// <summary>
    /// Refuses to create the native bundle backend unless the caller's names match the definition
    /// exactly.
    /// </summary>
    private static IMoldsServiceRegistryBackend BundleBackend(Molds.Core.Domain.ServiceStartupBundleDefinition bundle, string[] serviceNames)
    {
        // SequenceEqual is order-sensitive and ordinal. The same names in a different order, or
        // with different letter case, throw.
        if (!serviceNames.SequenceEqual(bundle.ServiceNames, StringComparer.Ordinal))
            throw new ArgumentException("The startup bundle requires its exact declared service names.", nameof(serviceNames));
        return ScmServiceStartupBundleFactory.CreateNative(bundle);
    }

    /// <summary>
    /// Rebuilds the NetBIOS composite so that it resets to Windows defaults instead of applying its
    /// own values. The shape checks come first, so the children are never touched unless they
    /// match.
    /// </summary>
    internal static MoldsCompositeTweak NetbiosWindowsDefaultReset(MoldsCompositeTweak original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The pattern variables interfaces and lmhosts are only used after this condition fails.
        // The throw therefore guarantees that both are bound and hold the two declared child ids
        // in that order. The ?. guards treat a child with null Metadata as a mismatch.
        if (original.Metadata.Id != "molds.network.disable-netbios" || original.Children.Count != 2 || original.Children[0] is not MoldsDynamicMachineRegistryTweak interfaces || interfaces.Metadata?.Id != "molds.network.disable-netbios.interfaces" || original.Children[1] is not MoldsDynamicMachineRegistryTweak lmhosts || lmhosts.Metadata?.Id != "molds.network.disable-netbios.lmhosts")
            throw new NotSupportedException("The NetBIOS reset requires the declared interface and LMHOSTS children.");
        // The original metadata is kept. Both children are replaced by their reset forms, with the
        // LMHOSTS child taking the service defaults declared for the parent id, and receipt
        // metadata describing what the reset undoes is attached.
        return new MoldsCompositeTweak(original.Metadata, [interfaces.CreateNetBtWindowsDefaultReset(), lmhosts.CreateWindowsDefaultReset(Molds.Core.Domain.WindowsDefaultTransportResetDefinitions.ServiceDefaults("molds.network.disable-netbios"))]) { ResetReceiptMetadata = Molds.Core.Domain.WindowsDefaultTransportResetDefinitions.ReceiptMetadata(Molds.Core.Domain.WindowsDefaultResetTransport.NetbiosOverTcpip, "NetBIOS over TCP/IP disabled (NetbiosOptions 2) on the selected interfaces and the LMHOSTS helper startup found before the reset") };
    }

    /// <summary>
    /// Builds an internal child tweak that always targets Start 4 and needs at least one existing
    /// key. Service names go to the tweak only for the LMHOSTS child; other ids pass null.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak ServiceStartChild(string id, string[] serviceNames, IMoldsServiceRegistryBackend? serviceBackend = null)
    {
        // MC names the child after its id. Only the LMHOSTS child gets a replacement description.
        var metadata = id == "molds.network.disable-netbios.lmhosts"
            ? MC(id) with { Description = "Sets LMHOSTS startup to Disabled only; the running helper may continue." }
            : MC(id);
        return new MoldsDynamicMachineRegistryTweak(metadata, () => ExistingServiceKeys(serviceNames), [DV("Start", 4)], 1, serviceNames: id == "molds.network.disable-netbios.lmhosts" ? serviceNames : null, serviceBackend: serviceBackend);
    }

    /// <summary>
    /// Returns null when supported, otherwise a reason string. Support requires at least one
    /// display-class key and an existing display-driver service key. The Count test short-circuits,
    /// so the registry probe runs only when keys exist.
    /// </summary>
    private static string? NvidiaUnsupportedReason(TweakExecutionContext context)
    {
        if (MoldsDynamicRegistrySelectors.NvidiaDisplayClassKeys().Count <= 0 || !RegistryKeyExists(@"SYSTEM\CurrentControlSet\Services\nvlddmkm"))
            return "No compatible NVIDIA display-driver target was detected on this system.";
        return null;
    }

    /// <summary>
    /// Turns each name into an HKLM service key path and keeps only the keys that open, preserving
    /// order. For example, ["A","B"] with only B installed yields one path, for B.
    /// </summary>
    private static IReadOnlyList<string> ExistingServiceKeys(params string[] names) => names.Select(name => $@"SYSTEM\CurrentControlSet\Services\{name}").Where(RegistryKeyExists).ToArray();
    /// <summary>
    /// Same filter as ExistingServiceKeys, applied to full paths instead of service names.
    /// </summary>
    private static IReadOnlyList<string> ExistingRegistryKeys(params string[] paths) => paths.Where(RegistryKeyExists).ToArray();

    /// <summary>
    /// Opens the key read-only and disposes it immediately; a null handle means the key is absent.
    /// Permission failures from OpenSubKey surface as exceptions rather than false.
    /// </summary>
    private static bool RegistryKeyExists(string path)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, false);
        return key is not null;
    }

    /// <summary>
    /// LM and CU build DWORD targets in the machine and current-user hives; the String variants
    /// below build REG_SZ targets.
    /// </summary>
    private static MoldsRegistryTarget LM(string path, string name, int value) => new(MoldsRegistryHive.LocalMachine, path, name, RegistryValueKind.DWord, value);
    private static MoldsRegistryTarget CU(string path, string name, int value) => new(MoldsRegistryHive.CurrentUser, path, name, RegistryValueKind.DWord, value);
    private static MoldsRegistryTarget LMString(string path, string name, string value) => new(MoldsRegistryHive.LocalMachine, path, name, RegistryValueKind.String, value);
    private static MoldsRegistryTarget CUString(string path, string name, string value) => new(MoldsRegistryHive.CurrentUser, path, name, RegistryValueKind.String, value);
    /// <summary>
    /// DV and DD both build a named DWORD value; DS builds a string value.
    /// </summary>
    private static MoldsDynamicRegistryValue DV(string name, int value) => new(name, RegistryValueKind.DWord, value);
    private static MoldsDynamicRegistryValue DD(string name, int value) => new(name, RegistryValueKind.DWord, value);
    private static MoldsDynamicRegistryValue DS(string name, string value) => new(name, RegistryValueKind.String, value);
    /// <summary>
    /// Base metadata for most tweaks. The restart flag drives both RequiresRestart and the
    /// reversibility choice: false gives Simple, true gives SnapshotAndRestart.
    /// </summary>
    private static TweakMetadata M(string id, string name, string description, bool restart = false) => new()
    {
        Id = id,
        Name = name,
        Description = description,
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Advanced,
        Reversibility = restart ? Reversibility.SnapshotAndRestart : Reversibility.Simple,
        RequiresRestart = restart,
        Evidence = ["Reference 2026.714.3.0 controlled before/after audit", "MOLDS exact-state restore"]
    };
    /// <summary>
    /// Starts from M without a restart, and replaces the second Evidence entry with the caller's
    /// warning text.
    /// </summary>
    private static TweakMetadata MA(string id, string name, string description, string warning) => M(id, name, description) with
    {
        Decision = ProductDecision.Advanced,
        Evidence = ["Reference 2026.714.3.0 controlled before/after audit", warning]
    };
    /// <summary>
    /// Like M, but forwards the restart flag, so a restarting tweak keeps SnapshotAndRestart.
    /// </summary>
    private static TweakMetadata MW(string id, string name, string description, bool restart = false) => M(id, name, description, restart) with
    {
        Decision = ProductDecision.Advanced,
        Classification = TweakClassification.SafeAndDocumented
    };
    /// <summary>
    /// Marks a row as Informational and ReadOnly, with evidence stating that no mutation is
    /// performed.
    /// </summary>
    private static TweakMetadata MReadOnly(string id, string name, string description) => new()
    {
        Id = id,
        Name = name,
        Description = description,
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Informational,
        Reversibility = Reversibility.ReadOnly,
        Evidence = ["Reference visible row preserved", "No unverified mutation is invented"]
    };
    /// <summary>
    /// Advanced decision but ReadOnly reversibility, since the direct action records no state to
    /// restore.
    /// </summary>
    private static TweakMetadata MAction(string id, string name, string description) => new()
    {
        Id = id,
        Name = name,
        Description = description,
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ReadOnly,
        Evidence = ["Reference direct action audited"]
    };

    /// <summary>
    /// Metadata for internal children. The id doubles as the name, and no Evidence is set, so it
    /// keeps the record's default.
    /// </summary>
    private static TweakMetadata MC(string id, bool restart = false) => new()
    {
        Id = id,
        Name = id,
        Description = "Internal exact-state child operation.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Advanced,
        Reversibility = restart ? Reversibility.SnapshotAndRestart : Reversibility.Simple,
        RequiresRestart = restart
    };

    /// <summary>
    /// The production stores are built from the targets alone. The testing variants below feed the
    /// same Create methods with injected delegates, so the tweak logic under test is the same in
    /// both paths.
    /// </summary>
    internal static ITweak TypingInsights()
        => CreateTypingInsights(new CurrentUserRegistryPreferenceGroupStore(TypingInsightsTargets()));

    internal static ITweak InkCollection()
        => CreateInkCollection(new CurrentUserRegistryPreferenceGroupStore(InkCollectionTargets()));

    internal static ITweak ContactHarvesting()
        => CreateContactHarvesting(new CurrentUserRegistryPreferenceGroupStore(ContactHarvestingTargets()));

    /// <summary>
    /// Capture, value writes, empty-key removal and context reads are all replaced, so tests never
    /// touch the real current-user hive.
    /// </summary>
    internal static ITweak TypingInsightsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateTypingInsights(InputPreferenceStoreForTesting(TypingInsightsTargets(), capture, writeValue, removeEmptyKey, readContext));

    internal static ITweak InkCollectionForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateInkCollection(InputPreferenceStoreForTesting(InkCollectionTargets(), capture, writeValue, removeEmptyKey, readContext));

    internal static ITweak ContactHarvestingForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
        => CreateContactHarvesting(InputPreferenceStoreForTesting(ContactHarvestingTargets(), capture, writeValue, removeEmptyKey, readContext));

    /// <summary>
    /// Fails fast with ArgumentNullException naming the missing delegate before the store is built.
    /// The targets always come from the local arrays.
    /// </summary>
    private static CurrentUserRegistryPreferenceGroupStore InputPreferenceStoreForTesting(
        IReadOnlyCollection<CurrentUserRegistryPreferenceTarget> targets,
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return new CurrentUserRegistryPreferenceGroupStore(targets, capture, writeValue, removeEmptyKey, readContext);
    }

    /// <summary>
    /// Each entry pairs a key path relative to the current user with a value name and a DWORD
    /// number.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] TypingInsightsTargets() =>
    [
        new("Software\\Microsoft\\Input\\Settings", "InsightsEnabled", 0)
    ];

    /// <summary>
    /// All three entries share one store, so the three values are handled as a single group rather
    /// than as separate tweaks.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] InkCollectionTargets() =>
    [
        new("Software\\Microsoft\\InputPersonalization", "RestrictImplicitInkCollection", 1),
        new("Software\\Microsoft\\InputPersonalization", "RestrictImplicitTextCollection", 1),
        new("Software\\Microsoft\\Personalization\\Settings", "AcceptedPrivacyPolicy", 0)
    ];

    /// <summary>
    /// A single-value group under a nested key path.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] ContactHarvestingTargets() =>
    [
        new("Software\\Microsoft\\InputPersonalization\\TrainedDataStore", "HarvestContacts", 0)
    ];
}
