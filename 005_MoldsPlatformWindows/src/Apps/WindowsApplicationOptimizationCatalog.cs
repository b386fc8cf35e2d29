/*
 * Holds a fixed table of per-application optimization definitions and answers questions about it
 * for the rest of the platform layer. Each definition declares registry values, services,
 * scheduled tasks, INI keys and quarantine paths. Each of these targets carries the lowest
 * optimization level that selects it, and each definition also carries user-facing summaries and a
 * warning. CreateAll turns every definition into an ITweak, sending four ids to dedicated recipe
 * factories, and FileRecipeDefinition gives those factories a snapshot of their entry. The
 * remaining methods find entries by id, mostly ignoring case, and derive registry target lists, a
 * per-level audit matrix and display text; none of them change the table.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Lookups differ in strictness. DescribeDeclaredRegistryTargets uses SingleOrDefault and
/// FileRecipeDefinition uses Single, so they would throw if two entries shared an id. The display
/// helpers use FirstOrDefault and fall back to text instead. FileRecipeDefinition matches ids
/// exactly, while every other lookup ignores case.
/// </summary>
public static class WindowsApplicationOptimizationCatalog
{
    /// <summary>
    /// Each id is the key matched against a definition's Id and also a constant pattern in
    /// CreateAll's switch. That switch compares strings exactly, so an entry is routed to its
    /// dedicated factory only if its Id is assigned from these constants, as every entry in
    /// Definitions does.
    /// </summary>
    public const string AdobeId = "apps.optimize-adobe";
    public const string BraveId = "apps.optimize-brave";
    public const string DiscordId = "apps.optimize-discord";
    public const string FirefoxId = "apps.optimize-firefox";
    public const string ChromeId = "apps.optimize-chrome";
    public const string EdgeId = "apps.optimize-edge";
    public const string ObsId = "apps.optimize-obs";
    public const string SpotifyId = "apps.optimize-spotify";
    public const string StreamlabsId = "apps.optimize-streamlabs";

    /// <summary>
    /// Lists every registry value location one application declares, at any level, as
    /// MutationTarget values. Current and historical targets are included, each entry is checked
    /// for completeness, the hive is abbreviated, and duplicates are removed. A null id throws
    /// ArgumentNullException. An id matching no entry, compared without case, throws
    /// ArgumentException.
    /// </summary>
    public static IReadOnlyCollection<MutationTarget> DescribeDeclaredRegistryTargets(string applicationId)
    {
        // The explicit null check gives null its own exception. Without it, the case-insensitive
        // comparison would simply find no match and report the id as an unknown application.
        ArgumentNullException.ThrowIfNull(applicationId);
        // SingleOrDefault would throw InvalidOperationException if two entries matched the same id
        // regardless of case. Ids must therefore stay unique under case-insensitive comparison,
        // not just exact comparison.
        var definition = Definitions.SingleOrDefault(definition =>
            string.Equals(definition.Id, applicationId, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(
                "The application Registry declaration is unavailable.",
                nameof(applicationId));
        // The results are gathered in a list before returning. One bad entry anywhere in the
        // sequence throws before anything is handed back, so a caller never sees a partial target
        // list.
        var targets = new List<MutationTarget>();
        // Historical targets come after current ones and are described too, so values declared
        // only for recovery still count as locations this application may touch. An example is the
        // BraveId entry's SafeBrowsingExtendedReportingEnabled, which appears only in
        // HistoricalRegistryTargets.
        foreach (var target in definition.RegistryTargets.Concat(definition.HistoricalRegistryTargets))
        {
            // A target is rejected if it is null, has a blank key path, has a null value name, or
            // carries a level or support boundary outside its enum, for example an integer cast to
            // the enum type. An empty value name passes this check; in the Windows registry an
            // empty name addresses a key's default value.
            if (target is null ||
                string.IsNullOrWhiteSpace(target.KeyPath) ||
                target.ValueName is null ||
                !Enum.IsDefined(target.MinimumLevel) ||
                !Enum.IsDefined(target.SupportBoundary))
            {
                throw new InvalidOperationException(
                    "The application Registry declaration is incomplete.");
            }

            // Only the current-user and local-machine hives are mapped, to the abbreviations HKCU
            // and HKLM. Any other hive fails the whole call rather than being skipped. Every
            // registry target declared in Definitions uses the local-machine hive.
            var hive = target.Hive switch
            {
                RegistryHive.CurrentUser => "HKCU",
                RegistryHive.LocalMachine => "HKLM",
                _ => throw new InvalidOperationException(
                    "The application Registry declaration uses an unsupported hive."),
            };
            // Only hive, key path and value name reach the MutationTarget. The declared data
            // value, minimum level and support boundary are dropped, so two entries that differ
            // only in data or level describe the same location.
            targets.Add(MutationTarget.RegistryValue(
                hive, target.KeyPath, target.ValueName));
        }

        // DistinctBy keeps the first target for each Identity, compared without case. Current
        // targets precede historical ones, so a current declaration wins over a historical one
        // with the same Identity. The array is wrapped read-only so callers cannot change it
        // through the returned interface.
        return Array.AsReadOnly(targets
            .DistinctBy(target => target.Identity, StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    /// <summary>
    /// Produces one tweak per definition, in table order. ObsId, DiscordId, SpotifyId and EdgeId
    /// are built by their own recipe factories. Every other entry (AdobeId, BraveId, FirefoxId,
    /// ChromeId and StreamlabsId) is wrapped in a newly constructed
    /// WindowsApplicationOptimizationTweak, so each call returns a new array.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll()
    {
        // The cast on the first arm gives the switch expression ITweak as its common result type,
        // so the differently typed factory results and the generic tweak can sit in one array.
        return Definitions.Select(definition =>
            definition.Id switch
            {
                ObsId => (ITweak)WindowsObsFileRecipeFactory.Create(),
                DiscordId => WindowsDiscordFileRecipeFactory.Create(),
                SpotifyId => WindowsSpotifyFileRecipeFactory.Create(),
                EdgeId => WindowsEdgeMixedRecipeFactory.Create(),
                _ => new WindowsApplicationOptimizationTweak(definition)
            }).ToArray();
    }
    /// <summary>
    /// Returns a copy of one entry for the recipe factories, matched by exact, case-sensitive id.
    /// The receiver of the with expression is evaluated before its initializers, so an unknown id
    /// throws ArgumentException before any of the Single calls run. Each collection is copied into
    /// a new array and wrapped read-only. The returned record therefore shares none of these
    /// collection instances with the catalog entry, although the target objects inside them are the
    /// same references.
    /// </summary>
    internal static ApplicationOptimizationDefinition FileRecipeDefinition(string id) =>
        (Definitions.SingleOrDefault(d => d.Id == id) ?? throw new ArgumentException(
            "Unknown application declaration.", nameof(id))) with
        {
            InstallEvidencePaths = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).InstallEvidencePaths.ToArray()),
            ProcessNames = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).ProcessNames.ToArray()),
            RegistryTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).RegistryTargets.ToArray()),
            HistoricalRegistryTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).HistoricalRegistryTargets.ToArray()),
            ServiceTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).ServiceTargets.ToArray()),
            TaskTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).TaskTargets.ToArray()),
            IniTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).IniTargets.ToArray()),
            QuarantineTargets = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).QuarantineTargets.ToArray()),
            Evidence = Array.AsReadOnly(
                Definitions.Single(d => d.Id == id).Evidence.ToArray())
        };


    /// <summary>
    /// Builds one audit row for every pairing of definition and value returned by Enum.GetValues,
    /// in table order and then enum order. For each row it counts the targets whose MinimumLevel
    /// compares at or below the row's level, and it lists the install evidence paths and the
    /// qualifying quarantine patterns. Registry targets are counted by distinct hive, key and value
    /// name, ignoring case, while the other categories are counted as declared. Historical registry
    /// targets are left out. For example, where both of the BraveId entry's MemorySaverModeSavings
    /// declarations qualify, they count as one registry target.
    /// </summary>
    public static IReadOnlyList<ApplicationOptimizationAuditRow> CreateAuditMatrix() =>
        Definitions.SelectMany(definition => Enum
            .GetValues<ApplicationOptimizationLevel>()
            .Select(level => new ApplicationOptimizationAuditRow(
                definition.Id,
                definition.DisplayName,
                level,
                definition.RegistryTargets.Where(target => target.MinimumLevel <= level)
                    .Select(target => $"{target.Hive}|{target.KeyPath}|{target.ValueName}")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                definition.ServiceTargets.Count(target => target.MinimumLevel <= level),
                definition.TaskTargets.Count(target => target.MinimumLevel <= level),
                definition.IniTargets.Count(target => target.MinimumLevel <= level),
                definition.QuarantineTargets.Count(target => target.MinimumLevel <= level),
                definition.InstallEvidencePaths.ToArray(),
                definition.QuarantineTargets.Where(target => target.MinimumLevel <= level)
                    .Select(target => target.PathPattern)
                    .ToArray())))
        .ToArray();

    /// <summary>
    /// The catalog itself. The field reference is readonly, but the array and its records are
    /// shared by every method here. Table order decides the order of CreateAll's tweaks and the
    /// audit rows. Each Id must be unique ignoring case, because the Single-based lookups throw on
    /// duplicates. Collection properties an entry leaves unset are whatever
    /// ApplicationOptimizationDefinition defaults them to, and the methods here enumerate them
    /// without null checks.
    /// </summary>
    static readonly ApplicationOptimizationDefinition[] Definitions =
    [
        new()
        {
            // The AdobeId entry declares no registry targets and is the only entry that sets
            // CloseProcessTree, here to false. Its updater services and tasks are gated at
            // Aggressive, and its log folders are quarantined from Balanced. CreateAll has no
            // dedicated factory for it, so it becomes a WindowsApplicationOptimizationTweak built
            // from this record.
            Id = AdobeId,
            DisplayName = "Optimize Adobe Creative Cloud",
            Description = "Offers explicit Creative Cloud log maintenance and updater controls. Applications can close during maintenance; Genuine validation components are excluded from new optimization targets.",
            InstallEvidencePaths =
            [
                @"%ProgramFiles%\Adobe\Adobe Creative Cloud\ACC\Creative Cloud.exe",
                @"%ProgramFiles(x86)%\Adobe\Adobe Creative Cloud\ACC\Creative Cloud.exe",
                @"%CommonProgramFiles%\Adobe",
                @"%CommonProgramFiles(x86)%\Adobe"
            ],
            ProcessNames = ["Creative Cloud", "CCXProcess", "CoreSync", "Adobe Desktop Service", "AdobeIPCBroker"],
            CloseProcessTree = false,
            TaskTargets =
            [
                new ApplicationTaskTarget(@"*Adobe*Update*", ApplicationOptimizationLevel.Aggressive),
                new ApplicationTaskTarget(@"*Adobe Acrobat Update Task*", ApplicationOptimizationLevel.Aggressive)
            ],
            ServiceTargets =
            [
                new ApplicationServiceTarget(@"AdobeUpdateService", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"AdobeARMservice", ApplicationOptimizationLevel.Aggressive)
            ],
            QuarantineTargets =
            [
                new ApplicationQuarantineTarget(@"%LocalAppData%\Adobe\OOBE\logs", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\Adobe\Creative Cloud Libraries\Logs", ApplicationOptimizationLevel.Balanced, false)
            ],
            Evidence =
            [
                "Adobe documents update control through Creative Cloud and enterprise package policies; forced service changes are therefore Advanced, never a silent default.",
                "Adobe documents Genuine Service as authenticity verification. Genuine services, tasks, directories and the AdobeGCClient process are excluded from new optimization targets.",
                "Log maintenance can close the listed Creative Cloud processes, interrupting synchronization or application activity. Adobe process trees are not terminated.",
                "No Adobe sign-in startup entry is changed in Apps; startup ownership remains a separate MOLDS section."
            ],
            BalancedSummary = "Quarantines Creative Cloud logs and can close the listed application processes while handling those logs, interrupting synchronization or active work. Updater targets, projects and startup entries are excluded.",
            AggressiveSummary = "Also disables Adobe updater services and tasks and closes the listed background processes. Applications remain installed; synchronization can stop and update checks become manual. Genuine validation components are not optimization targets.",
            MaximumSummary = "Uses the same Adobe targets as Aggressive; no additional mutation is included. Genuine validation components remain outside the optimization targets.",
            MaximumWarning = "Uses the same scope as Aggressive. Applications can close, synchronization can stop and updates require manual checks. Restoring configuration does not recover closed sessions or unsaved work."
        },
        new()
        {
            Id = BraveId,
            DisplayName = "Optimize Brave",
            Description = "Coordinates documented Chromium resource, background and metrics policies with Brave feature and updater control. Shields, Safe Browsing, profiles, extensions, passwords, and browsing data remain outside every level.",
            InstallEvidencePaths =
            [
                @"%ProgramFiles%\BraveSoftware\Brave-Browser\Application\brave.exe",
                @"%ProgramFiles(x86)%\BraveSoftware\Brave-Browser\Application\brave.exe",
                @"%LocalAppData%\BraveSoftware\Brave-Browser\Application\brave.exe"
            ],
            ProcessNames = ["brave", "BraveUpdate", "BraveCrashHandler", "BraveCrashHandler64"],
            RegistryTargets =
            [
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BackgroundModeEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "MetricsReportingEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "HighEfficiencyModeEnabled", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "MemorySaverModeSavings", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveStatsPingEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveP3AEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "UrlKeyedAnonymizedDataCollectionEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "IntensiveWakeUpThrottlingEnabled", 1, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveNewsDisabled", 1, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveAIChatEnabled", 0, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveTalkDisabled", 1, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "MemorySaverModeSavings", 2, ApplicationOptimizationLevel.Maximum),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveRewardsDisabled", 1, ApplicationOptimizationLevel.Maximum),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveWalletDisabled", 1, ApplicationOptimizationLevel.Maximum),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "BraveVPNDisabled", 1, ApplicationOptimizationLevel.Maximum),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "TorDisabled", 1, ApplicationOptimizationLevel.Maximum)
            ],
            HistoricalRegistryTargets =
            [
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\BraveSoftware\Brave", "SafeBrowsingExtendedReportingEnabled", 0, ApplicationOptimizationLevel.Balanced)
            ],
            ServiceTargets =
            [
                new ApplicationServiceTarget(@"brave", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"bravem", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"BraveElevationService", ApplicationOptimizationLevel.Aggressive)
            ],
            TaskTargets = [new ApplicationTaskTarget(@"*BraveSoftwareUpdateTask*", ApplicationOptimizationLevel.Aggressive)],
            QuarantineTargets =
            [
                new(@"%LocalAppData%\BraveSoftware\Brave-Browser\User Data\Crashpad\reports", ApplicationOptimizationLevel.Balanced, false),
                new(@"%ProgramFiles%\BraveSoftware\Update", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles(x86)%\BraveSoftware\Update", ApplicationOptimizationLevel.Maximum, false),
                new(@"%LocalAppData%\BraveSoftware\Update", ApplicationOptimizationLevel.Maximum, false)
            ],
            Evidence =
            [
                "Brave supports Chromium enterprise policies. Its acquired official templates define the selected Stats Ping, P3A, News, Talk, Rewards, Wallet, VPN, AI Chat and Tor controls; installed consumer support still needs validation. Removed extended Safe Browsing reporting is excluded from fresh selection and retained only for recovery of former originals.",
                "Memory Saver requests background-tab discarding; savings levels are 0 moderate, 1 balanced and 2 maximum. Intensive wake-up throttling can delay background-page work and requires a full browser restart for consistent renderer policy consumption. Configuration is not measured performance benefit.",
                "Brave updater services and tasks are preserved at Balanced level because disabling them delays browser security updates.",
                "Normal browsing profile files, Shields, Safe Browsing, extensions, passwords, bookmarks, cookies, history and sign-in data are not explicit quarantine targets. The selected Crashpad reports subfolder is within User Data. Closing processes does not preserve active sessions or unsaved work."
            ],
            BalancedSummary = "Requests balanced Memory Saver, background-mode and selected reporting policies, and quarantines detected pending crash reports. Moving reports can close Brave and child processes, interrupting active sessions or work. Updater service, task and folder changes and normal browsing profile files are excluded at this level.",
            AggressiveSummary = "Also enables intensive background-tab timer throttling, disables optional News, Talk and AI Chat surfaces, closes Brave, and disables detected Brave Update services and scheduled tasks. Background update routes can stop; the installed updater and a working manual-update route are not verified.",
            MaximumSummary = "Also selects maximum Memory Saver, disables Rewards, Wallet, VPN and Tor, and quarantines detected Brave updater folders while preserving the browser application and every profile.",
            MaximumWarning = "Automatic security updates stop, optional Brave features are disabled, background tabs can reload more often, and background website work can be delayed. Profiles and accounts are deliberately not erased."
        },
        new()
        {
            Id = DiscordId,
            Classification = Molds.Core.Domain.TweakClassification.Experimental,
            DisplayName = "Optimize Discord",
            Description = "Relocates selected Discord logs, crash reports and caches, with optional updater and locale-pack relocation. Discord must be closed before file changes; runtime effects and exact session recovery are not verified.",
            InstallEvidencePaths = [@"%LocalAppData%\Discord\Update.exe", @"%LocalAppData%\Discord\app-*\Discord.exe", @"%AppData%\discord"],
            ProcessNames = ["Discord"],
            QuarantineTargets =
            [
                new ApplicationQuarantineTarget(@"%AppData%\discord\logs", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\Crashpad\reports", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\Code Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\GPUCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\DawnCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\DawnGraphiteCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\discord\DawnWebGPUCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Discord\Update.exe", ApplicationOptimizationLevel.Aggressive, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Discord\packages", ApplicationOptimizationLevel.Aggressive, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Discord\app-*\locales\*.pak", ApplicationOptimizationLevel.Maximum, true)
            ],
            Evidence =
            [
                "Discord identifies its logs as diagnostic evidence; Balanced quarantines them instead of permanently deleting them.",
                "For a Squirrel-installed client, relocating Update.exe and packages can interrupt that update route and shortcuts that use Update.exe. The current installed package and other update paths are not verified.",
                "Modules, settings, databases and startup entries are not selected. This recipe does not close Discord; save work and close it before file changes. Restoring files cannot recover ended sessions."
            ],
            BalancedSummary = "Relocates selected logs, crash reports and renderer caches only after Discord is closed. Updater, modules, settings, locales and startup entries are not selected; performance benefit is not verified.",
            AggressiveSummary = "Also relocates Update.exe and package staging after Discord is closed. Squirrel updates and shortcuts can fail until restored; the installed updater's behavior is not verified.",
            MaximumSummary = "Also selects locale packs for relocation after required languages are explicitly identified. Other languages may be unavailable; Discord's active locale is not verified.",
            MaximumWarning = "Save your work and close Discord before file changes. Updater-dependent launches can fail, and languages or support logs may become unavailable. Restoring files does not recover ended calls, streams or unsaved work; runtime recovery is not verified."
        },
        new()
        {
            Id = FirefoxId,
            DisplayName = "Optimize Mozilla Firefox",
            Description = "Configures Firefox telemetry/update policies and optional service, task and crash-tool controls. Profile files are not targeted; running sessions can be force-closed.",
            InstallEvidencePaths = [@"%ProgramFiles%\Mozilla Firefox\firefox.exe", @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe", @"%AppData%\Mozilla\Firefox"],
            ProcessNames = ["firefox"],
            RegistryTargets =
            [
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Mozilla\Firefox", "DisableTelemetry", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Mozilla\Firefox", "BackgroundAppUpdate", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Mozilla\Firefox", "ManualAppUpdateOnly", 1, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Mozilla\Firefox", "DisableAppUpdate", 1, ApplicationOptimizationLevel.Maximum)
            ],
            ServiceTargets = [new ApplicationServiceTarget(@"MozillaMaintenance", ApplicationOptimizationLevel.Aggressive)],
            TaskTargets =
            [
                new ApplicationTaskTarget(@"*Firefox Background Update*", ApplicationOptimizationLevel.Aggressive),
                new ApplicationTaskTarget(@"*Firefox Default Browser Agent*", ApplicationOptimizationLevel.Aggressive)
            ],
            QuarantineTargets =
            [
                new(@"%AppData%\Mozilla\Firefox\Crash Reports\pending", ApplicationOptimizationLevel.Balanced, false),
                new(@"%ProgramFiles%\Mozilla Firefox\maintenanceservice.exe", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles(x86)%\Mozilla Firefox\maintenanceservice.exe", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles%\Mozilla Firefox\crashreporter.exe", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles(x86)%\Mozilla Firefox\crashreporter.exe", ApplicationOptimizationLevel.Maximum, false)
            ],
            Evidence =
            [
                "Mozilla enterprise policies: DisableTelemetry, BackgroundAppUpdate, ManualAppUpdateOnly, and DisableAppUpdate.",
                "Mozilla notes that disabling telemetry also prevents local telemetry storage and does not recommend doing so; MOLDS exposes the trade-off.",
                "Firefox profiles, extensions, credentials, bookmarks, history, cookies, and startup entries remain outside the transaction."
            ],
            BalancedSummary = "Sets Firefox telemetry/background-update policies and quarantines pending reports. Moving reports force-closes Firefox and can lose unsaved work; interactive updates remain outside these policies.",
            AggressiveSummary = "Also requests manual-only Firefox updates and disables detected update/default-browser-agent tasks and MozillaMaintenance, which is shared with Thunderbird. Firefox is force-closed.",
            MaximumSummary = "Also disables Firefox self-updates and quarantines detected maintenance and crash-report executables.",
            MaximumWarning = "Firefox self-updates and acquired crash-reporting tools can stop. Updates may need manual deployment; restore does not recover unsaved sessions."
        },
        new()
        {
            Id = ChromeId,
            DisplayName = "Optimize Google Chrome",
            Description = "Requests selected Chrome background, reporting and tab-memory policies with optional Google Updater control. Normal browsing profile files are excluded; stored configuration does not verify browser behavior.",
            InstallEvidencePaths = [@"%ProgramFiles%\Google\Chrome\Application\chrome.exe", @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe", @"%LocalAppData%\Google\Chrome\Application\chrome.exe"],
            ProcessNames = ["chrome", "GoogleUpdate", "GoogleUpdater", "GoogleCrashHandler", "GoogleCrashHandler64"],
            RegistryTargets =
            [
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "BackgroundModeEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "MetricsReportingEnabled", 0, ApplicationOptimizationLevel.Balanced, ApplicationPolicySupportBoundary.ManagedWindows),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "HighEfficiencyModeEnabled", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "MemorySaverModeSavings", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "IntensiveWakeUpThrottlingEnabled", 1, ApplicationOptimizationLevel.Aggressive),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Google\Chrome", "MemorySaverModeSavings", 2, ApplicationOptimizationLevel.Maximum)
            ],
            ServiceTargets =
            [
                new ApplicationServiceTarget(@"gupdate", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"gupdatem", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"GoogleUpdaterService*", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"GoogleUpdaterInternalService*", ApplicationOptimizationLevel.Aggressive),
                new ApplicationServiceTarget(@"GoogleChromeElevationService", ApplicationOptimizationLevel.Aggressive)
            ],
            TaskTargets =
            [
                new ApplicationTaskTarget(@"*GoogleUpdateTask*", ApplicationOptimizationLevel.Aggressive),
                new ApplicationTaskTarget(@"*GoogleUpdaterTask*", ApplicationOptimizationLevel.Aggressive)
            ],
            QuarantineTargets =
            [
                new(@"%LocalAppData%\Google\Chrome\User Data\Crashpad\reports", ApplicationOptimizationLevel.Balanced, false),
                new(@"%ProgramFiles%\Google\Update", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles(x86)%\Google\Update", ApplicationOptimizationLevel.Maximum, false),
                new(@"%LocalAppData%\Google\Update", ApplicationOptimizationLevel.Maximum, false)
            ],
            Evidence =
            [
                "Chrome Enterprise policies: BackgroundModeEnabled, HighEfficiencyModeEnabled, MemorySaverModeSavings, IntensiveWakeUpThrottlingEnabled and MetricsReportingEnabled; metrics policy effectiveness depends on the supported managed-Windows boundary.",
                "Memory Saver reclaims memory from inactive tabs, and stronger savings can increase tab reloads. Intensive wake-up throttling can delay background website timers.",
                "Balanced excludes updater service, task and folder changes. Moving crash reports can still close Chrome and listed updater processes.",
                "Safe Browsing policies, normal browsing profile files, extensions, passwords, cookies, history, and startup entries are excluded. Chrome encryption/elevation service changes are excluded from future selection."
            ],
            BalancedSummary = "Requests balanced Memory Saver, background-mode and supported metrics policies, and quarantines detected crash reports. Moving reports can close Chrome and listed updater processes, interrupting sessions or work. Updater service, task and folder changes and normal browsing profile files are excluded at this level.",
            AggressiveSummary = "Also requests intensive background-tab timer throttling, closes Chrome, and disables selected Google updater services and tasks. Chrome encryption/elevation service changes are excluded. Updates become manual, and Google applications sharing that updater can also be affected.",
            MaximumSummary = "Also requests maximum Memory Saver and quarantines detected Google Update folders. Normal browsing profile files are excluded; browser policy effects remain unverified.",
            MaximumWarning = "Automatic browser security updates can stop, background tabs can reload more often, and background website work can be delayed. Shared Google applications can also stop updating. Restoring selected configuration does not recover closed sessions or verify browser behavior."
        },
        new()
        {
            Id = EdgeId,
            DisplayName = "Optimize Microsoft Edge",
            Description = "Requests Edge background, Startup Boost, energy-saving and supported channel-default update policies. Browsing files and shared updater services and tasks are excluded; policy effects are not verified.",
            InstallEvidencePaths = [@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe", @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"],
            ProcessNames = ["msedge"],
            RegistryTargets =
            [
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "EfficiencyModeEnabled", 1, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "EfficiencyMode", 4, ApplicationOptimizationLevel.Balanced),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\EdgeUpdate", "UpdateDefault", 2, ApplicationOptimizationLevel.Aggressive, ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\EdgeUpdate", "UpdateDefault", 0, ApplicationOptimizationLevel.Maximum, ApplicationPolicySupportBoundary.ActiveDirectoryDomainJoined),
                new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Edge", "EfficiencyMode", 5, ApplicationOptimizationLevel.Maximum)
            ],
            QuarantineTargets = [new ApplicationQuarantineTarget(@"%LocalAppData%\Microsoft\Edge\User Data\Crashpad\reports", ApplicationOptimizationLevel.Balanced, false)],
            Evidence =
            [
                "Microsoft Edge policies: BackgroundModeEnabled, StartupBoostEnabled, EfficiencyModeEnabled, EfficiencyMode, and Microsoft Edge Update UpdateDefault.",
                "EfficiencyMode values 4 and 5 request Balanced and Maximum Savings on supported Edge versions; resource use and responsiveness depend on battery state, settings and workload.",
                "UpdateDefault is selected only on the AD-joined boundary; it is the default for Edge channels unless overridden. Disabled updates require restoration or separate distribution, not a manual check alone.",
                "Shared updater services, tasks and WebView2-specific policies are not selected. WebView2 update effects depend on updater version; browser policy acceptance and runtime effects are not verified."
            ],
            BalancedSummary = "Requests background and Startup Boost off plus Balanced Savings, and relocates pending crash reports. Moving reports can close Edge and lose unsaved work; updater policy is not changed.",
            AggressiveSummary = "Also closes Edge for pending changes and requests manual-only channel-default updates on the supported AD boundary. Shared updater services, tasks and browsing files are excluded; effective behavior is not verified.",
            MaximumSummary = "Requests Maximum Savings and disabled channel-default updates on the supported AD boundary. Shared updater services and tasks are not changed; older updaters can also restrict WebView2 updates.",
            MaximumWarning = "Tabs can sleep or reload more aggressively. Disabled updates require restoration or separate distribution; manual checks alone do not apply them. Older updater versions can also restrict WebView2 updates; version support is not verified."
        },
        new()
        {
            Id = ObsId,
            DisplayName = "Optimize OBS Studio",
            Description = "Quarantines OBS logs and selected locale/debug resources. Aggressive and Maximum can change the automatic update-check preference; encoder settings are not tuned.",
            InstallEvidencePaths = [@"%ProgramFiles%\obs-studio\bin\64bit\obs64.exe", @"%ProgramFiles(x86)%\obs-studio\bin\64bit\obs64.exe", @"%AppData%\obs-studio"],
            ProcessNames = ["obs64", "obs32"],
            IniTargets =
            [
                new(@"%AppData%\obs-studio\global.ini", "General", "EnableAutoUpdates", "false", ApplicationOptimizationLevel.Aggressive)
            ],
            QuarantineTargets =
            [
                new(@"%AppData%\obs-studio\logs", ApplicationOptimizationLevel.Balanced, false),
                new(@"%AppData%\obs-studio\crashes", ApplicationOptimizationLevel.Aggressive, false),
                new(@"%ProgramFiles%\obs-studio\data\obs-studio\locale\*.ini", ApplicationOptimizationLevel.Maximum, true),
                new(@"%ProgramFiles%\obs-studio\data\obs-plugins\*\locale\*.ini", ApplicationOptimizationLevel.Maximum, true),
                new(@"%ProgramFiles%\obs-studio\obs-plugins\64bit\*.pdb", ApplicationOptimizationLevel.Maximum, false),
                new(@"%ProgramFiles(x86)%\obs-studio\data\obs-studio\locale\*.ini", ApplicationOptimizationLevel.Maximum, true),
                new(@"%ProgramFiles(x86)%\obs-studio\data\obs-plugins\*\locale\*.ini", ApplicationOptimizationLevel.Maximum, true),
                new(@"%ProgramFiles(x86)%\obs-studio\obs-plugins\64bit\*.pdb", ApplicationOptimizationLevel.Maximum, false)
            ],
            Evidence =
            [
                "OBS Studio is open source and does not expose an audited universal telemetry-disable policy; MOLDS refuses to manufacture one.",
                "OBS reads General/EnableAutoUpdates from global.ini before its automatic update check. MOLDS changes only that preference and preserves the exact original bytes.",
                "OBS log and crash folders are diagnostic evidence and are therefore quarantined, not permanently deleted.",
                "Scenes, profiles, plugin binaries, recordings, encoder settings and startup entries are not selected. Aggressive and Maximum select only General/EnableAutoUpdates in the acquired global.ini preference file."
            ],
            BalancedSummary = "Quarantines selected OBS session logs. Save your work and close OBS first; MOLDS blocks while it is running. Updates and startup entries are excluded.",
            AggressiveSummary = "Also disables automatic update checks through the acquired global.ini preference and quarantines crash reports. Save your work and close OBS first; updates become manual.",
            MaximumSummary = "Also quarantines selected locale files and debug symbols, preserving languages required by acquired configuration and reviewed module facts. Unknown language requirements block this level.",
            MaximumWarning = "Other OBS and plugin languages and debug information may be unavailable until exact restore. Shared installation changes can affect other Windows accounts. Save your work and close OBS first. Scenes, profiles, recordings and plugin binaries are not selected; restoring files cannot recover unsaved work."
        },
        new()
        {
            Id = SpotifyId,
            Classification = Molds.Core.Domain.TweakClassification.Experimental,
            DisplayName = "Optimize Spotify",
            Description = "Relocates selected Spotify logs and caches, with optional desktop updater-folder and locale-pack relocation. Spotify and SpotifyWebHelper must be closed before file changes; runtime effects are not verified.",
            InstallEvidencePaths = [@"%AppData%\Spotify\Spotify.exe", @"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*"],
            ProcessNames = ["Spotify", "SpotifyWebHelper"],
            QuarantineTargets =
            [
                new ApplicationQuarantineTarget(@"%AppData%\Spotify\Logs", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\Spotify\Browser\Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Spotify\Browser\Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Logs", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Launcher\Logs", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Browser\Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Default\Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Browser\Code Cache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\Browser\GPUCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\GraphiteDawnCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\GrShaderCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\ShaderCache", ApplicationOptimizationLevel.Balanced, false),
                new ApplicationQuarantineTarget(@"%AppData%\Spotify\Update", ApplicationOptimizationLevel.Aggressive, false),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Spotify\Update", ApplicationOptimizationLevel.Aggressive, false),
                new ApplicationQuarantineTarget(@"%AppData%\Spotify\locales\*.pak", ApplicationOptimizationLevel.Maximum, true),
                new ApplicationQuarantineTarget(@"%LocalAppData%\Packages\SpotifyAB.SpotifyMusic_*\LocalCache\Spotify\locales\*.pak", ApplicationOptimizationLevel.Maximum, true)
            ],
            Evidence =
            [
                "Spotify distinguishes cache from offline downloads and provides desktop cache management. Reinstalling requires downloads again; selected folder relocation is a different operation.",
                "Playlists, account files, known offline-storage directories, application binaries, Store package registration and startup entries are not selected. Their runtime behavior and redirected locations are not verified.",
                "Desktop and Store path patterns are scoped maintenance candidates. Installed package identity, consumer versions and exact resource recovery remain unqualified.",
                "Save your work and close Spotify before file changes; this recipe observes selected process absence and does not terminate Spotify or SpotifyWebHelper. Required language resources must be identified explicitly."
            ],
            BalancedSummary = "Relocates selected logs and browser, code and shader caches only after Spotify is closed. Updater folders and locale packs are not selected at this level; benefit is not measured.",
            AggressiveSummary = "Also quarantines detected desktop updater folders after Spotify is closed. Microsoft Store update configuration is not changed; effective update behavior is not verified.",
            MaximumSummary = "Also selects locale packs for relocation after required languages are explicitly identified. Spotify's chosen language is not verified.",
            MaximumWarning = "Save your work and close Spotify before file changes. Caches may rebuild, desktop updates can be affected and languages may become unavailable. Restoring files does not restore ended playback or sessions; runtime recovery is not verified."
        },

        new()
        {
            Id = StreamlabsId,
            DisplayName = "Optimize Streamlabs Desktop",
            Description = "Quarantines selected Streamlabs logs, caches and updater files. Maximum also selects application data, including scene, account and settings files.",
            InstallEvidencePaths = [@"%ProgramFiles%\Streamlabs OBS\Streamlabs OBS.exe", @"%LocalAppData%\Programs\streamlabs-desktop\Streamlabs Desktop.exe", @"%AppData%\slobs-client"],
            ProcessNames = ["Streamlabs OBS", "Streamlabs Desktop", "Streamlabs"],
            TaskTargets = [new ApplicationTaskTarget(@"*Streamlabs*Update*", ApplicationOptimizationLevel.Aggressive)],
            QuarantineTargets =
            [
                new(@"%AppData%\slobs-client\logs", ApplicationOptimizationLevel.Balanced, false),
                new(@"%AppData%\slobs-client\Cache", ApplicationOptimizationLevel.Balanced, false),
                new(@"%AppData%\slobs-client\Code Cache", ApplicationOptimizationLevel.Balanced, false),
                new(@"%AppData%\slobs-client\GPUCache", ApplicationOptimizationLevel.Balanced, false),
                new(@"%LocalAppData%\streamlabs-updater", ApplicationOptimizationLevel.Aggressive, false),
                new(@"%AppData%\slobs-client", ApplicationOptimizationLevel.Maximum, false)
            ],
            Evidence =
            [
                "Streamlabs Desktop is Electron/OBS-based and includes native modules; MOLDS never bulk-deletes its modules.",
                "Maximum quarantines the entire slobs-client application-data directory and therefore receives the strongest warning.",
                "Startup entries are not changed in Apps and remain reserved for the dedicated Startup section."
            ],
            BalancedSummary = "Quarantines Streamlabs logs and Electron caches and can close the app, interrupting live streaming or recording. Updater and startup entries are not selected at this level.",
            AggressiveSummary = "Also closes Streamlabs, disables detected updater tasks, and quarantines its updater staging folder.",
            MaximumSummary = "Also moves the complete slobs-client application-data directory into quarantine. Restoration depends on the retained files and does not recover ended sessions or unsaved work.",
            MaximumWarning = "Streamlabs can start as a fresh installation: scenes, sources, logins, settings, and plugin state may be unavailable until exact restore. Restoring configuration does not recover ended sessions or unsaved work."
        }
    ];

    /// <summary>
    /// A null, empty or whitespace id returns false before the table is searched. Any other id
    /// returns true when some entry's Id equals it ignoring case, for example "APPS.OPTIMIZE-OBS"
    /// matches ObsId.
    /// </summary>
    public static bool IsApplicationOptimizationId(string id) =>
        !string.IsNullOrWhiteSpace(id) && Definitions.Any(definition => definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to the id it was given when no entry matches, so an unknown id is shown as
    /// itself. A null id matches nothing, because the instance Equals call returns false for a null
    /// argument, and the method then returns null.
    /// </summary>
    public static string GetApplicationName(string id) =>
        Definitions.FirstOrDefault(definition => definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? id;

    /// <summary>
    /// Returns the stored summary for Balanced, Aggressive or Maximum. Maximum uses MaximumSummary
    /// here, whereas GetLevelImpact uses MaximumWarning. An unknown id gets a generic sentence, and
    /// any other level value falls back to the Balanced summary instead of failing.
    /// </summary>
    public static string GetLevelSummary(string id, ApplicationOptimizationLevel level)
    {
        // FirstOrDefault never throws on repeated ids; it takes the first match in table order.
        var definition = Definitions.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return definition is null
            ? "Only audited targets detected for this application are included."
            : level switch
            {
                ApplicationOptimizationLevel.Balanced => definition.BalancedSummary,
                ApplicationOptimizationLevel.Aggressive => definition.AggressiveSummary,
                ApplicationOptimizationLevel.Maximum => definition.MaximumSummary,
                _ => definition.BalancedSummary
            };
    }

    /// <summary>
    /// Builds a one-line scope description by naming each target category that has at least one
    /// target selected at the given level. The categories always appear in the fixed order
    /// registry, services, tasks, INI, quarantine. Unlike the summary helpers, an undefined level
    /// is rejected here along with an unknown id. For example, the EdgeId entry at Balanced
    /// declares only registry and quarantine targets at that level, giving "Declared application
    /// scope · Registry preferences, file quarantine · startup entries excluded".
    /// </summary>
    public static string GetDeclaredScope(string id, ApplicationOptimizationLevel level)
    {
        var definition = Definitions.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Enum.IsDefined stops an out-of-range level from being compared against MinimumLevel and
        // producing a scope for a level the catalog never declares.
        if (definition is null || !Enum.IsDefined(level))
        {
            return "Application scope unavailable until preparation.";
        }

        var scopes = new List<string>();
        // Each check uses Any, so one qualifying target is enough to name its category, and the
        // number of targets never appears in the text.
        if (definition.RegistryTargets.Any(t => t.MinimumLevel <= level)) scopes.Add("Registry preferences");
        if (definition.ServiceTargets.Any(t => t.MinimumLevel <= level)) scopes.Add("service configuration");
        if (definition.TaskTargets.Any(t => t.MinimumLevel <= level)) scopes.Add("scheduled tasks");
        if (definition.IniTargets.Any(t => t.MinimumLevel <= level)) scopes.Add("INI preferences");
        if (definition.QuarantineTargets.Any(t => t.MinimumLevel <= level)) scopes.Add("file quarantine");
        // Only the ObsId entry gets an extra note. Maximum adds the shared locale and debug
        // resources, matching that entry's Maximum quarantine patterns under the program-files
        // folders. Every level adds the clause about portable or custom installations. Every other
        // id gets an empty note, so the joined text is unchanged for them.
        var obsRecipeNote = definition.Id == ObsId
            ? (level == ApplicationOptimizationLevel.Maximum
                ? " · OBS: selected account standard data paths and shared standard-installation locale/debug resources"
                : " · OBS: selected account standard data paths") +
              " · portable/custom installations are outside this recipe; actual launch configuration is unverified"
            : string.Empty;
        // When no category qualifies, the text says so instead of leaving an empty list. The
        // startup exclusion is appended in every case, including the OBS one, where it follows the
        // recipe note.
        return "Declared application scope · " + (scopes.Count == 0 ? "no resource changes at this level" : string.Join(", ", scopes)) + obsRecipeNote +
            " · startup entries excluded";
    }

    /// <summary>
    /// Like GetLevelSummary, but each level's text is prefixed with an impact label. Aggressive is
    /// labelled "Advanced", and Maximum shows MaximumWarning rather than MaximumSummary. Undefined
    /// level values fall back to the Balanced label and summary, and an unknown id gets the same
    /// generic sentence as GetLevelSummary.
    /// </summary>
    public static string GetLevelImpact(string id, ApplicationOptimizationLevel level)
    {
        var definition = Definitions.FirstOrDefault(candidate => candidate.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return definition is null
            ? "Only audited targets detected for this application are included."
            : level switch
            {
                ApplicationOptimizationLevel.Balanced => "Balanced impact · " + definition.BalancedSummary,
                ApplicationOptimizationLevel.Aggressive => "Advanced impact · " + definition.AggressiveSummary,
                ApplicationOptimizationLevel.Maximum => "Critical impact · " + definition.MaximumWarning,
                _ => "Balanced impact · " + definition.BalancedSummary
            };
    }

    /// <summary>
    /// Returns the matching entry's MaximumWarning, or a generic warning when no entry matches
    /// ignoring case. A null id matches nothing and also gets the generic text.
    /// </summary>
    public static string GetMaximumWarning(string id) =>
        Definitions.FirstOrDefault(definition => definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.MaximumWarning
        ?? "Application features can stop until exact restore.";
}
