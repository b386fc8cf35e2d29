using System.Text.Json;
using System.Runtime.InteropServices;
using MicrosoftWin32 = global::Microsoft.Win32;
using Molds.Core;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Items whose description says Unavailable still carry a real command; availability is decided
    /// outside this list.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateCleanup()
    {
        // The full path to the inbox Windows PowerShell is used so a different powershell.exe
        // earlier on PATH is never run.
        var windowsPowerShell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // Every command below runs with ErrorAction SilentlyContinue, so locked or missing files
        // are skipped and the action still reports completion.
        return
        [
            new MoldsProcessActionTweak(MAction("molds.cleanup.cleanmgr", "Windows Clean Manager", "Manual Windows Disk Cleanup workflow. MOLDS does not acquire or restore choices or deleted contents from that window."), Path.Combine(Environment.SystemDirectory, "cleanmgr.exe"), string.Empty, true, "Windows Disk Cleanup was opened."),
            new MoldsCommandActionTweak(MAction("molds.cleanup.prefetch", "Clear Prefetched Files", "Unavailable: Prefetch cleanup needs a qualified preview, content-loss model and service-state verification."), windowsPowerShell, ["-NoProfile", "-NonInteractive", "-Command", "$svc=Get-Service -Name SysMain -ErrorAction SilentlyContinue; $wasRunning=($null -ne $svc -and $svc.Status -eq 'Running'); try { if($wasRunning){Stop-Service -Name SysMain -Force -ErrorAction SilentlyContinue}; Get-ChildItem -LiteralPath (Join-Path $env:SystemRoot 'Prefetch') -Force -ErrorAction SilentlyContinue | Remove-Item -Force -Recurse -ErrorAction SilentlyContinue } finally { if($wasRunning){Start-Service -Name SysMain -ErrorAction SilentlyContinue} }"]),
            new MoldsCommandActionTweak(MAction("molds.cleanup.temp", "Clear Temporary Files", "Unavailable: temporary-file deletion needs a qualified content-loss model; read-only preview is available in Details."), windowsPowerShell, ["-NoProfile", "-NonInteractive", "-Command", "$paths=@($env:TEMP,(Join-Path $env:SystemRoot 'Temp')); foreach($p in $paths){Get-ChildItem -LiteralPath $p -Force -ErrorAction SilentlyContinue | Remove-Item -Force -Recurse -ErrorAction SilentlyContinue}"]),
            new MoldsCommandActionTweak(MAction("molds.cleanup.logs", "Clear Log Files", "Unavailable: log-file cleanup needs a qualified preview and recovery model. Deleted logs cannot be restored by MOLDS."), windowsPowerShell, ["-NoProfile", "-NonInteractive", "-Command", "Get-ChildItem -LiteralPath (Join-Path $env:SystemRoot 'System32\\LogFiles') -Filter *.log -File -Recurse -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue"]),
            new MoldsCommandActionTweak(MAction("molds.cleanup.recycle-bin", "Empty Recycle Bin", "Unavailable: permanently emptying the current user's bins on all drives needs a qualified workflow; Details reads system-drive totals only."), windowsPowerShell, ["-NoProfile", "-NonInteractive", "-Command", "Clear-RecycleBin -Force -ErrorAction SilentlyContinue"])
        ];
    }

    /// <summary>
    /// Order here is the display order; the Explorer restart stays last so it follows the shell
    /// edits above it.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateAppearance() =>
    [
        new MoldsProcessActionTweak(MAction("molds.appearance.visual-effects", "Adjust Windows Visual Effects", "Manual Windows Performance Options workflow. MOLDS does not back up or restore choices made in that window."), Path.Combine(Environment.SystemDirectory, "SystemPropertiesPerformance.exe"), string.Empty, true, "Windows Performance Options was opened."),
        DarkMode(),
        NotificationCenter(),
        R("molds.appearance.hide-network", "Hide Network in Explorer", "Stored user shell-pinning preference for Network. Explorer visibility is unverified; network services and shares are separate.", CU(@"Software\Classes\CLSID\{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "System.IsPinnedToNameSpaceTree", 0)),
        R("molds.appearance.hide-gallery", "Hide Gallery in Explorer", "Hides Gallery from the File Explorer navigation pane.", LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{E88865EA-0E1C-4E20-9AA6-EDCD0212C87C}", "HiddenByDefault", 1)),
        R("molds.appearance.hide-home", "Hide Home in Explorer", "Hides Home from the File Explorer navigation pane.", LM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\{F874310E-B6B7-47DC-BC84-B9E6B38F5903}", "HiddenByDefault", 1)),
        new MoldsRegistryBundleTweak(M("molds.appearance.hide-previous-versions", "Hide Restore Previous Versions", "Configures a shell-extension block for Previous Versions. Menu and properties-tab visibility are unverified; backup data is not deleted.", false) with { Decision = ProductDecision.Advanced, Classification = (TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive), Evidence = ["Selected stored Shell preference was observed historically; the current consumer, reach and contextual recovery remain unqualified."] }, [LMString(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked", "{596AB062-B4D2-4215-9F74-E9109B0A8153}", "")]),
        RS("molds.appearance.hide-quick-access", "Hide Pin to Quick Access", "Removes Pin to Quick access from Folder and Drive context menus.", CUString(@"Software\Classes\Folder\shell\pintohome", "ProgrammaticAccessOnly", ""), CUString(@"Software\Classes\Drive\shell\pintohome", "ProgrammaticAccessOnly", "")),
        HidePrint(),
        new MoldsRegistryKeyRemovalTweak(M("molds.appearance.hide-pin-start", "Hide Pin to Start", "Pin to Start context-menu customization. Current Windows behavior and exact recovery are unverified; changes are unavailable.", false), [
            @"SOFTWARE\Classes\exefile\shellex\ContextMenuHandlers\PintoStartScreen",
            @"SOFTWARE\Classes\Folder\shellex\ContextMenuHandlers\PintoStartScreen",
            @"SOFTWARE\Classes\Microsoft.Website\shellex\ContextMenuHandlers\PintoStartScreen",
            @"SOFTWARE\Classes\mscfile\shellex\ContextMenuHandlers\PintoStartScreen"]),
        new MoldsRegistryKeyRemovalTweak(M("molds.appearance.hide-share", "Hide Share from Context Menu", "Share context-menu customization. Current menu behavior and exact recovery are unverified; changes are unavailable.", false), [
            @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\ModernSharing",
            @"SOFTWARE\Classes\AllFilesystemObjects\shellex\ContextMenuHandlers\ModernSharing"]),
        new MoldsRegistryKeyRemovalTweak(M("molds.appearance.hide-library", "Hide Include in Library", "Include in Library context-menu customization. Current menu behavior and exact recovery are unverified; changes are unavailable.", false), [@"SOFTWARE\Classes\Folder\shellex\ContextMenuHandlers\Library Location"]),
        new MoldsProcessActionTweak(MAction("molds.appearance.restart-explorer", "Restart Explorer", "Unavailable shell refresh workflow. Explorer session identity and restart verification have not been qualified."), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "-shell", false, "File Explorer restart was requested.")
    ];
    /// <summary>
    /// A supplied io replaces the default registry access, which lets tests run this bundle without
    /// touching the real registry.
    /// </summary>
    internal static MoldsRegistryBundleTweak HidePrint(MoldsRegistryBundleIo? io = null)
    {
        // The evidence list is shown to users as supporting notes, so keep the link and the
        // recovery caveat together when editing.
        var metadata = M("molds.appearance.hide-print", "Hide Print from Context Menu", "Requests Print to be hidden from supported file menus. Printing remains available through apps and programmatically; some menus may differ.", false) with
        {
            Evidence = ["https://learn.microsoft.com/en-us/windows/win32/shell/context-menu-handlers", "Selected stored configuration is verified separately from effective menu visibility; no performance gain is established.", "Logical recovery covers the selected representation or absence. Default native mutation is unavailable until byte-exact acquisition and recovery are qualified."]
        };
        // One ProgrammaticAccessOnly string value is written under each path in HidePrintPaths;
        // adding or removing a path there changes this bundle with no edit here.
        return new MoldsRegistryBundleTweak(
            metadata,
            MoldsRegistryBundleTweak.HidePrintPaths.Select(path => LMString(path, "ProgrammaticAccessOnly", "")).ToArray(),
            exactStateContract: true,
            exactIo: io);
    }

    /// <summary>
    /// Both values must change together; setting only AppsUseLightTheme leaves the taskbar and
    /// system surfaces in light mode.
    /// </summary>
    internal static MoldsRegistryBundleTweak DarkMode(MoldsRegistryBundleIo? io = null) => new(M("molds.appearance.dark-mode", "Enable Dark Mode", "Sets the stored Windows app and system color preferences to dark mode. Individual apps may use their own theme.", false),
        [CU(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 0), CU(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0)], exactStateContract: true, exactIo: io);

    /// <summary>
    /// The policy is written in both the current-user and local-machine hives, so the restart flag
    /// is true and the machine write needs elevated rights.
    /// </summary>
    internal static MoldsRegistryBundleTweak NotificationCenter(MoldsRegistryBundleIo? io = null) => new(M("molds.appearance.disable-notification-center", "Disable Notification Center", "Configures the policy to remove Notification Center and the Windows 11 taskbar calendar. A restart is required for effect; toast delivery is controlled separately.", true),
        [CU(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter", 1), LM(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter", 1)], exactStateContract: true, exactIo: io);

    /// <summary>
    /// The support delegate returns the reason the change is refused for a given context.
    /// </summary>
    internal static MoldsRegistryBundleTweak SmartScreenShellPolicy(MoldsRegistryBundleIo? io = null, Func<TweakExecutionContext, string>? support = null)
    {
        const string unqualified = "Current Windows shell-policy support and exact native contextual recovery are not qualified. The declared configuration remains an Advanced research opportunity; this option is unavailable for changes.";
        var metadata = MW("molds.mitigations.smartscreen", "Disable SmartScreen", "Requests the Windows shell app-reputation policy to be disabled. Protection is reduced where this policy applies; effective behavior is not verified.", false);
        // A single machine policy value; 0 requests SmartScreen off.
        IReadOnlyList<MoldsRegistryTarget> targets = [LM(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", 0)];
        // A null support delegate means every context is refused with the fixed unqualified text;
        // a supplied delegate replaces that check entirely.
        var deny = support ?? (_ => unqualified);
        // Without an injected io, every registry operation throws the same unqualified message, so
        // even a caller that passes a permissive support delegate cannot read or write
        // EnableSmartScreen through the default bundle.
        return new(metadata, targets, deny, true, io ?? new MoldsRegistryBundleIo(_ => throw new InvalidOperationException(unqualified), () => throw new InvalidOperationException(unqualified), (_, _) => throw new InvalidOperationException(unqualified), (_, _, _) => throw new InvalidOperationException(unqualified)));
    }

    /// <summary>
    /// R and RS build identical bundles with no restart; RS is kept as a separate name for
    /// string-valued targets.
    /// </summary>
    private static MoldsRegistryBundleTweak R(string id, string name, string description, params MoldsRegistryTarget[] targets) => new(M(id, name, description, false), targets);
    /// <summary>
    /// Writes 38 to Win32PrioritySeparation as a fixed preset; the user's previous value is
    /// whatever the bundle captures before mutation.
    /// </summary>
    internal static MoldsRegistryBundleTweak ProcessScheduling(MoldsRegistryBundleIo? io=null)=>new(M("molds.advanced.process-scheduling","Process Scheduling","Selects a foreground scheduling preset. Compare it with your current policy; improvements are not guaranteed.",false) with{Classification=(TweakClassification.Experimental | TweakClassification.VersionSensitive),Decision=ProductDecision.Advanced},[LM(@"SYSTEM\CurrentControlSet\Control\PriorityControl","Win32PrioritySeparation",38)],exactStateContract:true,exactIo:io);
    /// <summary>
    /// This overload differs only by the restart flag; overload resolution picks it when a bool
    /// precedes the targets.
    /// </summary>
    private static MoldsRegistryBundleTweak R(string id, string name, string description, bool restart, params MoldsRegistryTarget[] targets) => new(M(id, name, description, restart), targets);
    private static MoldsRegistryBundleTweak RW(string id, string name, string description, bool restart, params MoldsRegistryTarget[] targets) => new(MW(id, name, description, restart), targets);
    private static MoldsRegistryBundleTweak RS(string id, string name, string description, params MoldsRegistryTarget[] targets) => new(M(id, name, description, false), targets);
    /// <summary>
    /// The deny-location id gets its own evidence line because its documentation covers Allow, not
    /// Deny; every other id gets the generic privacy CSP note. Renaming that id silently switches
    /// it to the generic text.
    /// </summary>
    private static MoldsRegistryBundleTweak RSPrivacyConsent(string id, string name, string description, params MoldsRegistryTarget[] targets) => new(
        M(id, name, description, false) with { Classification = (TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive), Decision = ProductDecision.Advanced,
            Evidence = ["Historical reference audit 2026.714.3.0 observed the requested machine ConsentStore value; OFF deleted that value rather than proving original recovery.",
                "Effective capability access, supported systems and policy precedence for this direct machine consent configuration are not qualified.",
                "Microsoft AppPrivacy policy mappings are distinct mechanisms; they do not qualify this ConsentStore transport.",
                id == "molds.privacy.deny-location"
                    ? "Microsoft documents machine location ConsentStore Allow for location-redirection configuration; that does not qualify generic Deny behavior. https://learn.microsoft.com/azure/virtual-desktop/redirection-configure-location"
                    : "Selected Microsoft capability documentation does not establish this direct machine ConsentStore Deny contract. https://learn.microsoft.com/windows/client-management/mdm/policy-csp-privacy"] }, targets);
    /// <summary>
    /// Blocked entries use read-only metadata and carry the reason shown instead of any change.
    /// </summary>
    private static MoldsBlockedTweak B(string id, string name, string description, string reason) => new(MReadOnly(id, name, description), reason);
    /// <summary>
    /// The interface child is shared with the composite, so a backend passed to the composite
    /// reaches this tweak too.
    /// </summary>
    internal static MoldsDynamicMachineRegistryTweak NetbiosInterfaces(IMoldsNetBtRegistryBackend? backend = null) =>
        new(MC("molds.network.disable-netbios.interfaces", false),
            MoldsDynamicRegistrySelectors.NetBtInterfaceKeys, [DV("NetbiosOptions", 2)], 1, MoldsDynamicRegistryTargetSemantics.NetBtInterfaces, netBtBackend: backend);

    internal static MoldsCompositeTweak NetbiosComposite(IMoldsNetBtRegistryBackend? interfaceBackend = null, IMoldsServiceRegistryBackend? serviceBackend = null) =>
        new(M("molds.network.disable-netbios", "Disable NetBIOS over TCP/IP", "Sets detected NetBIOS interface configuration and LMHOSTS startup. Legacy file sharing, printing and network logon can be affected; the running helper may continue.", false)
                with
            {
                // These overrides replace the defaults produced by M, so the composite is Advanced
                // and restorable-to-absent even though its children were built with their own
                // metadata.
                Classification = (TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive),
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.ComplexRecovery,
                Evidence = [
                    "Selected NetBIOS interface configuration and LMHOSTS Start are separate resources.",
                    "Native adapter identity, durable composite ownership and exact recovery remain unqualified; runtime is not inferred from stored values."
                ]
            },
            NetbiosInterfaces(interfaceBackend), serviceBackend is null
                ? ServiceStartChild("molds.network.disable-netbios.lmhosts", ["lmhosts"])
                : ServiceStartChild("molds.network.disable-netbios.lmhosts", ["lmhosts"], serviceBackend));

    /// <summary>
    /// Maps a catalog id to the Windows service name it controls; any id not listed, including a
    /// near-miss spelling, yields null, so callers must treat null as "no service". Names are
    /// compared exactly, so case matters.
    /// </summary>
    internal static string? NvidiaStartupServiceName(string id) => id switch { "molds.nvidia.service-nvmoduletracker" => "NvModuleTracker", "molds.nvidia.service-nvvad" => "Nvvad_WaveExtensible", "molds.nvidia.service-nvvhci" => "Nvvhci", _ => null };
    /// <summary>
    /// Same contract as the Nvidia map: exact id match or null. The second name contains spaces and
    /// is passed as a whole service name, not split.
    /// </summary>
    internal static string? RadeonStartupServiceName(string id) => id switch { "molds.radeon.service-amdlog" => "amdlog", "molds.radeon.service-log-utility" => "AMD Log Utility", _ => null };
}
