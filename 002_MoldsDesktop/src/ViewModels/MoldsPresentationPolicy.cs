/*
 * Maps a setting's string id to what the desktop view shows for it: whether the row is visible,
 * its page, section and hardware group, its sort order, title, description, action label, and
 * warning title and body. Every method is a static function of the id and any other argument the
 * caller passes, and reads tables that are filled once at type initialization. AliasMap is read
 * first for page, order, title and description, and ExactOrder, built by BuildOrder, ranks ids
 * that AliasMap lacks. Warning text comes from a fixed chain of catalogs, dictionaries and switch
 * literals, and the first match wins. OwnershipGroup, SharedValueGroup and OppositeGameModeId name
 * rows that belong together.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Core.Power;
using Molds.Core.Privacy;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Holds no instance state. The dictionaries, sets and arrays below are filled by their
/// initializers and BuildOrder during type initialization, and no method in this class writes to
/// them afterwards. Lookups are therefore repeatable: the same id and arguments give the same
/// answer on every call.
/// </summary>
internal static class MoldsPresentationPolicy
{
    /// <summary>
    /// Appended to the end of six MitigationWarnings bodies: the hypervisor, vsm, in-memory,
    /// isolated-context, elam and dep-nx rows. Its leading space lets it follow a finished sentence
    /// directly, so the concatenation needs no separator. Changing the wording here changes all six
    /// bodies at once.
    /// </summary>
    private const string BitLockerNote = " If BitLocker is on, Windows may ask for the recovery key at the next restart; keep it at hand.";
    /// <summary>
    /// Shared title for the four MitigationWarnings entries keyed hvci, vbs, hypervisor and vsm.
    /// Because MitigationWarnings is the first source GetWarningTitle checks, these four ids always
    /// get this title, whatever other table might also list them.
    /// </summary>
    private const string AntiCheatTitle = "Kernel-level anti-cheat warning";

    /// <summary>
    /// Exposed publicly. GetHardwareGroup pairs these CPU labels with group orders 0 (idle), 1
    /// (scheduling) and 2 (kernel). In that method the kernel arm is tested before the scheduling
    /// arm, but the order numbers, not the arm order, decide where each group is placed.
    /// </summary>
    public const string CpuIdleGroupLabel = "Idle & Power States";
    public const string CpuSchedulingGroupLabel = "Core Scheduling & Boost";
    public const string CpuKernelGroupLabel = "Kernel & Thread Priority";
    /// <summary>
    /// Graphics-section labels as paired by GetHardwareGroup: interrupts with order 0, display with
    /// order 1 (the default for any id in that section that neither set claims), and power and
    /// background with order 2.
    /// </summary>
    public const string IntelInterruptGroupLabel = "Interrupts & Scheduling";
    public const string IntelDisplayGroupLabel = "Display & Frame Pacing";
    public const string IntelPowerGroupLabel = "Power & Background";

    /// <summary>
    /// Suffix appended to 47 of the PartBWarnings bodies. It begins with a space so that it can
    /// follow a sentence directly. The six entries that state their own restart rule do not carry
    /// it: the ECC row, the two registry rows for TDR and MPO, and the three service rows. Editing
    /// this text changes all 47 bodies together, including the USB, audio and storage rows that
    /// share it.
    /// </summary>
    private const string GpuDriverRestart =
        " The driver reads these values at startup; restart Windows after changing them. Restore returns the exact saved values.";
    /// <summary>
    /// Looks an id up in BravePreferencePolicyDefinition.All, but only after AliasMap confirms the
    /// id is a known key. An id that the catalog lists but AliasMap does not returns null. The
    /// catalog match ignores case, and FirstOrDefault returns the first definition whose Id
    /// matches. GetSection, GetWarningTitle and GetWarning pass an id that is already lower-cased.
    /// AliasMap ignores case anyway, so any spelling of a listed id reaches the catalog.
    /// </summary>
    private static BravePreferencePolicyDefinition? BravePreference(string id) =>
        AliasMap.ContainsKey(id)
            ? BravePreferencePolicyDefinition.All.FirstOrDefault(selected => selected.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// Decides whether a row appears at all. An id is shown only when none of the exclusion
    /// predicates matches and it either starts with "molds." or is an AliasMap key. Every
    /// comparison here ignores case. Both &amp;&amp; and || short-circuit, so the cheap literal
    /// tests run first and the AliasMap probe is reached only by ids that pass every exclusion and
    /// lack the prefix.
    /// </summary>
    public static bool IsVisible(string id)
    {
        // Traces: "molds.basic.disable-game-mode" is hidden by IsOppositeGameModeRow.
        // "qol.show-hidden-files" lacks the "molds." prefix but is an AliasMap key, so it is
        // shown. "foo.bar" passes every exclusion but fails the final prefix-or-alias test, so it
        // is hidden. Of the ids under the drs prefix, the resizable-bar row is the only one that
        // can be shown: IsAdaptiveRecipeSetting catches the others except maximum-profile, and
        // IsMergedMaximumRow catches that one. The four literal ids at the top are hidden
        // regardless of any other table.
        return !id.Equals("molds.basic.disable-background-apps", StringComparison.OrdinalIgnoreCase)
            && !id.Equals("molds.privacy.disable-app-launch-tracking", StringComparison.OrdinalIgnoreCase)
            && !id.Equals("molds.privacy.disable-language-header", StringComparison.OrdinalIgnoreCase)
            && !id.Equals("molds.privacy.disable-speech-data", StringComparison.OrdinalIgnoreCase)
            && !IsOppositeGameModeRow(id)
            && !IsSupersededToolRow(id)
            && !IsAdaptiveRecipeSetting(id)
            && !IsMergedMaximumRow(id)
            && !IsUnlistedMitigationRow(id)
            && !IsRetiredParityRow(id)
            && (id.StartsWith("molds.", StringComparison.OrdinalIgnoreCase) || AliasMap.ContainsKey(id));
    }

    /// <summary>
    /// Three mitigation ids that IsVisible hides. Each test is an exact match apart from case, so
    /// an id that merely starts with one of them, such as "molds.mitigations.spectre-meltdown",
    /// does not match and stays visible. GetDescription still has fixed text for the meltdown id,
    /// and GetWarningTitle has a title for the smart-app-control id.
    /// </summary>
    public static bool IsUnlistedMitigationRow(string id) =>
        id.Equals("molds.mitigations.spectre", StringComparison.OrdinalIgnoreCase)
        || id.Equals("molds.mitigations.meltdown", StringComparison.OrdinalIgnoreCase)
        || id.Equals("molds.mitigations.smart-app-control", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the id is in CriticalWarningIds, ignoring case. The set holds twelve ids: seven
    /// mitigation rows, three service rows, the automatic-updates row and the competitive base
    /// profile. Unknown ids, and ids that only share a prefix with a member, return false.
    /// </summary>
    public static bool IsCriticalWarningRow(string id) => CriticalWarningIds.Contains(id);

    /// <summary>
    /// Matches the per-setting rows under the drs prefix, ignoring case, but excludes the merged
    /// maximum-profile row and the resizable-bar row. IsVisible hides whatever this matches. For
    /// example, the "shader-cache-10gb" row under that prefix matches, while the resizable-bar id
    /// in upper case does not. Rows matched here keep their AliasMap orders (3 to 23 on that page),
    /// which GetOrder still reports.
    /// </summary>
    public static bool IsAdaptiveRecipeSetting(string id) =>
        id.StartsWith("nvidia.drs.", StringComparison.OrdinalIgnoreCase)
        && !id.Equals("nvidia.drs.maximum-profile", StringComparison.OrdinalIgnoreCase)
        && !id.Equals("nvidia.drs.resizable-bar-on", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The single maximum-profile row. IsVisible hides it, OwnershipGroup pairs it with the
    /// competitive base profile, and GetWarningTitle and GetWarning give it the title and body of
    /// the base-profile catalog's Maximum entry.
    /// </summary>
    public static bool IsMergedMaximumRow(string id) =>
        id.Equals("nvidia.drs.maximum-profile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checkbox that shows <c>gaming.enable-game-mode</c> as its opposite.
    /// </summary>
    public static bool IsOppositeGameModeRow(string id) =>
        id.Equals("molds.basic.disable-game-mode", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The counterpart of a Game Mode row: <c>gaming.enable-game-mode</c> and
    /// its opposite row map onto each other. Returns <c>null</c> for ordinary rows.
    /// </summary>
    public static string? OppositeGameModeId(string id)
    {
        // Both tests ignore case on input, but the ids returned are lower-case literals. For
        // example, "GAMING.ENABLE-GAME-MODE" yields "molds.basic.disable-game-mode", spelled
        // exactly as it appears in the tables.
        if (id.Equals("gaming.enable-game-mode", StringComparison.OrdinalIgnoreCase))
        {
            return "molds.basic.disable-game-mode";
        }

        // Any id other than the two Game Mode rows yields null, including ids that only contain
        // "game-mode" as a substring. Applying the method to its own result returns the starting
        // id in its canonical spelling.
        return IsOppositeGameModeRow(id) ? "gaming.enable-game-mode" : null;
    }

    /// <summary>
    /// Rows that must be selected, previewed and restored together.
    /// </summary>
    public static IReadOnlyList<string> OwnershipGroup(string id)
    {
        // Either member of the pair, in any casing, yields the same two ids in the same order,
        // with the base profile first. Selecting the maximum-profile row therefore returns both
        // ids, and so does selecting the profile row.
        if (id.Equals("nvidia.v3-base-profile-competitive", StringComparison.OrdinalIgnoreCase)
            || IsMergedMaximumRow(id))
        {
            // A new two-element collection is built on every call, so callers holding one result
            // do not share it with later calls.
            return ["nvidia.v3-base-profile-competitive", "nvidia.drs.maximum-profile"];
        }

        // An ordinary row owns only itself. The id is returned exactly as passed, with no
        // lower-casing, so a caller comparing group members should compare ignoring case.
        return [id];
    }

    /// <summary>
    /// Only the dynamic-tick power row answers true, and the match ignores case. The same id has a
    /// literal "Boot timer experiment" title in GetWarningTitle and a GetWarning body that asks for
    /// a benchmark comparison before the change is kept.
    /// </summary>
    public static bool IsShownBenchmarkRow(string id) =>
        id.Equals("molds.power.disable-dynamic-tick", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower-cases the id with the invariant culture and then matches four basic-page ids, so
    /// casing does not matter. Any other id returns false, including the other "molds.basic." rows
    /// such as the hidden background-apps row.
    /// </summary>
    public static bool RestoresOwnedReceiptOutsideEdition(string id) =>
        id.ToLowerInvariant() is "molds.basic.disable-news-interests"
            or "molds.basic.disable-auto-updates"
            or "molds.basic.disable-store-autodownload"
            or "molds.basic.disable-onedrive-sync";

    /// <summary>
    /// Rows that write one shared value; they are handled as a group.
    /// </summary>
    public static IReadOnlyList<string> SharedValueGroup(string id)
    {
        // Membership is tested with StringComparer.OrdinalIgnoreCase through Enumerable.Contains.
        // The priority-separation array is tested before the IPv6 array, so an id placed in both
        // would get the priority group. Example: "molds.advanced.priority-separation-short-fixed"
        // returns all three priority-separation ids, and "network.prefer-ipv4-global-preset"
        // returns both IPv6 ids.
        if (PrioritySeparationRows.Contains(id, StringComparer.OrdinalIgnoreCase))
        {
            // The static array field itself is returned, so every member of a group gets the same
            // instance with the same element order, and the ids are spelled as declared below
            // rather than as passed.
            return PrioritySeparationRows;
        }

        if (Ipv6ComponentRows.Contains(id, StringComparer.OrdinalIgnoreCase))
        {
            return Ipv6ComponentRows;
        }

        // An id in neither group forms a one-element group that holds the id exactly as passed.
        // Unlike the two shared arrays, this array is newly allocated on each call.
        return new[] { id };
    }

    /// <summary>
    /// Two power rows that IsVisible hides. Each is an exact match ignoring case. Both ids still
    /// have positions in BuildOrder's base list (45 and 49).
    /// </summary>
    public static bool IsRetiredParityRow(string id) =>
        id.Equals("molds.power.disable-usb-selective", StringComparison.OrdinalIgnoreCase)
        || id.Equals("molds.power.disable-storage-enhanced", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact match, ignoring case, on two network ids. Both also have AliasMap entries (orders 100
    /// and 102) and explicit GetSection arms that place them under Advanced. Only the SMB one has
    /// warning text in the two warning methods.
    /// </summary>
    public static bool IsSupersededStoredConfigurationRow(string id) =>
        id.Equals("network.smb-client-stored-cache-capacity", StringComparison.OrdinalIgnoreCase)
        || id.Equals("network.qos-network-control-stored-mappings", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefix test, ignoring case, for ids that start with "apps.optimize-". No AliasMap key or
    /// GetSection arm in this class uses that prefix.
    /// </summary>
    public static bool IsLegacyAppOrchestratorRow(string id) =>
        id.StartsWith("apps.optimize-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches whole families by prefix, ignoring case: every id under "molds.cleanup." or
    /// "molds.bios.". IsVisible hides whatever this matches. For example, "molds.bios.vt-d" and
    /// "MOLDS.CLEANUP.TEMP" both return true.
    /// </summary>
    public static bool IsSupersededToolRow(string id) =>
        id.StartsWith("molds.cleanup.", StringComparison.OrdinalIgnoreCase)
        || id.StartsWith("molds.bios.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves a row's page in three steps. An AliasMap entry wins outright. An id without the
    /// "molds." prefix gets the caller's fallback. Otherwise the second dot-separated segment picks
    /// the page. Example: "qol.show-hidden-files" returns Appearance from AliasMap,
    /// "molds.network.x" returns Network from its segment, and "other.x" returns the fallback. A
    /// "molds." id whose segment is not listed, such as "molds.intel.x", also gets the fallback.
    /// </summary>
    public static UiCategory GetCategory(string id, UiCategory fallback)
    {
        if (AliasMap.TryGetValue(id, out var alias))
        {
            return alias.Category;
        }

        // The prefix test ignores case, matching the lower-cased segment lookup below. Ids from
        // every other naming scheme can only get a page from AliasMap or from the fallback.
        if (!id.StartsWith("molds.", StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        // RemoveEmptyEntries drops empty segments, so "molds..power.x" still yields "power" as its
        // second part and maps to the Power page.
        var parts = id.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The id "molds." splits into the single part "molds", so the fallback is returned instead
        // of reading an element that does not exist.
        if (parts.Length < 2)
        {
            return fallback;
        }

        // The segment is lower-cased, so "molds.Privacy.x" maps like "molds.privacy.x". "basic"
        // maps to the Basic page, not Services.
        return parts[1].ToLowerInvariant() switch
        {
            "basic" => UiCategory.Basic,
            "privacy" => UiCategory.Privacy,
            "power" => UiCategory.Power,
            "network" => UiCategory.Network,
            "advanced" => UiCategory.Advanced,
            "nvidia" => UiCategory.Nvidia,
            "radeon" => UiCategory.Radeon,
            "mitigations" => UiCategory.Mitigations,
            "services" => UiCategory.Services,
            "bios" => UiCategory.Bios,
            "cleanup" => UiCategory.Cleanup,
            "appearance" => UiCategory.Appearance,
            _ => fallback,
        };
    }

    /// <summary>
    /// Three levels of precedence: CustomerCopy text wins whenever it is non-null, then an AliasMap
    /// title that is not blank, then the caller's fallback. Most AliasMap entries have a null title
    /// and fall through to the fallback, and a whitespace-only title would too. Example:
    /// "qol.classic-alt-tab" gets "Restore Classic Alt+Tab Style" unless CustomerCopy returns a
    /// title first.
    /// </summary>
    public static string GetTitle(string id, string fallback) =>
        CustomerCopy.GetTitle(id)
        ?? (AliasMap.TryGetValue(id, out var alias) && !string.IsNullOrWhiteSpace(alias.Title)
            ? alias.Title
            : fallback);

    /// <summary>
    /// Same precedence as GetTitle, with one extra step. When neither CustomerCopy nor a non-blank
    /// AliasMap description applies, three ids get fixed text before the fallback is used. That
    /// last switch compares the id exactly as passed, so only the lower-case spelling of those
    /// three ids gets the fixed text, whereas the AliasMap lookup above ignores case. One of the
    /// three, the meltdown row, is hidden by IsVisible.
    /// </summary>
    public static string GetDescription(string id, string fallback) =>
        CustomerCopy.GetDescription(id) ?? (AliasMap.TryGetValue(id, out var alias) && !string.IsNullOrWhiteSpace(alias.Description)
            ? alias.Description
            : id switch
            {
                "molds.mitigations.meltdown" => "Meltdown policy changes are unavailable. CPU/Windows applicability, effective protection and exact shared-policy recovery remain unqualified.",
                "molds.nvidia.apply-nvpi" => "Historical profile compatibility only. Use the supported NVIDIA Profile feature above; this legacy profile cannot be newly applied.",
                "molds.appearance.hide-print" => "Hides Print from the supported file-type context menus. Printing from applications remains separate.",
                _ => fallback,
            });

    /// <summary>
    /// Sort key for a row: AliasMap first, then ExactOrder, then 10000. An id in both tables takes
    /// the AliasMap value. For example, "qol.classic-alt-tab" gets 3, not the 139 from its position
    /// in BuildOrder's base list. The two tables number rows independently, so ties occur:
    /// "network.disable-llmnr-policy" and "network.adapter.disable-eee" both map to 98, and
    /// "network.prefer-ipv4-global-preset" and the flow-control row both map to 99.
    /// </summary>
    public static int GetOrder(string id)
    {
        if (AliasMap.TryGetValue(id, out var alias))
        {
            return alias.Order;
        }

        // An id found in neither table gets 10000. That sorts after every ExactOrder value (the
        // largest is 163) and after the power-plan aliases (9001 to 9023), but before the 10001 to
        // 10061 that AliasMap gives the Apps rows.
        return ExactOrder.TryGetValue(id, out var exactOrder) ? exactOrder : 10000;
    }

    /// <summary>
    /// Picks a group label and its sort order inside a hardware section. A CPU id goes to the idle
    /// group (0) or the kernel group (2) by set membership, ignoring case, and any other CPU id to
    /// scheduling (1). The graphics section works the same way, with interrupts (0), power (2) and
    /// display (1) as the default. Memory, storage and peripherals ignore the id. A null or
    /// unlisted section yields ("Settings", 0). Example: "molds.power.force-platform-tick" in the
    /// CPU section returns the kernel label with 2.
    /// </summary>
    public static (string Label, int Order) GetHardwareGroup(
        string id,
        ProductAreaSection? section) =>
        section switch
        {
            ProductAreaSection.HardwareCpu when CpuIdleGroup.Contains(id) => (CpuIdleGroupLabel, 0),
            ProductAreaSection.HardwareCpu when CpuKernelGroup.Contains(id) => (CpuKernelGroupLabel, 2),
            ProductAreaSection.HardwareCpu => (CpuSchedulingGroupLabel, 1),
            ProductAreaSection.IntelGraphics when IntelInterruptGroup.Contains(id) => (IntelInterruptGroupLabel, 0),
            ProductAreaSection.IntelGraphics when IntelPowerGroup.Contains(id) => (IntelPowerGroupLabel, 2),
            ProductAreaSection.IntelGraphics => (IntelDisplayGroupLabel, 1),
            ProductAreaSection.HardwareMemory => ("Memory", 0),
            ProductAreaSection.HardwareStorage => ("Storage", 1),
            ProductAreaSection.HardwarePeripherals => ("Peripherals", 2),
            _ => ("Settings", 0),
        };

    /// <summary>
    /// Chooses a section label and its order within the given page by testing the id against that
    /// page's arms. The returned number, not the arm order, positions the section: on the Apps page
    /// the ten app sections run 0 to 9, and on Privacy the fallback "Lock Screen" is 6 while
    /// "Windows Features", tested just before it, is 7. Apps ids are matched first by exact id,
    /// then by "apps.&lt;name&gt;." prefix. A page that the switch does not list, or an Apps id
    /// that matches no arm, yields ("Settings", 0).
    /// </summary>
    public static (string Label, int Order) GetSection(string id, UiCategory page)
    {
        // Lower-casing once with the invariant culture makes every exact, prefix and Contains test
        // below ignore case, and the raw id is not used again. Basic traces:
        // "input.windows-mouse-acceleration" contains "mouse" and lands in Responsiveness (2).
        // "background.disable-automatic-storage-sense" has no earlier keyword, so its exact
        // Convenience arm (5) takes it. "gaming.disable-controller-gamebar-launch" matches nothing
        // and falls to Gaming (0).
        var normalized = id.ToLowerInvariant();
        // Arms are tried from top to bottom and the first match wins, so an exact-id arm placed
        // above a broad substring arm overrides it. Traces:
        // "network.qos-network-control-stored-mappings" hits its exact Advanced (1) arm before the
        // "qos" test could send it to Traffic priority (4). "power.disable-usb3-link-power-ac"
        // lacks "usb-" and falls to General (0). "molds.mitigations.smartscreen" contains "smart"
        // and lands in Application (0). "privacy.disable-settings-online-tips" reaches Tailored
        // Experiences (4) through "online-tips".
        return page switch
        {
            UiCategory.Apps when normalized is "apps.adobe.disable-update-service-startup"
                or "apps.adobe.disable-acrobat-update-service-startup" => ("Adobe", 4),
            UiCategory.Apps when BravePreference(normalized) is not null
                || normalized == "apps.brave.balanced-memory-saver-policy" => ("Brave", 3),
            UiCategory.Apps when normalized is "apps.chrome.disable-background-mode-policy"
                or "apps.chrome.enable-intensive-wake-up-throttling-policy"
                or "apps.chrome.balanced-memory-saver-policy"
                or "apps.chrome.disable-legacy-update-service-startup"
                or "apps.chrome.disable-legacy-update-machine-service-startup"
                or "apps.chrome.disable-current-update-service-startup"
                or "apps.chrome.disable-current-update-internal-service-startup" => ("Chrome", 2),
            UiCategory.Apps when normalized is "apps.edge.disable-background-mode-policy"
                or "apps.edge.disable-startup-boost-policy"
                or "apps.edge.balanced-efficiency-policy"
                or "apps.edge.manual-channel-updates-policy" => ("Edge", 1),
            UiCategory.Apps when normalized is "apps.firefox.disable-telemetry-policy"
                or "apps.firefox.disable-background-app-update-policy"
                or "apps.firefox.manual-app-update-only-policy"
                or "apps.firefox.disable-app-update-policy"
                or "apps.firefox.disable-maintenance-service-startup" => ("Firefox", 0),
            UiCategory.Apps when normalized.StartsWith("apps.firefox.", StringComparison.Ordinal) => ("Firefox", 0),
            UiCategory.Apps when normalized.StartsWith("apps.edge.", StringComparison.Ordinal) => ("Edge", 1),
            UiCategory.Apps when normalized.StartsWith("apps.chrome.", StringComparison.Ordinal) => ("Chrome", 2),
            UiCategory.Apps when normalized.StartsWith("apps.brave.", StringComparison.Ordinal) => ("Brave", 3),
            UiCategory.Apps when normalized.StartsWith("apps.discord.", StringComparison.Ordinal) => ("Discord", 5),
            UiCategory.Apps when normalized.StartsWith("apps.spotify.", StringComparison.Ordinal) => ("Spotify", 6),
            UiCategory.Apps when normalized.StartsWith("apps.adobe.", StringComparison.Ordinal) => ("Adobe", 4),
            UiCategory.Apps when normalized.StartsWith("apps.steam.", StringComparison.Ordinal) => ("Steam", 7),
            UiCategory.Apps when normalized.StartsWith("apps.obs.", StringComparison.Ordinal) => ("OBS Studio", 8),
            UiCategory.Apps when normalized.StartsWith("apps.streamlabs.", StringComparison.Ordinal) => ("Streamlabs", 9),
            UiCategory.Basic when normalized.Contains("driver-wu") || normalized.Contains("auto-updates")
                || normalized.Contains("store-autodownload") => ("Updates", 1),
            UiCategory.Basic when normalized.Contains("mouse") || normalized.Contains("menu-delay")
                || normalized.Contains("desktop-switch") || normalized.Contains("audio-duck") => ("Responsiveness", 2),
            UiCategory.Basic when normalized == "background.restrict-store-background-activity"
                || normalized.Contains("background-app") || normalized.Contains("news-interests")
                || normalized.Contains("onedrive") => ("Background Apps", 3),
            UiCategory.Basic when normalized.Contains("maintenance") || normalized.Contains("sleep-study") => ("Maintenance & Reporting", 4),
            UiCategory.Basic when normalized.Contains("accessibility")
                || normalized is "background.disable-content-suggestions"
                    or "background.disable-automatic-storage-sense"
                    or "background.disable-toast-notifications" => ("Convenience", 5),
            UiCategory.Basic => ("Gaming", 0),
            UiCategory.Privacy when IsCapabilityConsent(normalized) => ("App Permissions", 5),
            UiCategory.Privacy when normalized is "privacy.disable-activity-feed"
                or "privacy.disable-timeline-sync"
                or "privacy.restrict-diagnostic-data"
                or "privacy.disable-windows-error-reporting" => ("Telemetry", 0),
            UiCategory.Privacy when normalized.Contains("telemetry") || normalized.Contains("ceip") || normalized.Contains("feedback") || normalized.Contains("wer")
                || normalized.Contains("activity-history")
                || normalized == "molds.privacy.disable-appcompat-inventory-pca-steps" => ("Telemetry", 0),
            UiCategory.Privacy when normalized.Contains("advertising") => ("Advertising", 1),
            UiCategory.Privacy when normalized is "privacy.disable-input-tip-collection"
                or "privacy.disable-personalization-privacy-acceptance" => ("Input Personalization", 2),
            UiCategory.Privacy when normalized.Contains("language") || normalized.Contains("typing") || normalized.Contains("speech") || normalized.Contains("ink-")
                || normalized.Contains("contact") || normalized.Contains("app-launch") => ("Input Personalization", 2),
            UiCategory.Privacy when normalized.Contains("search") => ("Search Suggestions", 3),
            UiCategory.Privacy when normalized.Contains("tailored") || normalized.Contains("consumer") || normalized.Contains("cloud-content") || normalized.Contains("online-tips")
                || normalized == "privacy.disable-promoted-content-suggestions" => ("Tailored Experiences", 4),
            UiCategory.Privacy when normalized.Contains("deny-") => ("App Permissions", 5),
            UiCategory.Privacy when normalized is "privacy.disable-device-location"
                or "privacy.disable-cross-device-experiences"
                or "privacy.disable-clipboard-history"
                or "privacy.disable-remote-assistance"
                or "privacy.disable-find-my-device-policy" => ("Windows Features", 7),
            UiCategory.Privacy => ("Lock Screen", 6),
            UiCategory.Power when normalized.Contains("usb-") => ("USB", 2),
            UiCategory.Power when normalized.Contains("storage") || normalized.Contains("nvme") => ("Storage", 3),
            UiCategory.Power when normalized.Contains("dynamic-tick") || normalized.Contains("platform-clock")
                || normalized.Contains("platform-tick") || normalized.Contains("deep-io") || normalized.Contains("timer-coalescing") => ("Advanced", 1),
            UiCategory.Power => ("General", 0),
            UiCategory.Network when normalized == "network.disable-llmnr-policy" => ("Local network features", 2),
            UiCategory.Network when normalized == "network.prefer-ipv4-global-preset" => ("Advanced", 1),
            UiCategory.Network when normalized == "network.smb-client-stored-cache-capacity" => ("Advanced", 1),
            UiCategory.Network when normalized == "network.qos-network-control-stored-mappings" => ("Advanced", 1),
            UiCategory.Network when NetworkAdapterKeywordDefinitions.Find(normalized) is not null => ("Network adapter", 3),
            UiCategory.Network when normalized is "network.adapter.disable-mimo-power-save"
                or "network.adapter.lowest-roaming-aggressiveness"
                or "network.adapter.maximize-buffers" => ("Network adapter", 3),
            UiCategory.Network when normalized.StartsWith("network.smb-client-", StringComparison.Ordinal)
                || normalized == "molds.network.disable-multimedia-network-throttling" => ("Advanced", 1),
            UiCategory.Network when normalized.Contains("advanced-adapter") || normalized.Contains("power-saving") || normalized.Contains("hidden-registry") || normalized.Contains("hidden-power") || normalized.Contains("tune-afd") || normalized.Contains("tune-ndis")
                => ("Advanced", 1),
            UiCategory.Network when normalized.Contains("qos") || normalized.Contains("game-traffic") => ("Traffic priority", 4),
            UiCategory.Network when normalized.Contains("netbios") || normalized.Contains("disable-lldp") || normalized.Contains("multiplexor") || normalized.Contains("responder") || normalized.Contains("ipv6")
                || normalized.Contains("file-sharing") || normalized.Contains("ms-client") || normalized.Contains("mapper") => ("Local network features", 2),
            UiCategory.Network => ("General", 0),
            UiCategory.Advanced when normalized.Contains("memory-compression") || normalized.Contains("page-combining") || normalized.Contains("sysmain") ||
                normalized.Contains("svchost-split") || normalized == "memory.disable-pagefile-clearing-at-shutdown-policy" => ("Memory", 0),
            UiCategory.Advanced when normalized.Contains("ntfs-") || normalized == "storage.trim-delete-notification" => ("File System", 2),
            UiCategory.Advanced when normalized == "diagnostics.tweaker-residue-scan" => ("Diagnostics", 9),
            UiCategory.Advanced when normalized.Contains("data-queue") || normalized.Contains("usb-xhci") => ("Input Devices", 3),
            UiCategory.Advanced when normalized.Contains("shutdown-timeout") => ("Shutdown", 4),
            UiCategory.Advanced => ("Process Scheduling", 1),
            UiCategory.Nvidia when normalized.Contains("services-parent") || normalized.Contains(".service-") => ("Services", 3),
            UiCategory.Nvidia when normalized.Contains("hidden-power") || normalized.Contains("force-p0") || normalized.Contains("clock-gating")
                || normalized == "molds.nvidia.disable-aspm" || normalized == "molds.nvidia.disable-gc5-gc6"
                || normalized == "molds.nvidia.keep-dram-active" || normalized == "molds.nvidia.acpi-d3-elpg"
                || normalized == "molds.nvidia.unlock-perf-limits" => ("Power", 1),
            UiCategory.Nvidia when normalized.Contains("driver-logging")
                || normalized is "molds.nvidia.disable-dma-remapping" or "molds.nvidia.disable-uvm"
                || normalized is "molds.nvidia.disable-ecc" or "nvidia.registry.tdr-resilience"
                || normalized is "molds.nvidia.disable-hdcp" or "molds.nvidia.streamline-watchdog"
                || normalized is "molds.nvidia.disable-control-panel-telemetry"
                || normalized is "nvidia.app.disable-driver-update-notifications" or "nvidia.disable-gpu-activity-tray-icon" => ("Advanced", 2),
            UiCategory.Nvidia => ("General", 0),
            UiCategory.Radeon when normalized.Contains("service") => ("Services", 3),
            UiCategory.Radeon when normalized.Contains("power") || normalized.Contains("sleep") || normalized.Contains("ulps") || normalized.Contains("gating") ||
                normalized.Contains("thermal") || normalized.Contains("gpio") || normalized.Contains("stutter") => ("Power", 1),
            UiCategory.Radeon when normalized.Contains("dma") || normalized.Contains("block-write") => ("Advanced", 2),
            UiCategory.Radeon => ("General", 0),
            UiCategory.Mitigations when normalized.Contains("smart") || normalized.Contains("motw") => ("Application", 0),
            UiCategory.Mitigations when normalized.Contains("hvci") || normalized.Contains("vbs") || normalized.Contains("hypervisor") => ("Virtualization", 1),
            UiCategory.Mitigations when normalized.Contains("in-memory") || normalized.Contains("isolated") || normalized.Contains("elam") || normalized.Contains("vsm") || normalized.Contains("dep-nx") => ("Boot Loader", 2),
            UiCategory.Mitigations => ("Memory Management", 3),
            UiCategory.Services when normalized == "services.remove-leftover-service-keys" => ("Leftovers", 1),
            UiCategory.Services => ("Windows features", 0),
            UiCategory.Bios when normalized.Contains("compatibility") => ("Compatibility", 0),
            UiCategory.Bios when normalized.Contains("c-state") => ("C-states", 1),
            UiCategory.Bios when normalized.Contains("virtual") || normalized.Contains("vt-d") || normalized.Contains("vmx") => ("Virtualization", 3),
            UiCategory.Bios when normalized.Contains("pci-delay") => ("Miscellaneous", 4),
            UiCategory.Bios => ("Power Saving", 2),
            UiCategory.Cleanup => ("Cleanup Actions", 0),
            UiCategory.Appearance when normalized is "qol.hide-task-view-button" or "qol.disable-taskbar-app-flashing"
                or "qol.disable-taskbar-app-badges" => ("Taskbar", 3),
            UiCategory.Appearance when normalized is "qol.hide-widgets-button" or "qol.left-align-taskbar"
                or "qol.enable-taskbar-end-task" or "qol.hide-taskbar-chat"
                or "qol.show-battery-percentage" => ("Taskbar", 3),
            UiCategory.Appearance when normalized
                is "qol.show-hidden-files" or "qol.open-explorer-to-this-pc" or "qol.show-explorer-full-path"
                or "qol.hide-recent-files-jump-lists" or "qol.show-file-transfer-details"
                or "qol.exclude-remote-jump-list-items" or "qol.disable-store-open-with-suggestions"
                    => ("File Explorer", 1),
            UiCategory.Appearance when normalized.Contains("network") || normalized.Contains("gallery") || normalized.Contains("home") || normalized.Contains("file-extension")
                => ("File Explorer", 1),
            UiCategory.Appearance when normalized.Contains("context") || normalized.Contains("quick-access") || normalized.Contains("print")
                || normalized.Contains("pin-start") || normalized.Contains("share") || normalized.Contains("library")
                || normalized.Contains("previous-versions")
                => ("Context Menu", 2),
            UiCategory.Appearance => ("General", 0),
            _ => ("Settings", 0),
        };
    }

    /// <summary>
    /// Seven fixed ids count as actions, and GetActionLabel gives them their button text. The
    /// pattern match is exact and case-sensitive, so only the lower-case spelling returns true.
    /// Five of the seven are cleanup ids and two are appearance ids.
    /// </summary>
    public static bool IsAction(string id) => id is
        "molds.cleanup.cleanmgr" or "molds.cleanup.prefetch" or "molds.cleanup.temp" or
        "molds.cleanup.logs" or "molds.cleanup.recycle-bin" or
        "molds.appearance.visual-effects" or "molds.appearance.restart-explorer";

    /// <summary>
    /// Twelve exact, case-sensitive ids: the "privacy.deny-app-" rows that AliasMap places on the
    /// Privacy page with orders 43 to 54. GetSection tests this before every other Privacy arm and
    /// maps the ids to App Permissions (5). The two warning methods give all twelve one shared
    /// title and one shared body. Callers that pass an id in another casing get false.
    /// </summary>
    private static bool IsCapabilityConsent(string id) => id is
        "privacy.deny-app-location" or "privacy.deny-app-contacts" or "privacy.deny-app-calendar"
        or "privacy.deny-app-account-info" or "privacy.deny-app-call-history" or "privacy.deny-app-phone-calls"
        or "privacy.deny-app-diagnostics" or "privacy.deny-app-email" or "privacy.deny-app-tasks"
        or "privacy.deny-app-messaging" or "privacy.deny-app-radio-control" or "privacy.deny-app-voice-activation";

    /// <summary>
    /// Two appearance ids get their own verb. Every other id gets "Run", whether it is a cleanup
    /// row or unknown, because both remaining arms return the same text. The two specific arms
    /// compare case-sensitively, so an upper-case spelling of either gets "Run" too.
    /// </summary>
    public static string GetActionLabel(string id) => id switch
    {
        "molds.appearance.visual-effects" => "Open",
        "molds.appearance.restart-explorer" => "Restart",
        _ when id.StartsWith("molds.cleanup.", StringComparison.OrdinalIgnoreCase) => "Run",
        _ => "Run",
    };

    /// <summary>
    /// Walks a fixed chain of sources and returns the first title found. The order is: mitigation
    /// dictionary, browser-preference catalog (through BravePreference), power-index catalog, the
    /// gsync-profile literal, registry recipes, task bundles, updater tasks, three boot-timer
    /// literals, adapter keyword sets, PartAWarnings, PartBWarnings, the competitive-profile
    /// literal, base-profile settings, the maximum-profile row, and finally a switch. GetWarning
    /// walks its sources in a different order, so an id added to several sources should be checked
    /// in both methods.
    /// </summary>
    public static string GetWarningTitle(string id)
    {
        // Every lookup below uses the lower-cased id. The dictionaries ignore case anyway, but the
        // string literals and switch arms hold only lower-case text, so this step lets any casing
        // reach them.
        var normalized = id.ToLowerInvariant();
        // Mitigation titles come first, so the fifteen ids in MitigationWarnings return here and
        // never reach the later sources.
        if (MitigationWarnings.TryGetValue(normalized, out var mitigation))
        {
            return mitigation.Title;
        }

        // Every id that BravePreference accepts shares one generic trade-off title. That covers
        // only AliasMap keys that the preference catalog also lists. The row-specific text for
        // these ids is built later, in GetWarning.
        if (BravePreference(normalized) is not null)
        {
            return "Brave feature trade-off";
        }

        // Power-index rows carry their own title in the catalog. A null result from Find moves on
        // to the next source, and so does a title that the catalog stores as null.
        var primaryPowerRow = SelectedPowerIndexDefinitions.Find(normalized);
        if (primaryPowerRow is not null)
        {
            return primaryPowerRow.WarningTitle;
        }

        // Handled as a literal here, right after the power catalog. GetWarning checks its matching
        // body much later, after PartBWarnings.
        if (normalized == "nvidia.v3-base-profile-gsync")
        {
            return "G-SYNC display required";
        }

        // Registry recipes, task bundles and updater tasks are tried in that order. An id found by
        // an earlier catalog is never looked up in the later ones, so a listing moved between
        // catalogs can change which title wins.
        var registryRow = CatalogRegistryRecipeDefinitions.Find(normalized);
        if (registryRow is not null)
        {
            return registryRow.WarningTitle;
        }

        var taskBundle = CatalogTaskBundleDefinitions.Find(normalized);
        if (taskBundle is not null)
        {
            return taskBundle.WarningTitle;
        }

        var updaterTasks = ApplicationUpdaterTaskDefinitions.Find(normalized);
        if (updaterTasks is not null)
        {
            return updaterTasks.WarningTitle;
        }

        // Three boot-timer rows get literal titles here. The platform-tick row also has a
        // PartAWarnings entry with the same title text, and this literal is reached first, so only
        // the PartAWarnings body is ever used for that id.
        if (normalized == "molds.power.disable-dynamic-tick")
        {
            return "Boot timer experiment";
        }

        if (normalized == "molds.power.remove-forced-platform-clock")
        {
            return "Boot clock source";
        }

        if (normalized == "molds.power.remove-forced-platform-tick")
        {
            return "Boot timer source";
        }

        // Adapter keyword sets are consulted after the boot-timer literals. GetWarning checks the
        // same catalog at a different point in its chain and appends a fixed sentence to the body
        // it returns.
        var adapterKeyword = NetworkAdapterKeywordSetDefinitions.Find(normalized);
        if (adapterKeyword is not null)
        {
            return adapterKeyword.WarningTitle;
        }

        // PartAWarnings is checked before PartBWarnings, so an id placed in both would take its
        // title from PartAWarnings. Both dictionaries ignore case.
        if (PartAWarnings.TryGetValue(normalized, out var partA))
        {
            return partA.Title;
        }

        // GPU driver, USB, audio and storage power rows get their titles from PartBWarnings here,
        // but only when no earlier source in the chain has claimed the id.
        if (PartBWarnings.TryGetValue(normalized, out var partB))
        {
            return partB.Title;
        }

        // The competitive profile's title is a literal. Its body is also a literal in GetWarning,
        // it is in CriticalWarningIds, and OwnershipGroup pairs it with the maximum-profile row.
        if (normalized == "nvidia.v3-base-profile-competitive")
        {
            return "Tearing and heat trade-off";
        }

        // Base-profile setting catalog. Ids it does not list continue to the maximum-profile
        // literal and then the final switch.
        var baseProfileSetting = NvidiaBaseProfileSettingDefinitions.Find(normalized);
        if (baseProfileSetting is not null)
        {
            return baseProfileSetting.WarningTitle;
        }

        // The merged maximum-profile row borrows the title of the catalog's Maximum entry rather
        // than having its own, so changing that entry changes both rows' titles.
        if (normalized == "nvidia.drs.maximum-profile")
        {
            return NvidiaBaseProfileSettingDefinitions.Maximum.WarningTitle;
        }

        // Final switch on the lower-cased id. Or-patterns give several ids one shared title, and
        // the arms are tried in source order. The capability-consent guard sits among the literal
        // arms. An id that matches nothing gets the generic "What this affects", so this method
        // does not return an empty string for an unknown id, whereas GetWarning returns
        // string.Empty.
        return normalized switch
        {
            "apps.adobe.disable-update-service-startup" or "apps.adobe.disable-acrobat-update-service-startup" =>
                "Adobe update availability",
            "apps.chrome.disable-legacy-update-service-startup" or "apps.chrome.disable-legacy-update-machine-service-startup" or
            "apps.firefox.disable-maintenance-service-startup" or "apps.chrome.disable-current-update-service-startup" or
            "apps.chrome.disable-current-update-internal-service-startup" => "Shared updater availability",
            "apps.firefox.disable-telemetry-policy" => "Firefox privacy policy",
            "apps.edge.manual-channel-updates-policy" => "Manual Edge channel updates",
            "apps.brave.balanced-memory-saver-policy" or "apps.chrome.balanced-memory-saver-policy" or
            "apps.edge.balanced-efficiency-policy" => "Browser savings trade-off",
            "apps.chrome.disable-background-mode-policy" or "apps.chrome.enable-intensive-wake-up-throttling-policy" =>
                "Chrome background work",
            "apps.edge.disable-background-mode-policy" or "apps.edge.disable-startup-boost-policy" =>
                "Edge background behavior",
            "apps.firefox.disable-background-app-update-policy" or "apps.firefox.manual-app-update-only-policy" or
            "apps.firefox.disable-app-update-policy" => "Firefox update trade-off",
            "network.disable-interrupt-moderation" => "Interrupt moderation configuration",
            "network.enable-rss" => "RSS adapter configuration",
            "network.tcp-autotuning-normal" => "TCP receive-window configuration",
            "network.disable-llmnr-policy" => "LLMNR local name resolution",
            "network.prefer-ipv4-global-preset" => "Global IPv6 component preset",
            "memory.disable-pagefile-clearing-at-shutdown-policy" => "Sensitive paged data at shutdown",
            "network.smb-client-stored-cache-capacity" => "SMB stored cache capacities",
            "molds.services.function-discovery-provider" => "Network resource discovery",
            "molds.services.ssdp-startup" => "SSDP discovery and announcements",
            "molds.services.upnp-host-startup" => "Locally hosted UPnP devices",
            "molds.services.function-discovery-publication" => "Network resource publication",
            "molds.services.compatibility-assistant-startup" => "Application compatibility assistance",
            "molds.services.search-startup" => "Indexed search availability",
            "molds.services.restore-points" => "System Restore and shadow copies",
            "molds.services.vpn" => "Built-in VPN connections",
            "molds.services.wifi" => "Wi-Fi and network sign-in",
            "molds.services.bluetooth" => "Bluetooth and device pairing",
            "molds.services.printing" => "Printing and scanning",
            "molds.services.diagnostics" => "Windows troubleshooting",
            "molds.services.unused-features" => "Maps, phone, SMS, Wallet and NFC payments",
            "molds.services.location" => "Location for apps and Windows",
            "molds.services.parental-controls" => "Family Safety restrictions",
            "molds.services.windows-ai" => "On-device AI features",
            "molds.services.error-reporting" => "Crash and hang reports",
            "molds.services.wap-push" => "Managed-PC synchronization",
            "molds.services.oem-audio" => "Nahimic sound effects",
            "molds.services.link-tracking" => "Moved-file link repair",
            "molds.services.snmp-trap" => "SNMP trap messages",
            "molds.services.sensors" => "Auto-rotation and adaptive brightness",
            "molds.services.mobile-hotspot" => "Mobile hotspot",
            "molds.services.webdav-client" => "WebDAV folders and drives",
            "molds.services.remote-management" => "Remote management (WinRM)",
            "molds.advanced.disable-sysmain" => "App launch caching",
            "molds.advanced.process-scheduling" => "Foreground CPU scheduling",
            "power.disable-processor-idle-ac" => "Processor idle states on AC",
            "storage.disable-ahci-link-power-management-ac" => "SATA link power on AC",
            "molds.services.bluetooth-user-template" => "Future Bluetooth sessions",
            "privacy.disable-app-launch-tracking" => "App-launch personalization",
            "privacy.disable-website-language-personalization" => "Website language personalization",
            "privacy.disable-online-speech" => "Online speech recognition",
            "privacy.disable-inking-typing-personalization" => "Inking, typing and contact preferences",
            "privacy.disable-advertising-id" => "Current-user Advertising ID preference",
            "privacy.disable-input-tip-collection" => "Text-input improvement preference",
            "privacy.disable-personalization-privacy-acceptance" => "Personalization acceptance preference",
            "privacy.disable-tailored-experiences" => "Current-user tailored experiences",
            "privacy.disable-device-location" => "Device location policy",
            "privacy.disable-cross-device-experiences" => "Cross-device feature policies",
            "privacy.disable-clipboard-history" => "Clipboard-history policy",
            "privacy.disable-activity-feed" => "Activity Feed policy",
            "privacy.disable-timeline-sync" => "User Activity publishing and upload policies",
            "privacy.disable-feedback-hub" => "Feedback-notification policy",
            "privacy.disable-remote-assistance" => "Remote Assistance policies",
            "privacy.disable-windows-ceip" => "Normal Windows CEIP preference",
            "privacy.restrict-diagnostic-data" => "Allow Diagnostic Data policy",
            "privacy.disable-windows-error-reporting" => "Windows Error Reporting device policy",
            "background.disable-content-suggestions" => "Four Windows tips preferences",
            "privacy.disable-promoted-content-suggestions" => "Twelve additional content preferences",
            _ when IsCapabilityConsent(id) => "Current-user app consent preference",
            "molds.privacy.disable-typing-insights" => "Stored typing-insights preference",
            "molds.privacy.disable-ink-collection" => "Stored inking and personalization preferences",
            "molds.privacy.disable-contact-harvesting" => "Stored contact-harvesting preference",
            "molds.privacy.disable-feedback-prompts" => "Feedback frequency preference",
            "molds.privacy.disable-tailored" => "Tailored-experiences configuration",
            "qol.hide-task-view-button" => "Task View button visibility",
            "qol.disable-taskbar-app-flashing" => "Taskbar attention cues",
            "qol.disable-taskbar-app-badges" => "Taskbar badge visibility",
            "qol.enable-long-paths" => "Long-path application compatibility",
            "qol.hide-start-recommended-section-policy" => "Start Recommended-section policy",
            "qol.exclude-remote-jump-list-items" => "Remote Jump List tracking policy",
            "qol.disable-aero-shake-policy" => "Window shake gesture policy",
            "qol.disable-non-volume-autoplay-user-policy" => "Portable-device AutoPlay policy",
            "qol.disable-autorun-commands-user-policy" => "Automatic AutoRun commands",
            "qol.disable-all-drive-autoplay-user-policy" => "Drive-class AutoPlay policy",
            "qol.disable-store-open-with-suggestions" => "Open With Store lookup policy",
            "qol.disable-cloud-search-policy" => "Windows Search cloud sources",
            "privacy.disable-find-my-device-policy" => "Lost-device availability",
            "qol.disable-settings-synchronization" => "Device settings synchronization",
            "qol.disable-paint-generative-fill-policy" or "qol.disable-paint-image-creator-policy"
                or "qol.disable-paint-cocreator-policy" => "Selected Paint feature policy",
            "background.restrict-store-background-activity" => "Background app access",
            "molds.basic.disable-auto-updates" => "Security updates",
            "molds.mitigations.smart-app-control" => "Smart App Control compatibility",
            "molds.bios.vt-d" or "molds.bios.vmx" => "Virtualization compatibility warning",
            "molds.power.performance-plan" => "Power, thermals & recovery",
            "molds.nvidia.disable-hidden-power-saving" or "molds.nvidia.force-p0"
                or "molds.nvidia.disable-clock-gating" => "GPU power & thermals",
            _ => "What this affects",
        };
    }

    /// <summary>
    /// Returns the body text for a row from the first source that matches, or string.Empty when
    /// none does. The chain is: mitigations, power index, registry recipes, task bundles, updater
    /// tasks, base-profile settings, the maximum-profile row, adapter keyword sets, PartAWarnings,
    /// PartBWarnings, the two base-profile literals, browser preferences, then a switch. Browser
    /// preferences and the adapter catalog sit at different points than in GetWarningTitle, so an
    /// id listed by several sources can take its title and its body from different ones.
    /// </summary>
    public static string GetWarning(string id)
    {
        // Lower-cased once so that the literal comparisons and switch arms, which hold only
        // lower-case text, match any casing of the id.
        var normalized = id.ToLowerInvariant();
        // Mitigation bodies win over every later source, matching the title chain's first step.
        // That keeps each of the fifteen mitigation ids' title and body from the same entry.
        if (MitigationWarnings.TryGetValue(normalized, out var mitigation))
        {
            return mitigation.Body;
        }

        // Catalog rows return their Warning property unchanged. Only the adapter keyword sets and
        // the browser preferences below get extra text appended.
        var primaryPowerRow = SelectedPowerIndexDefinitions.Find(normalized);
        if (primaryPowerRow is not null)
        {
            return primaryPowerRow.Warning;
        }

        // Registry recipes, then task bundles, then updater tasks, in the same relative order as
        // GetWarningTitle. This stage comes right after the power catalog here, whereas the title
        // chain puts the browser-preference and gsync checks in between.
        var registryRow = CatalogRegistryRecipeDefinitions.Find(normalized);
        if (registryRow is not null)
        {
            return registryRow.Warning;
        }

        var taskBundle = CatalogTaskBundleDefinitions.Find(normalized);
        if (taskBundle is not null)
        {
            return taskBundle.Warning;
        }

        var updaterTasks = ApplicationUpdaterTaskDefinitions.Find(normalized);
        if (updaterTasks is not null)
        {
            return updaterTasks.Warning;
        }

        // Base-profile settings are checked before the maximum-profile literal, so a
        // catalog-listed id keeps its own body. The maximum-profile id then falls back to the
        // catalog's Maximum entry.
        var baseProfileSetting = NvidiaBaseProfileSettingDefinitions.Find(normalized);
        if (baseProfileSetting is not null)
        {
            return baseProfileSetting.Warning;
        }

        if (normalized == "nvidia.drs.maximum-profile")
        {
            return NvidiaBaseProfileSettingDefinitions.Maximum.Warning;
        }

        // An adapter keyword-set body is the catalog warning plus one sentence saying that only
        // driver-declared settings change and that the adapter restarts briefly once. If the
        // catalog's Warning were null, the concatenation would yield just that sentence.
        var adapterKeyword = NetworkAdapterKeywordSetDefinitions.Find(normalized);
        if (adapterKeyword is not null)
        {
            return adapterKeyword.Warning + " Only settings the adapter's driver declares are changed; the adapter restarts briefly (once) when they change.";
        }

        // PartAWarnings is checked before PartBWarnings, the same order as for titles, so an id in
        // both draws title and body from PartAWarnings.
        if (PartAWarnings.TryGetValue(normalized, out var partA))
        {
            return partA.Body;
        }

        if (PartBWarnings.TryGetValue(normalized, out var partB))
        {
            return partB.Body;
        }

        // The two base-profile literals come after both dictionaries. Neither id is a key in them,
        // so this position changes nothing unless one is added there.
        if (normalized == "nvidia.v3-base-profile-gsync")
        {
            return "Forces V-Sync on for G-SYNC and keeps the GPU at maximum performance, which raises power use and heat. Use only with an active G-SYNC/VRR display; on laptops that means dGPU-only (MUX) or Advanced Optimus mode. Cap FPS a few frames below refresh. Unrelated Base Profile settings are untouched; Restore returns each saved setting and preserves later changes.";
        }

        if (normalized == "nvidia.v3-base-profile-competitive")
        {
            return "Turns V-Sync and G-SYNC off for the lowest latency, so tearing is visible, and keeps the GPU at maximum performance, raising power use and heat. Low Latency Ultra can stutter in CPU-limited DX11 games. Unrelated Base Profile settings are untouched; Restore returns each saved setting and preserves later changes.";
        }

        // Browser preferences come last among the catalogs here, although the title chain checks
        // them second. BravePreference returns null for ids missing from AliasMap, so such ids
        // skip this step and continue to the switch.
        var brave = BravePreference(normalized);
        if (brave is not null)
        {
            // The catalog warning is followed by fixed text on reopening the browser manually,
            // unverified effects and what Restore covers. Every browser-preference row therefore
            // ends with the same wording.
            return brave.Warning + " Reopen Brave manually; MOLDS does not close it. Effective feature behavior and version/channel support are not verified; no FPS improvement is established. Updates, tasks, services, files, accounts and profiles are unchanged. Restore covers the saved policy configuration, not earlier feature activity, content, accounts or sessions.";
        }

        // Final switch, tried in source order. Or-patterns give several ids one shared body. The
        // capability-consent guard covers every id that IsCapabilityConsent accepts. The four-id
        // adapter arm appends a restart sentence to the keyword definition's warning; if Find
        // returns null, C# string concatenation treats the null as empty, so only that sentence
        // comes back. An id that matches no arm yields string.Empty.
        return normalized switch
        {
            "apps.chrome.disable-current-update-service-startup" or "apps.chrome.disable-current-update-internal-service-startup" =>
                "Only Start for the freshly acquired selected Google updater service names is requested Disabled. These services can be shared by Google applications; security fixes can be delayed. Running services are unchanged and may continue. Processes, tasks, files, credentials, elevation services and other update routes remain separate. All updates being blocked, a working manual update route and performance benefit are not verified. Restore uses only recorded names and saved startup originals; newly discovered names are not substituted.",
            "apps.adobe.disable-update-service-startup" or "apps.adobe.disable-acrobat-update-service-startup" =>
                "Only the selected service Start value is requested Disabled. Automatic updates, including security fixes, can be delayed. Running services are unchanged and may continue. Tasks, files, processes, credentials and Adobe Genuine components are unchanged. Effective update delivery is not verified; performance benefit is unmeasured. Restore considers startup configuration, not earlier updates or service activity.",
            "apps.chrome.disable-legacy-update-service-startup" or "apps.chrome.disable-legacy-update-machine-service-startup" =>
                "The selected legacy Google updater service can be shared by Google applications, not only Chrome. Security fixes can be delayed. Running services are unchanged and may continue. Tasks, files, processes, credentials, newer versioned updater services and elevation services are unchanged. Other update routes remain separate; all updates being blocked and manual update availability are not verified. Performance benefit is unmeasured. Restore considers startup configuration, not earlier updates or service activity.",
            "apps.firefox.disable-maintenance-service-startup" =>
                "Mozilla Maintenance also serves Thunderbird and normally exits after an update. Security fixes can be delayed. Running services are unchanged and may continue. Tasks, files, processes and credentials are unchanged. Other update routes remain separate; all updates being blocked and manual update availability are not verified. No continuous resource saving is claimed; performance benefit is unmeasured. Restore considers startup configuration, not earlier updates or service activity.",
            "apps.edge.manual-channel-updates-policy" =>
                "Choose manual-only (2) or disabled (0) updates at the Edge Update channel default; per-channel overrides can supersede it. Security updates can be delayed; the disabled choice also blocks channel-default manual updates. Keep an appropriate manual update workflow or separate distribution route. Reopen Edge manually; MOLDS does not close it. Services, tasks, files, profiles and installed versions are unchanged. Effective update delivery is not verified; no FPS improvement is established. Restore covers saved configuration, not earlier updates or installed versions. This preference does not install an update.",
            "apps.brave.balanced-memory-saver-policy" =>
                "This requests two fixed policies: Brave Memory Saver enabled with the selected Balanced or Maximum savings. Inactive tabs may reload; background work and responsiveness can change. Reopen Brave manually; MOLDS does not close it. Updates, tasks, files, accounts, profiles and other policies are unchanged. Effective savings and browser consumption are not verified; no FPS improvement is established. Restore considers both saved originals, not reloaded tabs or earlier site work. Selection is explicit; restore an existing MOLDS preset before changing presets.",
            "apps.chrome.balanced-memory-saver-policy" =>
                "This requests two fixed policies: Memory Saver enabled with the selected Balanced or Maximum savings. Inactive tabs may reload; background work and responsiveness can change. Reopen Chrome manually; MOLDS does not close it. Updates, tasks, files, profiles and other policies are unchanged. Effective savings and browser consumption are not verified; no FPS improvement is established. Restore considers both saved originals, not reloaded tabs or earlier site work. Selection is explicit; restore an existing MOLDS preset before changing presets.",
            "apps.edge.balanced-efficiency-policy" =>
                "This requests two fixed policies: efficiency enabled with the selected Balanced or Maximum savings. Tabs can sleep or reload; background work and responsiveness can change. Reopen Edge manually; MOLDS does not close it. Updates, tasks, files, profiles and other policies are unchanged. Effective savings and browser consumption are not verified; no FPS improvement is established. Restore considers both saved originals, not reloaded tabs or earlier site work. Selection is explicit; restore an existing MOLDS preset before changing presets.",
            "apps.chrome.disable-background-mode-policy" =>
                "This requests Chrome background mode off; background apps and browser work after closing Chrome may become unavailable. Reopen Chrome manually; MOLDS does not close it. Updates, tasks, files, profiles and other policies are unchanged. Version/channel support and effective behavior are not verified; no FPS or performance improvement is established. Restore covers saved configuration, not earlier processes or site work.",
            "apps.chrome.enable-intensive-wake-up-throttling-policy" =>
                "This requests intensive throttling of chained timer wake-ups; background timers and site work can be delayed. Reopen Chrome manually; MOLDS does not close it. Updates, tasks, files, profiles and other policies are unchanged. Version/channel support and effective behavior are not verified; no FPS or performance improvement is established. Restore covers saved configuration, not missed timers or earlier site work.",
            "apps.edge.disable-background-mode-policy" =>
                "This requests Edge background mode off; background browser work after closing Edge may become unavailable. Close and reopen Edge manually; MOLDS does not close it. Other policies, updates, tasks, profiles and WebView2 are unchanged. Version/channel support and effective behavior are not verified; no performance improvement is established. Restore covers only saved policy configuration, not earlier processes or session state.",
            "apps.edge.disable-startup-boost-policy" =>
                "This requests Edge Startup Boost preloading off and may slow browser startup. Close and reopen Edge manually; MOLDS does not close it. Other policies, updates, tasks, profiles and WebView2 are unchanged. Version/channel support and effective behavior are not verified; no performance improvement is established. Restore covers only saved policy configuration, not earlier processes or session state.",
            "apps.firefox.disable-telemetry-policy" =>
                "Firefox may need to be fully closed and reopened. This requests restricted telemetry and local diagnostic storage; effective collection is not verified. Browser updates, Default Browser Agent tasks and profiles are unchanged. No FPS improvement is established. Restore covers only the saved policy configuration, not earlier diagnostic data.",
            "apps.firefox.disable-background-app-update-policy" =>
                "This requests no update installation while Firefox is closed; interactive updates and other update policies are separate. Security fixes may be delayed. Restart Firefox manually to consume the policy. Version/channel support and effective behavior are unverified; no FPS gain is established. Restore covers configuration, not installed versions or missed updates.",
            "apps.firefox.manual-app-update-only-policy" =>
                "This requests no automatic checks or update prompts; Firefox's manual update check remains separate. Security fixes may be delayed. Restart Firefox manually to consume the policy. Version/channel support and effective behavior are unverified; no FPS gain is established. Restore covers configuration, not installed versions or missed updates.",
            "apps.firefox.disable-app-update-policy" =>
                "This requests disabled Firefox self-update and can delay security fixes. External deployment and extension updates are separate. Restart Firefox manually to consume the policy. Version/channel support and effective behavior are unverified; no FPS gain is established. Restore covers configuration, not installed versions or missed updates.",
            "qol.show-file-extensions" =>
                "Sets the file-name-extension visibility preference to on. Visible File Explorer behavior is not verified; hidden-file visibility remains separate. Restore covers only the saved current-user preference; no files are renamed or removed.",
            "qol.classic-alt-tab" =>
                "Requests the legacy Alt+Tab preference; the visible switcher is not verified. Windows 11 24H2 and later are unavailable because that legacy consumer is not established. Restore covers only the saved current-user preference; no automatic Explorer refresh or restart occurs.",
            "privacy.advanced-telemetry.device-name" =>
                "Changes only the supported device-name diagnostic-data policy. An absent policy is already private and receives no write. Effective uploads are not verified. Restore covers the saved policy value, not earlier diagnostic data or other device identifiers.",
            "privacy.advanced-telemetry.diagnostic-limits" =>
                "Changes two supported diagnostic log and dump collection policies. Effective collection is not verified; diagnostic troubleshooting data may be reduced. Restore covers the two saved policy values, not existing logs, dumps or earlier uploads. Normal WER reporting and independent LocalDumps remain separate.",
            "background.disable-automatic-storage-sense" =>
                "Changes only the automatic Storage Sense preference; automatic disk-space cleanup may be reduced. Effective cleanup is not verified and device policy remains authoritative. Restore covers the saved current-user preference, not files already cleaned or disk contents.",
            "background.disable-toast-notifications" =>
                "Important banners, sounds and application alerts may be missed. Effective delivery is not verified; application settings and policy remain authoritative. Restore covers the saved current-user preference, not missed notifications. Relevant notification policies are checked again before manual Restore.",
            "gaming.disable-controller-gamebar-launch" =>
                "Changes only the documented controller Game Bar preference; effective controller behavior is not verified. Win+G and the Game Bar package remain separate. Restore covers the saved current-user preference, not application or input-device state.",
            "privacy.disable-windows-ceip" =>
                "Changes only the normal Windows CEIP opt-out preference; active CEIP policy remains authoritative. Effective participation is not verified. Restore covers the saved CEIP preference, not earlier data or participation. Diagnostic-data level, WER, services, tasks and third-party analytics remain separate.",
            "privacy.restrict-diagnostic-data" =>
                "Requests Required diagnostic data at policy value 1; an existing value 0 is preserved and its meaning depends on edition. Effective collection is not verified, and required data may still be sent. Restore covers the saved policy, not earlier collected data, uploads or third-party analytics.",
            "privacy.disable-windows-error-reporting" =>
                "Changes only the WER device policy for future problem reports and solution lookup. Normal WER preferences and Internet Communication policy remain separate. Effective reporting is not verified. Restore covers the saved policy, not missed reports or solution results. Existing queues, independent LocalDumps, services and tasks are unchanged.",
            "background.disable-content-suggestions" =>
                "Changes four current-user tips and content-suggestion preferences. Visible content and effective behavior are not verified. Restore covers saved preferences, not earlier suggestions or welcome prompts. No apps, content or keys are removed.",
            "privacy.disable-promoted-content-suggestions" =>
                "Changes twelve additional current-user promoted-content and post-setup preferences. Device consumer policy, Advertising ID and tailored experiences remain separate. Visible content is not verified. Restore covers saved preferences, not installed apps, earlier suggestions or completed setup actions. No content or keys are removed.",
            _ when IsCapabilityConsent(normalized) =>
                "Changes only this current-user consent preference; supported app access may be interrupted. Machine policy and per-app exceptions remain separate. Effective access is not verified. Restore covers the saved preference, not data, accounts, earlier sharing, ended sessions or content. Hardware and services are not disabled by this value.",
            "network.disable-interrupt-moderation" =>
                "Standard *InterruptModeration only; vendor interrupt-rate controls are separate. Lower batching can increase CPU load; latency depends on traffic and driver. The adapter restarts briefly when the setting changes. Runtime interrupt behavior is not measured.",
            "network.smb-client-stored-cache-capacity" =>
                "Three explicit stored capacities: file information, directory entries and file-not-found entries. Larger caches may use more memory and retain stale remote metadata. No preset or default is selected. Effective cache use, activation timing and performance benefit are unverified. Restore covers only the three saved local Registry values, not cache contents, open handles, remote sessions or metadata. No service refresh, reconnection or restart is performed automatically. Changes remain unavailable pending target-Windows qualification.",
            "network.enable-rss" =>
                "The adapter restarts briefly when RSS changes. Only RSS enablement is selected; queue counts and processor profiles keep their driver values. Effective queue use is not measured.",
            "network.adapter.disable-flow-control" or "network.adapter.disable-eee" or
            "network.adapter.disable-wake-on-magic-packet" or "network.adapter.disable-wake-on-pattern" =>
                NetworkAdapterKeywordDefinitions.Find(normalized)?.Warning + " The adapter restarts briefly when the setting changes.",
            "network.tcp-autotuning-normal" =>
                "Repairs disabled or restricted local TCP levels to Normal; Experimental settings are preserved and Group Policy is not overridden. Applies to new connections. Restore returns each saved template level; throughput, connectivity and a performance benefit are not verified.",
            "network.disable-llmnr-policy" =>
                "Configures LLMNR off for all adapters. Names relying on local multicast fallback may stop resolving. DNS, mDNS and NetBIOS are separate. Effective traffic and latency gains are not verified. Restore covers only the saved policy value, not name caches, network sessions or external policy. No network reconnection, policy refresh or restart is performed automatically.",
            "network.prefer-ipv4-global-preset" =>
                "Replaces the complete global bitmap with 0x20, clearing other flags and potentially re-enabling IPv6 components after restart. IPv6-dependent apps, VPNs and tunnels may behave differently. Active routes, prefix precedence and a performance benefit are not verified. Restore covers only the saved bitmap; no restart is performed automatically.",
            "memory.disable-pagefile-clearing-at-shutdown-policy" =>
                "Sensitive paged data may remain accessible after shutdown. Hibernation-file clearing may also be affected; effective clearing behavior is not verified. Paging-file size, dumps and encryption remain separate. Restore covers only the saved policy value, not retained or erased contents or completed shutdowns.",
            "power.disable-processor-idle-ac" =>
                "Disables processor idle on AC in the active plan, so cores avoid idle states. Power draw, heat and fan noise rise; battery (DC) behavior is unchanged. Latency benefit depends on the workload and is not measured. Restore returns the saved AC index.",
            "storage.disable-ahci-link-power-management-ac" =>
                "Sets AHCI link power management to Active on AC in the active plan, keeping SATA links powered. Idle power use rises; NVMe drives and battery (DC) behavior are unchanged. Benefit is not measured. Restore returns the saved AC index.",
            "molds.advanced.process-scheduling" =>
                "Sets Win32PrioritySeparation to 0x26 (short variable quanta, maximum foreground boost). Background work can receive less CPU time; benefit depends on the workload and is not measured. Restore returns the saved original value.",
            "molds.services.function-discovery-provider" =>
                "May prevent discovery of network resources and devices after the service stops. Running services, firewall and other network settings are unchanged. Restore covers only the saved startup setting, not discovery function. Benefit when unused is unmeasured.",
            "molds.services.ssdp-startup" =>
                "May prevent SSDP device discovery and announcements after the service stops. Dependent services may fail to start. Running services, firewall and router settings are unchanged. Restore covers saved startup only, not discovery or earlier announcements. Benefit when unused is unmeasured.",
            "molds.services.upnp-host-startup" =>
                "May make locally hosted UPnP devices unavailable after the service stops. Dependent services may fail to start. Running services, firewall and router settings are unchanged. Restore covers saved startup only, not hosted-device state. Benefit when unused is unmeasured.",
            "molds.services.function-discovery-publication" =>
                "May prevent other devices from discovering this computer and its published resources after the service stops. Running services, firewall and other network settings are unchanged. Restore covers only the saved startup setting, not publication function. Benefit when unused is unmeasured.",
            "molds.services.compatibility-assistant-startup" =>
                "May prevent automatic compatibility advice after the service stops. Running services, earlier fixes and compatibility policies are unchanged. Restore covers the saved startup setting, not missed prompts, events or application behavior. Benefit is unmeasured.",
            "molds.services.search-startup" =>
                "May affect file, email and app searches after the indexer stops. Running services, delayed-start configuration and index contents are unchanged. Restore covers the saved startup setting, not index freshness or search function. Benefit is workload-dependent and unmeasured.",
            "molds.services.restore-points" =>
                "New restore points and shadow copies can't be created once these services stop, and System Restore or backup tools that rely on them can fail. Existing restore points are kept but their usability is not verified. Restore covers the saved startup values only.",
            "molds.services.vpn" =>
                "Built-in Windows VPN and dial-up connections stop working once these services stop; third-party VPN apps with their own service are separate. Restore covers the saved startup values only.",
            "molds.services.wifi" =>
                "Wi-Fi, wired 802.1X sign-in and VPNs that use EAP authentication can stop working once these services stop. Do not use it on a PC that connects over Wi-Fi. Restore covers the saved startup values only.",
            "molds.services.bluetooth" =>
                "Bluetooth devices, audio and pairing stop working once these services stop; device association and radio management for other wireless devices can be affected too. Restore covers the saved startup values only.",
            "molds.services.printing" =>
                "Printing, print-to-PDF, scanning and WIA cameras stop working once these services stop; per-user print workflow instances created at later sign-ins follow the template. Restore covers the saved startup values only.",
            "molds.services.diagnostics" =>
                "Windows troubleshooters, problem diagnostics and diagnostic data collection stop working once these services stop, which also removes data for support. Restore covers the saved startup values only, not missed diagnostics.",
            "molds.services.unused-features" =>
                "Offline maps updates, retail demo, Fax, Windows Insider enrollment, phone and SMS linking, Wallet and NFC/secure-element payments can stop working once these services stop. Running services are unchanged until they stop or Windows restarts. Restore covers the saved startup values only.",
            "molds.services.location" =>
                "Apps and Windows features that use location (maps, weather, Find my device, automatic time zone) can lose it once the service stops. Restore covers the saved startup value only, not location history.",
            "molds.services.parental-controls" =>
                "Microsoft Family Safety screen-time limits, content restrictions and activity reporting on this PC stop working once the service stops. Do not use on a child's account that relies on them. Restore covers the saved startup value only.",
            "molds.services.windows-ai" =>
                "The service no longer starts with Windows; on-device AI features such as Click to Do and AI actions start it when needed, so their first use can take longer. Restore covers the saved startup value only.",
            "molds.services.error-reporting" =>
                "Crash and hang reports are no longer queued or sent, so application and Windows diagnostics for support are lost. The error-reporting policy is separate. Restore covers the saved startup value only, not missed reports.",
            "molds.services.wap-push" =>
                "Telemetry message routing stops. On work or school managed PCs, device management synchronization can be delayed or fail; do not use on managed devices. Restore covers the saved startup value only.",
            "molds.services.oem-audio" =>
                "Nahimic sound effects and its control app stop working once the service stops; Windows audio and drivers are unchanged. Restore covers the saved startup value only.",
            "molds.services.link-tracking" =>
                "The service no longer starts with Windows. Shortcuts and OLE links to files moved between NTFS volumes or computers may not be repaired automatically while it is stopped; existing files are unchanged. Restore covers the saved startup value only, not links that were not repaired.",
            "molds.services.snmp-trap" =>
                "SNMP management programs on this PC stop receiving SNMP trap messages once the service stops; network access and SNMP agents elsewhere are unchanged. No performance benefit is expected. Restore covers the saved startup value only, not missed traps.",
            "molds.services.sensors" =>
                "Auto-rotation, adaptive brightness and apps or Windows features that read device sensors (orientation, light, presence) stop working once the services stop. Desktops without sensors are unaffected. Restore covers the saved startup values only.",
            "molds.services.mobile-hotspot" =>
                "Sharing this PC's internet connection as a mobile hotspot stops working once the service stops. Internet Connection Sharing, Wi-Fi and other network settings are unchanged. Restore covers the saved startup value only.",
            "molds.services.webdav-client" =>
                "WebDAV folders and mapped drives, SharePoint \"Open in File Explorer\" and \\\\server@SSL paths stop working once the service stops. Regular SMB shares are unchanged. Restore covers the saved startup value only.",
            "molds.services.remote-management" =>
                "PowerShell remoting, WS-Management tools and event forwarding stop working once the service stops; on work or school managed PCs remote administration can fail, so do not use it there. Restore covers the saved startup value only.",
            "molds.advanced.disable-sysmain" =>
                "Application launch and memory prefetch caching stop once SysMain stops, which can make first launches slower. Unavailable while an HDD is reported. Restore covers the saved startup value only; the benefit is workload-dependent and unmeasured.",
            "molds.services.bluetooth-user-template" =>
                "May disable Bluetooth user-session features in future sessions. Current instances, radios and drivers are unchanged. Restore covers the saved template startup configuration, not previous instance history or Bluetooth function.",
            "background.restrict-store-background-activity" =>
                "May interrupt packaged-app notifications and background synchronization. Per-app overrides remain unchanged; actual app activity is not verified. Affected apps or Windows may need restarting. Restore covers the saved default policy, not missed notifications or past synchronization.",
            "privacy.disable-app-launch-tracking" =>
                "May change most-used app suggestions and Start/search personalization. Effective suggestions are not verified; applications remain launchable. Restore covers only the saved preference, not previous app-use history.",
            "qol.hide-task-view-button" =>
                "Requests a hidden Task View button. Visible taskbar behavior is not verified; Win+Tab and virtual desktops remain unchanged. Restore covers only the saved preference.",
            "qol.disable-taskbar-app-flashing" =>
                "May hide application attention cues on supported Windows 11 builds. Visible flashing is not verified; application notifications remain separate. Restore covers only the saved preference, not missed attention cues.",
            "qol.disable-taskbar-app-badges" =>
                "Requests hidden taskbar app badges. Visible badges are not verified; applications and notification settings remain unchanged. Restore covers only the saved preference, not earlier notifications.",
            "qol.show-hidden-files" =>
                "Shows ordinary hidden items; protected operating-system file visibility remains separate. Visible behavior is not verified. Restore covers only the saved preference.",
            "qol.show-explorer-full-path" or "qol.open-explorer-to-this-pc" or "qol.show-file-transfer-details" =>
                "Changes only the selected File Explorer display preference. Visible behavior is not verified; files and transfers are unchanged. Restore covers only the saved preference.",
            "qol.hide-widgets-button" =>
                "Requests a hidden Widgets button on eligible builds. Windows-protected preferences are not bypassed; Widgets packages remain installed. Visible behavior is not verified. Restore covers only the saved preference.",
            "qol.left-align-taskbar" =>
                "Requests left-aligned taskbar icons. Windows restart is required by this control; no restart occurs automatically. Visible alignment and shell refresh are not verified. Restore covers only the saved preference.",
            "qol.disable-start-recommendations" =>
                "Requests fewer Start suggestions; other recommendation providers can remain. Visible behavior is not verified. Restore covers only the saved preference, not previously delivered recommendations.",
            "qol.enable-taskbar-end-task" =>
                "Exposes an eligible End Task menu preference; this action ends no app. Using End Task can discard unsaved data. Menu availability is not verified. Restore covers only the saved preference.",
            "qol.disable-snap-groups" or "qol.disable-snap-layouts-hover" or "qol.disable-snap-bar" =>
                "Changes only the selected Snap preference. Other Snap settings and window positions remain unchanged; visible behavior is not verified. Restore covers only the saved preference.",
            "qol.add-control-panel-shortcut" =>
                "Requests the existing Control Panel desktop icon in two shell preferences; no shortcut file or registration is created. Visible behavior is not verified. Restore covers only both saved preferences.",
            "qol.hide-taskbar-chat" =>
                "Targets only the legacy Chat button on supported Windows 11 builds. Current Teams installation and pins are separate; visible behavior is not verified. Restore covers only the saved preference.",
            "qol.show-only-windows-alt-tab" =>
                "Requests windows without participating app tabs in Alt+Tab and Snap Assist. Policies and apps can affect the result; visible behavior is not verified. Restore covers only the saved preference.",
            "qol.hide-recent-files-jump-lists" =>
                "Requests hidden recent-file recommendations across Start, File Explorer and Jump Lists. Visible behavior is not verified. Restore covers only the saved preference, not usage-history contents.",
            "qol.show-battery-percentage" =>
                "Requests the native battery percentage on eligible builds with a verified system battery. Windows rollout still controls visibility; visible behavior is not verified. Restore covers only the saved preference.",
            "qol.enable-long-paths" =>
                "Only apps that opt into long-path awareness can use this device capability; other apps can remain limited. Affected processes or Windows may need restarting. No restart occurs automatically. Effective application behavior is not verified. Restore covers only saved configuration, not files or completed operations.",
            "qol.hide-start-recommended-section-policy" =>
                "Changes only the current-user Start Recommended-section policy on supported editions and builds; device management can override it. The rendered menu is not verified. Restore covers the saved policy, not installed apps, recommendations or earlier usage history.",
            "qol.hide-recently-added-apps-policy" =>
                "Changes only the device policy for Start's Recently added apps list and locks its Settings toggle. Installed apps, the Recommended section and recent documents are separate. Explorer or Windows may need restarting; no restart occurs automatically. Rendered Start behavior is not verified; Restore covers only the saved policy value.",
            "qol.exclude-remote-jump-list-items" =>
                "Changes only the current-user policy for remote files in Jump Lists; explicitly pinned items remain. The rendered menu and network benefit are not verified. Restore covers the saved policy, not files, pinned entries or earlier Jump List history.",
            "qol.disable-aero-shake-policy" =>
                "Requests the current-user policy that prevents the shake gesture from minimizing or restoring other windows. Other Snap features and window positions remain separate. Gesture behavior and performance benefit are not verified. Restore covers only the saved policy value.",
            "qol.disable-non-volume-autoplay-user-policy" =>
                "Requests disabled AutoPlay for MTP devices such as phones and cameras. Volume drives and AutoRun commands are separate; device policies can take precedence. Effective media behavior is not verified. Restore covers only the saved user policy value.",
            "qol.disable-autorun-commands-user-policy" =>
                "Requests blocked commands from autorun.inf; other AutoPlay handlers are separate and device policies can take precedence. Saved value 2 requests automatic command execution, not prompting. Effective media behavior is not verified. Restore covers only the saved user policy value and can reinstate automatic execution.",
            "qol.disable-all-drive-autoplay-user-policy" =>
                "Requests disabled AutoPlay for all drive types; MTP devices are separate and a conflicting machine policy takes precedence. A shell refresh may be required but is not performed. Effective media behavior is not verified. Restore covers only the saved drive mask, not files or device contents.",
            "qol.disable-store-open-with-suggestions" =>
                "Requests removal of the Store lookup option for unassociated file types and protocols. Local app selection, file associations and the Store app remain unchanged; older Web lookup policy is separate. Rendered behavior is not verified. Restore covers only the saved user policy value.",
            "qol.disable-cloud-search-policy" =>
                "Requests exclusion of cloud sources such as OneDrive and SharePoint from Windows Search. Local indexing, web results and background file sync remain separate. Effective search behavior is not verified. Restore covers only the saved device policy value, not search history or cloud content.",
            "privacy.disable-find-my-device-policy" =>
                "Lost-device lookup and digitizer last-use location may become unavailable. Other location settings and the account remain separate; effective behavior is not verified. Restore covers only the saved policy value, not missed location history, and does not erase existing cloud data.",
            "qol.disable-settings-synchronization" =>
                "Requests disabled Windows settings synchronization for all users and prevents users from turning it back on. OneDrive file sync and individual backup groups remain separate; effective behavior is not verified. Restore covers both saved policy values, not account, session or cloud history.",
            "qol.disable-paint-generative-fill-policy"
            or "qol.disable-paint-image-creator-policy"
            or "qol.disable-paint-cocreator-policy" =>
                "Requests a device policy for the selected Paint feature. Paint installation, feature availability, NPU capability and effective app behavior are not verified. Other AI features remain separate; no app is installed or removed. Restore covers only the saved policy value, not generated content or past app activity.",
            "privacy.disable-website-language-personalization" =>
                "Requests Windows website language-list opt-out. Browser language settings and effective headers are not verified. Installed languages and keyboard layouts remain unchanged; Restore covers only the saved preference.",
            "privacy.disable-inking-typing-personalization" =>
                "Changes three current-user inking, typing and contact-harvesting preferences. Effective collection is not verified; personalization acceptance is separate. Restore covers saved configuration, not personalized words, contacts or trained data.",
            "privacy.disable-advertising-id" =>
                "Changes only the current-user Advertising ID preference; device-wide policy and other advertising methods are separate. Effective app behavior is not verified. Restore covers the saved preference, not a previous Advertising ID; ad counts are unchanged.",
            "privacy.disable-input-tip-collection" =>
                "Changes only the current-user text-input improvement preference. Effective collection is not verified; keyboard, microphone, language and accessibility features remain separate. Restore covers the saved preference, not earlier collected input.",
            "privacy.disable-personalization-privacy-acceptance" =>
                "Changes only the current-user personalization privacy-acceptance preference. Effective collection is not verified and app permissions are separate. Restore covers the saved preference, not personalized words, contacts or trained data.",
            "privacy.disable-tailored-experiences" =>
                "Changes one current-user tailored-experiences preference; policy and diagnostic-data level remain separate. Effective personalization is not verified and recommendations may remain. Restore covers the saved preference, not earlier recommendations or account data.",
            "molds.privacy.disable-typing-insights" =>
                "Changes one stored typing-insights preference. Current consumer eligibility, effective collection and performance benefit are not verified. Restore covers only the saved value, not earlier typing statistics or personalization data.",
            "molds.privacy.disable-ink-collection" =>
                "Changes three stored inking and personalization preferences. Current consumer eligibility and effective collection are not verified. Restore covers the saved values, not personalized words, trained data or previously collected input.",
            "molds.privacy.disable-contact-harvesting" =>
                "Changes one stored contact-harvesting preference. Current consumer eligibility and effective collection are not verified; app contact permissions are separate. Restore covers the saved value, not contacts or earlier trained data.",
            "molds.privacy.disable-consumer-features" or "molds.privacy.disable-cloud-content" =>
                "Changes one device policy on supported Windows editions and builds. Existing apps, pinned items and user content remain unchanged. Effective content is not verified; Restore covers only the saved policy value, not earlier suggestions or downloads.",
            "privacy.disable-clipboard-history" =>
                "Clipboard history may become unavailable on supported editions. Restore covers only the saved policy configuration, not saved, pinned or cloud clipboard contents; effective app behavior is not verified.",
            "privacy.disable-device-location" =>
                "Changes only the device location policy on supported editions. Other technologies can still estimate location. Effective location access is not verified; services, sensors, radios and stored location data remain separate. Restore covers the saved policy, not earlier location data.",
            "privacy.disable-cross-device-experiences" =>
                "Changes three cross-device feature policies on supported editions; effective feature behavior is not verified. Phone linking, cloud clipboard synchronization and eligible managed-device settings backup may stop. Restore covers saved policy values and does not guarantee relinking. Windows restart is required for relevant effects; no restart occurs automatically.",
            "privacy.disable-activity-feed" =>
                "Changes only the Activity Feed device policy; effective activity behavior is not verified. Windows Backup for organizations may be affected. Existing history is not deleted, and a personal-backup dependency is not established. Restore covers the saved policy, not missing or earlier activity data.",
            "privacy.disable-timeline-sync" =>
                "Changes only the User Activity publishing and upload policies; Activity Feed remains separate. Effective publishing is not verified and cloud Timeline roaming is retired. Windows Backup for organizations may be affected. Restore covers the two saved values, not earlier or missed activity data.",
            "privacy.disable-feedback-hub" =>
                "Changes only the feedback-notification device policy. Feedback Hub remains installed; diagnostic-data level and earlier feedback remain separate. Effective notification delivery depends on policy and user settings and is not verified. Restore covers the saved policy, not notification or feedback history.",
            "privacy.disable-remote-assistance" =>
                "Changes only the solicited and offered Remote Assistance policies on supported editions. Effective session behavior is not verified; Remote Desktop and other remote-access tools remain separate. Restore covers the two saved values, not ended sessions or earlier connections.",
            "privacy.disable-online-speech" or "molds.privacy.disable-speech-data" =>
                "Online voice typing and apps using Microsoft cloud recognition may become unavailable. Effective speech behavior is not verified. Microphone access and offline recognition remain separate. Restore covers only the saved preference, not earlier voice data.",
            "molds.privacy.disable-tailored" =>
                "Changes two user policy and preference values; recommendations and offers may remain. Effective personalization is not verified and diagnostic-data level is unchanged. Restore covers saved configuration, not past personalization or account data.",
            "molds.privacy.disable-advertising-id" =>
                "The device policy may restrict Advertising ID across users on supported Windows editions. Restoring settings cannot recover a previous identifier after Windows resets it; ad counts and other advertising methods are unchanged.",
            "molds.privacy.disable-feedback-prompts" =>
                "Changes one feedback-frequency preference. Effective prompting is not verified; diagnostic-data level and Feedback Hub installation remain unchanged. Restore covers saved configuration, not earlier feedback or prompt history.",
            "privacy.disable-settings-online-tips" =>
                "Changes only online tips retrieved by Settings on supported Windows editions and builds. Existing content, security notifications and health icons are separate. Device management may override the policy; visible behavior and performance are not verified. Restore covers only the saved policy value.",
            "molds.privacy.disable-online-tips" =>
                "Settings tips and the Security and Maintenance icon are separate controls. Hiding a health indicator can reduce status visibility; this combined machine request does not verify effective behavior or exact recovery.",
            "molds.privacy.disable-activity-history" =>
                "Existing activity history is not deleted. These policies can affect organizational Windows settings backup; personal backup impact and effective collection are not verified.",
            "molds.basic.disable-auto-updates" =>
                "Automatic security updates may be delayed. Keep a separate update process; a stored policy value does not verify effective update behavior.",
            "molds.basic.disable-store-autodownload" =>
                "Automatic UWP app updates may be delayed. Keep a manual update process; managed Win32 apps can still update through other channels.",
            "gaming.disable-game-capture" =>
                "Windows recording features may become unavailable. Effective recording is not verified; configured preferences do not prove that recording has stopped. Restore covers the two saved current-user preferences, not clips, recording history or missed captures. Game Bar remains installed.",
            "molds.basic.disable-game-mode" =>
                "This changes only the documented Game Mode preference, not a measured performance result. Runtime scheduling has not been verified; compare the same game workload before keeping this change.",
            "molds.power.disable-power-throttling" =>
                "Disabling global Power Throttling can increase background power use, heat and battery drain. Effective process/thread behavior and performance benefit depend on Windows and the workload; a stored value does not verify them.",
            "molds.power.disable-dynamic-tick" =>
                "This is a boot-time debugging option, not a universal latency improvement; compare it with a benchmark before keeping it. Takes effect after restart; idle power use and heat rise, most noticeably on laptops. A stored BCD value does not prove active timer behavior or performance benefit. Restore returns the boot entry's saved original.",
            "molds.power.remove-forced-platform-clock" =>
                "Removes only a useplatformclock override of the running boot entry; after restart Windows chooses its default clock source. A clock forced on purpose by another tool will no longer be forced. The effective clock source and timer behavior are not verified. Restore returns the saved override.",
            "molds.advanced.disable-memory-compression" =>
                "Disabling compression can increase memory pressure and paging. Any reduction in CPU work or latency depends on the workload.",
            "molds.advanced.disable-page-combining" =>
                "Disabling page sharing can increase memory pressure. Workload benefit is not qualified; compare with your workload. Restore returns the saved PageCombining switch only.",
            "molds.mitigations.smart-app-control" =>
                "Smart App Control blocks untrusted applications. Availability and reactivation behavior depend on Windows updates and mode. MOLDS does not offer this change because detection and exact restoration have not been qualified.",
            "molds.bios.vt-d" or "molds.bios.vmx" =>
                "Virtualization changes can affect anti-cheat compatibility, Hyper-V, WSL2, Windows Sandbox and virtual machines. MOLDS will only expose a firmware write after board-specific support is proven.",
            "molds.power.performance-plan" =>
                "Aggressive power settings can increase battery drain, heat and fan activity. Benefits depend on the workload and hardware. Restore reselects your previous plan; the created plan is removed only if it is unchanged.",
            "molds.nvidia.disable-hidden-power-saving" =>
                "This disables NVIDIA power-saving paths and can increase idle power, temperature and fan activity, especially on notebooks. The driver reads these values at startup; restart Windows after changing them. Restore returns the exact saved values.",
            "molds.nvidia.force-p0" =>
                "This requests NVIDIA's aggressive performance-state policy by disabling dynamic P-state behavior. It can increase idle clocks, power use and temperatures; runtime P0 is observed separately and is not guaranteed.",
            "molds.nvidia.disable-clock-gating" =>
                "Clock gating reduces GPU power when blocks are idle. Disabling it can increase heat and power consumption.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Builds the ExactOrder table. Each id in the base list gets its zero-based index, and related
    /// ids are then pinned to an existing row's index or to offsets after the diagnostics service
    /// row. Keys ignore case. The indexer assignment lets a repeated id keep its last position
    /// instead of throwing. Reading an anchor id that is not in the table throws
    /// KeyNotFoundException during type initialization, so every anchor used below must stay in the
    /// base list.
    /// </summary>
    private static Dictionary<string, int> BuildOrder()
    {
        // Position in this array is the sort key, so inserting a row shifts every later id up by
        // one, including the service offsets computed from the diagnostics row. For example,
        // "molds.power.disable-dynamic-tick" sits at index 42 and "molds.services.diagnostics" at
        // 117.
        var basePositions = new[]
        {
            "gaming.disable-game-capture",
            "gaming.enable-game-mode",
            "input.windows-mouse-acceleration",
            "molds.basic.enable-hags",
            "molds.basic.disable-driver-wu",
            "molds.basic.disable-auto-updates",
            "molds.basic.remove-menu-delay",
            "molds.basic.fast-desktop-switching",
            "molds.basic.disable-audio-ducking",
            "molds.basic.disable-background-apps",
            "molds.basic.disable-news-interests",
            "molds.basic.disable-onedrive-sync",
            "molds.basic.disable-maintenance",
            "molds.basic.disable-store-autodownload",
            "molds.basic.disable-sleep-study",
            "input.suppress-accessibility-shortcuts",
            "molds.privacy.disable-telemetry",
            "molds.privacy.disable-ceip",
            "molds.privacy.disable-feedback-prompts",
            "molds.privacy.disable-app-launch-tracking",
            "molds.privacy.disable-activity-history",
            "molds.privacy.disable-wer",
            "molds.privacy.disable-advertising-id",
            "molds.privacy.disable-language-header",
            "molds.privacy.disable-typing-insights",
            "molds.privacy.disable-speech-data",
            "molds.privacy.disable-ink-collection",
            "molds.privacy.disable-contact-harvesting",
            "molds.privacy.disable-search-suggestions",
            "molds.privacy.disable-dynamic-search",
            "molds.privacy.disable-tailored",
            "molds.privacy.disable-consumer-features",
            "molds.privacy.disable-cloud-content",
            "molds.privacy.disable-online-tips",
            "molds.privacy.deny-location",
            "molds.privacy.deny-app-diagnostics",
            "molds.privacy.deny-notification-access",
            "molds.privacy.disable-rotating-lock",
            "molds.power.performance-plan",
            "molds.power.disable-hibernation",
            "molds.power.disable-fast-startup",
            "molds.power.disable-power-throttling",
            "molds.power.disable-dynamic-tick",
            "molds.power.disable-deep-io",
            "molds.power.disable-timer-coalescing",
            "molds.power.disable-usb-selective",
            "molds.power.disable-usb-enhanced",
            "molds.power.disable-usb-idle-d3",
            "molds.power.disable-storage-idle",
            "molds.power.disable-storage-enhanced",
            "molds.power.disable-nvme-idle",
            "molds.network.advanced-adapter",
            "molds.network.disable-power-saving",
            "molds.network.hidden-registry",
            "molds.network.hidden-power",
            "molds.network.tune-afd",
            "molds.network.tune-ndis",
            "molds.network.disable-tcp-heuristics",
            "molds.network.disable-netbios",
            "molds.network.disable-lldp",
            "molds.network.disable-multiplexor",
            "molds.network.disable-responder",
            "molds.network.disable-ipv6",
            "molds.network.disable-file-sharing",
            "molds.network.disable-ms-client",
            "molds.network.disable-mapper",
            "molds.network.qos-driver-status",
            "molds.network.qos-component-status",
            "molds.network.game-traffic-priority",
            "molds.advanced.disable-memory-compression",
            "molds.advanced.disable-page-combining",
            "molds.advanced.disable-sysmain",
            "molds.advanced.process-scheduling",
            "molds.radeon.anti-lag",
            "molds.radeon.disable-preemptions",
            "molds.radeon.override-tessellation",
            "molds.radeon.max-tessellation-off",
            "molds.radeon.vsync-off",
            "molds.radeon.texture-performance",
            "molds.radeon.max-prerendered",
            "molds.radeon.shader-cache",
            "molds.radeon.disable-stutter",
            "molds.radeon.disable-ulps",
            "molds.radeon.disable-sclk",
            "molds.radeon.disable-light-sleep",
            "molds.radeon.disable-power-down",
            "molds.radeon.disable-dma-copy",
            "molds.radeon.enable-block-write",
            "molds.radeon.disable-thermal",
            "molds.radeon.disable-gpio-save",
            "molds.radeon.disable-power-gating",
            "molds.radeon.disable-clock-gating",
            "molds.radeon.services-parent",
            "molds.radeon.service-amdlog",
            "molds.radeon.service-log-utility",
            "molds.mitigations.spectre",
            "molds.mitigations.smart-app-control",
            "molds.mitigations.motw",
            "molds.mitigations.smartscreen",
            "molds.mitigations.hvci",
            "molds.mitigations.vbs",
            "molds.mitigations.hypervisor",
            "molds.mitigations.in-memory",
            "molds.mitigations.isolated-context",
            "molds.mitigations.elam",
            "molds.mitigations.vsm",
            "molds.mitigations.dep-nx",
            "molds.mitigations.cfg",
            "molds.mitigations.aslr",
            "molds.mitigations.spectre-meltdown",
            "molds.mitigations.fth",
            "molds.mitigations.sehop",
            "molds.services.restore-points",
            "molds.services.vpn",
            "molds.services.wifi",
            "molds.services.bluetooth",
            "molds.services.printing",
            "molds.services.diagnostics",
            "molds.bios.compatibility",
            "molds.bios.disable-c-states",
            "molds.bios.package-c-state",
            "molds.bios.c-states",
            "molds.bios.enhanced-c-states",
            "molds.bios.disable-eep",
            "molds.bios.disable-aspm",
            "molds.bios.disable-ltr",
            "molds.bios.disable-rth",
            "molds.bios.disable-virtualization",
            "molds.bios.vt-d",
            "molds.bios.vmx",
            "molds.bios.pci-delay",
            "molds.cleanup.cleanmgr",
            "molds.cleanup.prefetch",
            "molds.cleanup.temp",
            "molds.cleanup.logs",
            "molds.cleanup.recycle-bin",
            "molds.appearance.visual-effects",
            "molds.appearance.dark-mode",
            "molds.appearance.disable-notification-center",
            "qol.classic-alt-tab",
            "ui.disable-transparency-effects",
            "qol.show-file-extensions",
            "molds.appearance.hide-network",
            "molds.appearance.hide-gallery",
            "molds.appearance.hide-home",
            "qol.classic-context-menu",
            "molds.appearance.hide-previous-versions",
            "molds.appearance.hide-quick-access",
            "molds.appearance.hide-print",
            "molds.appearance.hide-pin-start",
            "molds.appearance.hide-share",
            "molds.appearance.hide-library",
            "molds.appearance.restart-explorer",
            "molds.nvidia.apply-nvpi",
            "molds.nvidia.disable-write-combining",
            "molds.nvidia.disable-preemptions",
            "molds.nvidia.disable-hidden-power-saving",
            "molds.nvidia.force-p0",
            "molds.nvidia.disable-clock-gating",
            "molds.nvidia.disable-driver-logging",
            "molds.nvidia.services-parent",
            "molds.nvidia.service-nvmoduletracker",
            "molds.nvidia.service-nvvad",
            "molds.nvidia.service-nvvhci",
        };

        // OrdinalIgnoreCase keys let GetOrder find an id in any casing, and they make the anchor
        // lookups below ignore case too.
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Each id's index becomes its order, so the first id gets 0 and the last of the 164 gets
        // 163.
        for (var index = 0; index < basePositions.Length; index++)
        {
            order[basePositions[index]] = index;
        }

        // The two platform-timer rows take the dynamic-tick row's key (42), so all three share one
        // sort value. GetSection places all three in the same Advanced section of the Power page.
        order["molds.power.remove-forced-platform-clock"] = order["molds.power.disable-dynamic-tick"];
        order["molds.power.remove-forced-platform-tick"] = order["molds.power.disable-dynamic-tick"];
        // Two network rows share the TCP-heuristics row's key (57). The media-sense row is not
        // otherwise placed in the base list.
        order["molds.network.disable-multimedia-network-throttling"] = order["molds.network.disable-tcp-heuristics"];
        order["molds.network.disable-media-sense"] = order["molds.network.disable-tcp-heuristics"];
        // The appcompat inventory row shares the telemetry row's key (16). GetSection also names
        // it explicitly, so it lands in the Telemetry section.
        order["molds.privacy.disable-appcompat-inventory-pca-steps"] = order["molds.privacy.disable-telemetry"];

        // Every id in this array takes the process-scheduling row's key (72) instead of a position
        // of its own, so they tie with it and with each other.
        var processSchedulingRows = new[]
        {
            "molds.advanced.ntfs-disable-last-access",
            "molds.advanced.ntfs-disable-8dot3-names",
            "molds.advanced.mouse-data-queue-20",
            "molds.advanced.keyboard-data-queue-20",
            "molds.advanced.service-shutdown-timeout-2s",
            "molds.advanced.mmcss-audio-scheduling",
        };
        foreach (var row in processSchedulingRows)
        {
            order[row] = order["molds.advanced.process-scheduling"];
        }

        // Three driver rows borrow existing keys. The surface-format row shares the shader-cache
        // key (80), and each msi-mode row shares a neighbour's key. For the second msi-mode row,
        // GetOrder reads AliasMap first, which gives it 32 rather than 159.
        order["molds.radeon.disable-surface-format-optimization"] = order["molds.radeon.shader-cache"];
        order["molds.radeon.msi-mode"] = order["molds.radeon.disable-clock-gating"];
        order["molds.nvidia.msi-mode"] = order["molds.nvidia.disable-driver-logging"];

        // Services added later are numbered from the diagnostics row (117). The six named rows
        // below take 118 to 123, in the order written.
        var diagnostics = order["molds.services.diagnostics"];
        order["molds.services.search-startup"] = diagnostics + 1;
        order["molds.services.function-discovery-provider"] = diagnostics + 2;
        order["molds.services.function-discovery-publication"] = diagnostics + 3;
        order["molds.services.compatibility-assistant-startup"] = diagnostics + 4;
        order["molds.services.ssdp-startup"] = diagnostics + 5;
        order["molds.services.upnp-host-startup"] = diagnostics + 6;

        // These thirteen service rows continue the run from offset 7, so
        // "molds.services.unused-features" gets 124 and "molds.services.remote-management" gets
        // 136. Those numbers equal the base-list positions of BIOS, cleanup and appearance rows,
        // which sit on other pages.
        var serviceRows = new[]
        {
            "molds.services.unused-features",
            "molds.services.location",
            "molds.services.parental-controls",
            "molds.services.windows-ai",
            "molds.services.error-reporting",
            "molds.services.wap-push",
            "molds.services.oem-audio",
            "molds.services.link-tracking",
            "molds.services.snmp-trap",
            "molds.services.sensors",
            "molds.services.mobile-hotspot",
            "molds.services.webdav-client",
            "molds.services.remote-management",
        };
        // The post-increment uses the current offset and then advances it, so the first row gets
        // diagnostics + 7 and each later row one more.
        var offset = 7;
        foreach (var row in serviceRows)
        {
            order[row] = diagnostics + offset++;
        }

        // The returned table is stored once in ExactOrder, and no method adds to it afterwards.
        return order;
    }

    /// <summary>
    /// Page, sort order and optional title and description for each listed id, many of them outside
    /// the "molds." scheme. GetCategory and GetOrder read it before any other table, and GetTitle
    /// and GetDescription read it after CustomerCopy. IsVisible treats any key as displayable, and
    /// BravePreference matches only keys found here. A null or blank title or description defers to
    /// the caller's fallback. Apps rows use orders 10001 to 10061 and the power-plan ids 9001 to
    /// 9023. Keys ignore case, and a repeated key silently replaces the earlier entry.
    /// </summary>
    private static readonly Dictionary<string, (UiCategory Category, int Order, string? Title, string? Description)> AliasMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["apps.adobe.disable-update-service-startup"] = (UiCategory.Apps, 10022, null, null),
        ["apps.adobe.disable-acrobat-update-service-startup"] = (UiCategory.Apps, 10023, null, null),
        ["apps.chrome.disable-legacy-update-service-startup"] = (UiCategory.Apps, 10024, null, null),
        ["apps.chrome.disable-legacy-update-machine-service-startup"] = (UiCategory.Apps, 10025, null, null),
        ["apps.firefox.disable-maintenance-service-startup"] = (UiCategory.Apps, 10026, null, null),
        ["apps.chrome.disable-current-update-service-startup"] = (UiCategory.Apps, 10027, null, null),
        ["apps.chrome.disable-current-update-internal-service-startup"] = (UiCategory.Apps, 10028, null, null),
        ["apps.firefox.disable-default-browser-agent-policy"] = (UiCategory.Apps, 10029, null, null),
        ["apps.edge.disable-diagnostic-data-policy"] = (UiCategory.Apps, 10030, null, null),
        ["apps.brave.disable-p3a-policy"] = (UiCategory.Apps, 10031, null, null),
        ["apps.brave.disable-stats-ping-policy"] = (UiCategory.Apps, 10032, null, null),
        ["apps.brave.disable-web-discovery-policy"] = (UiCategory.Apps, 10033, null, null),
        ["apps.edge.disable-updater-tasks"] = (UiCategory.Apps, 10034, null, null),
        ["apps.chrome.disable-updater-tasks"] = (UiCategory.Apps, 10035, null, null),
        ["apps.brave.disable-updater-tasks"] = (UiCategory.Apps, 10036, null, null),
        ["apps.firefox.disable-background-tasks"] = (UiCategory.Apps, 10037, null, null),
        ["apps.discord.disable-startup"] = (UiCategory.Apps, 10038, null, null),
        ["apps.spotify.disable-startup"] = (UiCategory.Apps, 10039, null, null),
        ["apps.chrome.disable-shopping-list-policy"] = (UiCategory.Apps, 10040, null, null),
        ["apps.chrome.disable-media-recommendations-policy"] = (UiCategory.Apps, 10041, null, null),
        ["apps.edge.disable-sidebar-policy"] = (UiCategory.Apps, 10042, null, null),
        ["apps.edge.disable-shopping-assistant-policy"] = (UiCategory.Apps, 10043, null, null),
        ["apps.edge.disable-personalization-reporting-policy"] = (UiCategory.Apps, 10044, null, null),
        ["apps.edge.disable-recommendations-policy"] = (UiCategory.Apps, 10045, null, null),
        ["apps.edge.disable-user-feedback-policy"] = (UiCategory.Apps, 10046, null, null),
        ["apps.edge.disable-spotlight-recommendations-policy"] = (UiCategory.Apps, 10047, null, null),
        ["apps.firefox.disable-studies-policy"] = (UiCategory.Apps, 10048, null, null),
        ["apps.adobe.disable-background-tasks"] = (UiCategory.Apps, 10049, null, null),
        ["apps.steam.disable-startup"] = (UiCategory.Apps, 10050, null, null),
        ["apps.obs.high-performance-gpu"] = (UiCategory.Apps, 10051, null, null),
        ["apps.streamlabs.high-performance-gpu"] = (UiCategory.Apps, 10052, null, null),
        ["apps.brave.disable-network-prediction-policy"] = (UiCategory.Apps, 10053, null, null),
        ["apps.chrome.disable-network-prediction-policy"] = (UiCategory.Apps, 10054, null, null),
        ["apps.edge.disable-network-prediction-policy"] = (UiCategory.Apps, 10055, null, null),
        ["apps.edge.enable-sleeping-tabs-policy"] = (UiCategory.Apps, 10056, null, null),
        ["apps.firefox.disable-network-prediction-policy"] = (UiCategory.Apps, 10057, null, null),
        ["apps.firefox.disable-feedback-commands-policy"] = (UiCategory.Apps, 10058, null, null),
        ["apps.steam.webhelper-power-saving-gpu"] = (UiCategory.Apps, 10059, null, null),
        ["apps.spotify.power-saving-gpu"] = (UiCategory.Apps, 10060, null, null),
        ["apps.obs.above-normal-priority"] = (UiCategory.Apps, 10061, null, null),
        ["apps.edge.manual-channel-updates-policy"] = (UiCategory.Apps, 10021, "Choose Edge channel-update mode (policy only)", "Choose manual-only or disabled updates at the Edge channel default. Security updates can be delayed; takes effect after the browser restarts."),
        ["apps.brave.balanced-memory-saver-policy"] = (UiCategory.Apps, 10020, "Choose Brave Memory Saver preset (policy only)", "Choose the fixed Balanced or Maximum Memory Saver policy pair. Inactive tabs may reload; takes effect after the browser restarts."),
        ["apps.brave.disable-background-mode-policy"] = (UiCategory.Apps, 10011, null, "Requests Brave background mode off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.enable-intensive-wake-up-throttling-policy"] = (UiCategory.Apps, 10012, null, "Requests background timer throttling. Site work can be delayed; takes effect after the browser restarts."),
        ["apps.brave.disable-news-policy"] = (UiCategory.Apps, 10013, null, "Requests Brave News off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-ai-chat-policy"] = (UiCategory.Apps, 10014, null, "Requests Brave AI Chat off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-talk-policy"] = (UiCategory.Apps, 10015, null, "Requests Brave Talk off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-rewards-policy"] = (UiCategory.Apps, 10016, null, "Requests Brave Rewards off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-wallet-policy"] = (UiCategory.Apps, 10017, null, "Requests Brave Wallet off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-vpn-policy"] = (UiCategory.Apps, 10018, null, "Requests Brave VPN off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.brave.disable-tor-policy"] = (UiCategory.Apps, 10019, null, "Requests Brave Tor connectivity off. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.chrome.balanced-memory-saver-policy"] = (UiCategory.Apps, 10009, "Choose Chrome Memory Saver preset (policy only)", "Choose the fixed Balanced or Maximum Memory Saver policy pair. Inactive tabs may reload; takes effect after the browser restarts."),
        ["apps.edge.balanced-efficiency-policy"] = (UiCategory.Apps, 10010, "Choose Edge efficiency preset (policy only)", "Choose the fixed Balanced or Maximum efficiency policy pair. Background work and responsiveness can change; takes effect after the browser restarts."),
        ["apps.chrome.disable-background-mode-policy"] = (UiCategory.Apps, 10007, "Disable Chrome background mode (policy only)", "Requests no Chrome background mode after closing the browser. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.chrome.enable-intensive-wake-up-throttling-policy"] = (UiCategory.Apps, 10008, "Request Chrome background timer throttling (policy only)", "Requests intensive throttling of chained timer wake-ups. Site work can be delayed; takes effect after the browser restarts."),
        ["apps.edge.disable-background-mode-policy"] = (UiCategory.Apps, 10005, "Disable Edge background mode (policy only)", "Requests no Edge background mode after the browser closes. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.edge.disable-startup-boost-policy"] = (UiCategory.Apps, 10006, "Disable Edge Startup Boost (policy only)", "Requests no Edge Startup Boost preloading. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.firefox.disable-telemetry-policy"] = (UiCategory.Apps, 10001, "Disable Firefox telemetry (policy only)", "A Firefox telemetry policy preference. Takes effect after Firefox restarts; Restore returns the saved original."),
        ["apps.firefox.disable-background-app-update-policy"] = (UiCategory.Apps, 10002, "Disable Firefox background updates (policy only)", "Requests no background installation while Firefox is closed. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.firefox.manual-app-update-only-policy"] = (UiCategory.Apps, 10003, "Use manual Firefox updates (policy only)", "Requests manual update checks instead of automatic checks and prompts. Takes effect after the browser restarts; Restore returns the saved original."),
        ["apps.firefox.disable-app-update-policy"] = (UiCategory.Apps, 10004, "Disable Firefox self-update (policy only)", "Requests disabled Firefox self-update. External deployment is separate; takes effect after the browser restarts."),
        ["network.disable-interrupt-moderation"] = (UiCategory.Network, 95, "Disable interrupt moderation", "Turns off interrupt moderation on each adapter whose driver supports it, so packets are not batched. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.enable-rss"] = (UiCategory.Network, 96, "Enable Receive Side Scaling (RSS)", "Turns on RSS on each adapter whose driver supports it, spreading received traffic across CPU cores. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.adapter.disable-eee"] = (UiCategory.Network, 98, "Disable Energy Efficient Ethernet", "Keeps the wired link out of low-power idle between packets. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.adapter.disable-flow-control"] = (UiCategory.Network, 99, "Disable Ethernet flow control", "Stops pause frames from holding back transmission. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.adapter.disable-wake-on-magic-packet"] = (UiCategory.Network, 100, "Disable Wake on Magic Packet", "Stops Wake-on-LAN magic packets from waking this PC. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.adapter.disable-wake-on-pattern"] = (UiCategory.Network, 101, "Disable Wake on Pattern Match", "Stops network traffic patterns from waking this PC from sleep. The adapter restarts briefly; Restore returns the saved setting."),
        ["network.tcp-autotuning-normal"] = (UiCategory.Network, 97, "Restore TCP receive-window auto-tuning", "Repairs disabled or restricted local TCP receive-window levels to Normal; Experimental settings and Group Policy are preserved. Restore returns each saved level."),
        ["power.disable-processor-idle-ac"] = (UiCategory.Power, 9001, "Disable processor idle on AC", null),
        ["storage.disable-ahci-link-power-management-ac"] = (UiCategory.Power, 9002, "Disable SATA link power management on AC", null),
        ["nvidia.v3-base-profile-competitive"] = (UiCategory.Nvidia, 0, "Apply MOLDS Competitive Profile (V-Sync & G-SYNC Off)", null),
        ["nvidia.v3-base-profile-gsync"] = (UiCategory.Nvidia, 1, "Apply MOLDS G-SYNC Profile (V-Sync & G-SYNC On)", null),
        ["nvidia.drs.maximum-profile"] = (UiCategory.Nvidia, 2, null, null),
        ["nvidia.drs.power-maximum-performance"] = (UiCategory.Nvidia, 3, null, null),
        ["nvidia.drs.low-latency-ultra"] = (UiCategory.Nvidia, 4, null, null),
        ["nvidia.drs.cuda-force-p2-off"] = (UiCategory.Nvidia, 5, null, null),
        ["nvidia.drs.shader-cache-10gb"] = (UiCategory.Nvidia, 6, null, null),
        ["nvidia.drs.shader-cache-100gb"] = (UiCategory.Nvidia, 7, null, null),
        ["nvidia.drs.shader-cache-unlimited"] = (UiCategory.Nvidia, 8, null, null),
        ["nvidia.drs.texture-filtering-performance"] = (UiCategory.Nvidia, 9, null, null),
        ["nvidia.drs.threaded-optimization-on"] = (UiCategory.Nvidia, 10, null, null),
        ["nvidia.drs.disable-ansel"] = (UiCategory.Nvidia, 11, null, null),
        ["nvidia.drs.gsync-fullscreen-windowed"] = (UiCategory.Nvidia, 12, null, null),
        ["nvidia.drs.resizable-bar-on"] = (UiCategory.Nvidia, 35, null, null),
        ["nvidia.drs.disable-smooth-motion"] = (UiCategory.Nvidia, 16, null, null),
        ["nvidia.drs.disable-rtx-hdr"] = (UiCategory.Nvidia, 17, null, null),
        ["nvidia.drs.disable-rtx-dynamic-vibrance"] = (UiCategory.Nvidia, 18, null, null),
        ["nvidia.drs.background-frame-rate-limit-30"] = (UiCategory.Nvidia, 19, null, null),
        ["nvidia.drs.disable-whisper-mode"] = (UiCategory.Nvidia, 20, null, null),
        ["nvidia.drs.disable-battery-boost"] = (UiCategory.Nvidia, 21, null, null),
        ["nvidia.drs.disable-sharpening-filter"] = (UiCategory.Nvidia, 22, null, null),
        ["nvidia.drs.opengl-gdi-compatibility-auto"] = (UiCategory.Nvidia, 23, null, null),
        ["molds.nvidia.disable-write-combining"] = (UiCategory.Nvidia, 30, null, null),
        ["molds.nvidia.disable-preemptions"] = (UiCategory.Nvidia, 31, null, null),
        ["molds.nvidia.msi-mode"] = (UiCategory.Nvidia, 32, null, null),
        ["molds.nvidia.contiguous-memory"] = (UiCategory.Nvidia, 33, null, null),
        ["molds.nvidia.per-core-dpc"] = (UiCategory.Nvidia, 34, null, null),
        ["nvidia.registry.disable-mpo"] = (UiCategory.Nvidia, 36, null, null),
        ["molds.nvidia.direct-flip-vrr"] = (UiCategory.Nvidia, 37, null, null),
        ["molds.nvidia.disable-hidden-power-saving"] = (UiCategory.Nvidia, 40, null, null),
        ["molds.nvidia.force-p0"] = (UiCategory.Nvidia, 41, null, null),
        ["molds.nvidia.disable-clock-gating"] = (UiCategory.Nvidia, 42, null, null),
        ["molds.nvidia.disable-aspm"] = (UiCategory.Nvidia, 43, null, null),
        ["molds.nvidia.disable-gc5-gc6"] = (UiCategory.Nvidia, 44, null, null),
        ["molds.nvidia.keep-dram-active"] = (UiCategory.Nvidia, 45, null, null),
        ["molds.nvidia.acpi-d3-elpg"] = (UiCategory.Nvidia, 46, null, null),
        ["molds.nvidia.unlock-perf-limits"] = (UiCategory.Nvidia, 47, null, null),
        ["molds.nvidia.disable-driver-logging"] = (UiCategory.Nvidia, 50, null, null),
        ["molds.nvidia.disable-dma-remapping"] = (UiCategory.Nvidia, 51, null, null),
        ["molds.nvidia.disable-uvm"] = (UiCategory.Nvidia, 52, null, null),
        ["molds.nvidia.disable-hdcp"] = (UiCategory.Nvidia, 53, null, null),
        ["molds.nvidia.streamline-watchdog"] = (UiCategory.Nvidia, 54, null, null),
        ["molds.nvidia.disable-ecc"] = (UiCategory.Nvidia, 55, null, null),
        ["nvidia.registry.tdr-resilience"] = (UiCategory.Nvidia, 56, null, null),
        ["molds.nvidia.disable-control-panel-telemetry"] = (UiCategory.Nvidia, 57, null, null),
        ["nvidia.app.disable-driver-update-notifications"] = (UiCategory.Nvidia, 58, null, null),
        ["nvidia.disable-gpu-activity-tray-icon"] = (UiCategory.Nvidia, 59, null, null),
        ["molds.nvidia.services-parent"] = (UiCategory.Nvidia, 60, null, null),
        ["molds.nvidia.service-nvmoduletracker"] = (UiCategory.Nvidia, 61, null, null),
        ["molds.nvidia.service-nvvad"] = (UiCategory.Nvidia, 62, null, null),
        ["molds.nvidia.service-nvvhci"] = (UiCategory.Nvidia, 63, null, null),
        ["power.latency-hint-unpark-ac"] = (UiCategory.Power, 9003, null, null),
        ["power.disable-throttle-states-ac"] = (UiCategory.Power, 9004, null, null),
        ["power.disable-pcie-aspm-ac"] = (UiCategory.Power, 9005, null, null),
        ["power.disable-usb-selective-suspend-ac"] = (UiCategory.Power, 9006, null, null),
        ["power.disable-usb3-link-power-ac"] = (UiCategory.Power, 9007, null, null),
        ["power.disable-disk-idle-ac"] = (UiCategory.Power, 9008, null, null),
        ["power.cap-processor-maximum-99-ac"] = (UiCategory.Power, 9009, null, null),
        ["power.disable-soft-park-latency-ac"] = (UiCategory.Power, 9010, null, null),
        ["power.latency-hint-performance-ac"] = (UiCategory.Power, 9011, null, null),
        ["power.unpark-all-cores-ac"] = (UiCategory.Power, 9012, null, null),
        ["power.max-performance-epp-ac"] = (UiCategory.Power, 9013, null, null),
        ["power.aggressive-boost-ac"] = (UiCategory.Power, 9014, null, null),
        ["power.processor-minimum-100-ac"] = (UiCategory.Power, 9015, null, null),
        ["power.prefer-performance-scheduling-ac"] = (UiCategory.Power, 9016, null, null),
        ["power.prefer-performance-short-scheduling-ac"] = (UiCategory.Power, 9017, null, null),
        ["power.nvme-primary-latency-tolerance-0-ac"] = (UiCategory.Power, 9018, null, null),
        ["power.nvme-secondary-latency-tolerance-0-ac"] = (UiCategory.Power, 9019, null, null),
        ["power.nvme-primary-idle-timeout-max-ac"] = (UiCategory.Power, 9020, null, null),
        ["power.nvme-secondary-idle-timeout-max-ac"] = (UiCategory.Power, 9021, null, null),
        ["power.nvme-maximum-power-level-100-ac"] = (UiCategory.Power, 9022, null, null),
        ["power.disable-user-presence-qos"] = (UiCategory.Power, 9023, "Keep foreground QoS when idle", "Stops Windows from lowering the foreground app to Medium QoS after a period without input (DisableUserPresenceQos 1). Battery use and heat can rise; Restore returns the saved value."),
        ["network.smb-client-file-info-cache-32768"] = (UiCategory.Network, 103, null, null),
        ["network.smb-client-directory-cache-4096"] = (UiCategory.Network, 104, null, null),
        ["network.smb-client-file-not-found-cache-32768"] = (UiCategory.Network, 105, null, null),
        ["network.adapter.disable-mimo-power-save"] = (UiCategory.Network, 106, null, null),
        ["network.adapter.lowest-roaming-aggressiveness"] = (UiCategory.Network, 107, null, null),
        ["network.adapter.maximize-buffers"] = (UiCategory.Network, 108, null, null),
        ["qol.disable-logon-acrylic"] = (UiCategory.Appearance, 50, null, null),
        ["qol.disable-title-bar-window-shake"] = (UiCategory.Appearance, 51, null, null),
        ["qol.disable-cloud-content-search"] = (UiCategory.Appearance, 52, null, null),
        ["network.disable-llmnr-policy"] = (UiCategory.Network, 98, null, null),
        ["network.prefer-ipv4-global-preset"] = (UiCategory.Network, 99, null, null),
        ["network.smb-client-stored-cache-capacity"] = (UiCategory.Network, 100, null, null),
        ["network.qos-network-control-stored-mappings"] = (UiCategory.Network, 102, null, null),
        ["memory.disable-pagefile-clearing-at-shutdown-policy"] = (UiCategory.Advanced, 73, null, null),
        ["storage.trim-delete-notification"] = (UiCategory.Advanced, 74, null, null),
        ["diagnostics.tweaker-residue-scan"] = (UiCategory.Advanced, 75, null, null),
        ["services.remove-leftover-service-keys"] = (UiCategory.Services, 900, null, null),
        ["privacy.disable-app-launch-tracking"] = (UiCategory.Privacy, 19, null, null),
        ["privacy.disable-website-language-personalization"] = (UiCategory.Privacy, 23, null, null),
        ["privacy.disable-online-speech"] = (UiCategory.Privacy, 25, null, null),
        ["privacy.disable-inking-typing-personalization"] = (UiCategory.Privacy, 31, "Disable Inking, Typing and Contact Preferences", null),
        ["privacy.disable-advertising-id"] = (UiCategory.Privacy, 32, null, null),
        ["privacy.disable-input-tip-collection"] = (UiCategory.Privacy, 33, null, null),
        ["privacy.disable-personalization-privacy-acceptance"] = (UiCategory.Privacy, 34, null, null),
        ["privacy.disable-tailored-experiences"] = (UiCategory.Privacy, 35, "Disable Current-User Tailored Experiences", null),
        ["privacy.disable-device-location"] = (UiCategory.Privacy, 36, null, null),
        ["privacy.disable-cross-device-experiences"] = (UiCategory.Privacy, 37, null, null),
        ["privacy.disable-clipboard-history"] = (UiCategory.Privacy, 38, null, null),
        ["privacy.disable-activity-feed"] = (UiCategory.Privacy, 39, null, null),
        ["privacy.disable-timeline-sync"] = (UiCategory.Privacy, 40, null, null),
        ["privacy.disable-feedback-hub"] = (UiCategory.Privacy, 41, "Suppress Windows Feedback Notifications", null),
        ["privacy.disable-remote-assistance"] = (UiCategory.Privacy, 42, null, null),
        ["privacy.deny-app-location"] = (UiCategory.Privacy, 43, null, null),
        ["privacy.deny-app-account-info"] = (UiCategory.Privacy, 44, null, null),
        ["privacy.deny-app-contacts"] = (UiCategory.Privacy, 45, null, null),
        ["privacy.deny-app-calendar"] = (UiCategory.Privacy, 46, null, null),
        ["privacy.deny-app-call-history"] = (UiCategory.Privacy, 47, null, null),
        ["privacy.deny-app-phone-calls"] = (UiCategory.Privacy, 48, null, null),
        ["privacy.deny-app-email"] = (UiCategory.Privacy, 49, null, null),
        ["privacy.deny-app-messaging"] = (UiCategory.Privacy, 50, null, null),
        ["privacy.deny-app-tasks"] = (UiCategory.Privacy, 51, null, null),
        ["privacy.deny-app-radio-control"] = (UiCategory.Privacy, 52, null, null),
        ["privacy.deny-app-diagnostics"] = (UiCategory.Privacy, 53, null, null),
        ["privacy.deny-app-voice-activation"] = (UiCategory.Privacy, 54, null, null),
        ["privacy.disable-promoted-content-suggestions"] = (UiCategory.Privacy, 55, "Disable Promoted Content (12 Preferences)", null),
        ["privacy.disable-windows-ceip"] = (UiCategory.Privacy, 56, null, null),
        ["privacy.restrict-diagnostic-data"] = (UiCategory.Privacy, 57, null, null),
        ["privacy.disable-windows-error-reporting"] = (UiCategory.Privacy, 58, null, null),
        ["privacy.advanced-telemetry.device-name"] = (UiCategory.Privacy, 59, null, null),
        ["privacy.advanced-telemetry.diagnostic-limits"] = (UiCategory.Privacy, 60, null, null),
        ["privacy.disable-settings-online-tips"] = (UiCategory.Privacy, 61, "Disable Settings Online Tips (Settings only)", null),
        ["privacy.disable-find-my-device-policy"] = (UiCategory.Privacy, 62, null, null),
        ["background.disable-content-suggestions"] = (UiCategory.Basic, 16, "Disable Windows Tips (4 Preferences)", null),
        ["background.disable-automatic-storage-sense"] = (UiCategory.Basic, 17, null, null),
        ["background.disable-toast-notifications"] = (UiCategory.Basic, 18, null, null),
        ["gaming.disable-controller-gamebar-launch"] = (UiCategory.Basic, 19, null, null),
        ["background.restrict-store-background-activity"] = (UiCategory.Basic, 9, "Restrict Background Apps", "Sets the background-app default policy to Force Deny. Per-app overrides still apply; actual app activity is not verified."),
        ["gaming.disable-game-capture"] = (UiCategory.Basic, 0, "Disable Windows game capture", "Turns off selected Windows game-capture preferences. Game Bar remains installed."),
        ["gaming.enable-game-mode"] = (UiCategory.Basic, 1, null, null),
        ["input.windows-mouse-acceleration"] = (UiCategory.Basic, 2, "Disable Mouse Acceleration", "Turns off Enhance pointer precision: the live Windows mouse parameters and three stored pointer preferences are set to 0. Raw-input games may already ignore it; Restore returns the saved originals."),
        ["input.suppress-accessibility-shortcuts"] = (UiCategory.Basic, 15, "Disable Accessibility Shortcut Prompts", "Stops Sticky, Filter and Toggle Keys shortcut prompts without disabling accessibility features already in use."),
        ["qol.classic-alt-tab"] = (UiCategory.Appearance, 3, "Restore Classic Alt+Tab Style", "Sets the legacy Alt+Tab compatibility preference; the visible switcher is not verified."),
        ["qol.hide-task-view-button"] = (UiCategory.Appearance, 17, null, null),
        ["qol.disable-taskbar-app-flashing"] = (UiCategory.Appearance, 18, null, null),
        ["qol.disable-taskbar-app-badges"] = (UiCategory.Appearance, 19, null, null),
        ["qol.show-hidden-files"] = (UiCategory.Appearance, 20, null, null),
        ["qol.open-explorer-to-this-pc"] = (UiCategory.Appearance, 21, null, null),
        ["qol.show-explorer-full-path"] = (UiCategory.Appearance, 22, null, null),
        ["qol.hide-widgets-button"] = (UiCategory.Appearance, 23, null, null),
        ["qol.left-align-taskbar"] = (UiCategory.Appearance, 24, null, null),
        ["qol.disable-start-recommendations"] = (UiCategory.Appearance, 25, null, null),
        ["qol.enable-taskbar-end-task"] = (UiCategory.Appearance, 26, null, null),
        ["qol.disable-snap-layouts-hover"] = (UiCategory.Appearance, 27, null, null),
        ["qol.add-control-panel-shortcut"] = (UiCategory.Appearance, 28, null, null),
        ["qol.hide-taskbar-chat"] = (UiCategory.Appearance, 29, null, null),
        ["qol.show-only-windows-alt-tab"] = (UiCategory.Appearance, 30, null, null),
        ["qol.hide-recent-files-jump-lists"] = (UiCategory.Appearance, 31, null, null),
        ["qol.show-battery-percentage"] = (UiCategory.Appearance, 32, null, null),
        ["qol.disable-snap-bar"] = (UiCategory.Appearance, 33, null, null),
        ["qol.disable-snap-groups"] = (UiCategory.Appearance, 34, null, null),
        ["qol.show-file-transfer-details"] = (UiCategory.Appearance, 35, null, null),
        ["qol.enable-long-paths"] = (UiCategory.Appearance, 36, null, null),
        ["qol.hide-start-recommended-section-policy"] = (UiCategory.Appearance, 37, null, null),
        ["qol.exclude-remote-jump-list-items"] = (UiCategory.Appearance, 38, null, null),
        ["qol.hide-recently-added-apps-policy"] = (UiCategory.Appearance, 39, null, null),
        ["qol.disable-aero-shake-policy"] = (UiCategory.Appearance, 40, null, null),
        ["qol.disable-non-volume-autoplay-user-policy"] = (UiCategory.Appearance, 41, null, null),
        ["qol.disable-autorun-commands-user-policy"] = (UiCategory.Appearance, 42, null, null),
        ["qol.disable-all-drive-autoplay-user-policy"] = (UiCategory.Appearance, 43, null, null),
        ["qol.disable-store-open-with-suggestions"] = (UiCategory.Appearance, 44, null, null),
        ["qol.disable-cloud-search-policy"] = (UiCategory.Appearance, 45, null, null),
        ["qol.disable-settings-synchronization"] = (UiCategory.Appearance, 46, null, null),
        ["qol.disable-paint-image-creator-policy"] = (UiCategory.Appearance, 47, null, null),
        ["qol.disable-paint-cocreator-policy"] = (UiCategory.Appearance, 48, null, null),
        ["qol.disable-paint-generative-fill-policy"] = (UiCategory.Appearance, 49, null, null),
        ["ui.disable-transparency-effects"] = (UiCategory.Appearance, 4, "Disable Transparency", "Disables Windows transparency effects."),
        ["qol.show-file-extensions"] = (UiCategory.Appearance, 5, "Show File Extensions", "Enables File Explorer’s file-extension visibility preference."),
        ["qol.classic-context-menu"] = (UiCategory.Appearance, 9, "Restore Classic Context Menu", "Configures a Windows 11 classic context-menu compatibility request. Build support and visible effect are unverified."),
    };
    /// <summary>
    /// Built once by BuildOrder during type initialization. BuildOrder reads only its own locals,
    /// so it does not depend on the static fields declared below. Those fields are still null at
    /// that point, because static initializers run in declaration order.
    /// </summary>
    private static readonly Dictionary<string, int> ExactOrder = BuildOrder();

    /// <summary>
    /// The twelve ids for which IsCriticalWarningRow answers true, compared ignoring case. Several
    /// also have warning text in MitigationWarnings or in the GetWarning switch. The HashSet
    /// initializer ignores a duplicate entry rather than throwing.
    /// </summary>
    private static readonly HashSet<string> CriticalWarningIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.mitigations.hvci", "molds.mitigations.vbs", "molds.mitigations.hypervisor", "molds.mitigations.vsm",
        "molds.mitigations.dep-nx", "molds.mitigations.cfg", "molds.mitigations.spectre-meltdown", "molds.services.printing",
        "molds.services.bluetooth", "molds.services.wifi", "molds.basic.disable-auto-updates", "nvidia.v3-base-profile-competitive",
    };

    /// <summary>
    /// Title and body for mitigation rows. Both warning methods read this first, so no later source
    /// can override an entry. Six bodies end with BitLockerNote, and the four anti-cheat entries
    /// share AntiCheatTitle. Keys ignore case. The smart-app-control and meltdown rows are not keys
    /// here: the first gets its title and body from the final switches, and the second gets the
    /// defaults.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Body)> MitigationWarnings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["molds.mitigations.motw"] = ("Downloaded file warnings", "Files you download no longer carry their internet origin, so Windows and Office skip the warning they show before opening files from the internet."),
        ["molds.mitigations.smartscreen"] = ("App reputation checks", "Windows no longer checks downloaded apps and files against Microsoft's reputation service before they run, so unknown programs start without a warning."),
        ["molds.mitigations.hvci"] = (AntiCheatTitle, "Riot Vanguard (Valorant, League of Legends) and FACEIT require Memory Integrity, VBS and the hypervisor to stay on. With Memory Integrity off they refuse to start or remove you from a match. Takes effect after restart."),
        ["molds.mitigations.vbs"] = (AntiCheatTitle, "Riot Vanguard (Valorant, League of Legends) and FACEIT require Virtualization-Based Security. With VBS off, Memory Integrity, Credential Guard and the other VBS protections stop too. Takes effect after restart."),
        ["molds.mitigations.hypervisor"] = (AntiCheatTitle, "Riot Vanguard (Valorant, League of Legends) and FACEIT need the hypervisor for VBS and Memory Integrity. Turning it off also breaks Hyper-V, WSL2, Windows Sandbox, and VBS-dependent features. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.vsm"] = (AntiCheatTitle, "Virtual Secure Mode runs the VBS protections that Riot Vanguard and FACEIT require; Credential Guard and Memory Integrity stop with it. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.in-memory"] = ("Boot setting", "Changes a boot setting of the running Windows entry. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.isolated-context"] = ("Boot setting", "Changes a boot setting of the running Windows entry. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.elam"] = ("Boot-time anti-malware", "Anti-malware drivers that load before other boot drivers stop loading, so they no longer check those drivers. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.dep-nx"] = ("Security protection warning", "Data Execution Prevention stops code from running in data memory, a core defense against exploits. With it off every program loses that protection, and some anti-cheats refuse to start. Takes effect after restart." + BitLockerNote),
        ["molds.mitigations.cfg"] = ("Security protection warning", "Control Flow Guard blocks a common class of exploits. Turning it off weakens that protection for programs that rely on it, and some anti-cheats check for it. Takes effect after restart."),
        ["molds.mitigations.aslr"] = ("Exploit protection", "Programs load at predictable addresses, which makes exploits easier to write. Takes effect after restart."),
        ["molds.mitigations.spectre-meltdown"] = ("Security protection warning", "These mitigations protect against CPU side-channel attacks that can read memory belonging to other programs and to Windows. Turning them off removes that protection; use it only on a gaming PC you trust. Takes effect after restart."),
        ["molds.mitigations.fth"] = ("Crash recovery", "Programs that crash repeatedly no longer receive Windows' automatic heap fixes. Takes effect after restart."),
        ["molds.mitigations.sehop"] = ("Exploit protection", "Programs lose the exception-chain check that blocks a class of exploits. Takes effect after restart."),
    };

    /// <summary>
    /// Returned whole by SharedValueGroup for either id, so the two rows are handled as one group.
    /// The prefer-ipv4 row's GetWarning body describes replacing the complete global bitmap, and
    /// GetSection keeps the two rows in different sections of the Network page.
    /// </summary>
    private static readonly string[] Ipv6ComponentRows =
    {
        "molds.network.disable-ipv6",
        "network.prefer-ipv4-global-preset",
    };

    /// <summary>
    /// Three ids that SharedValueGroup returns together. The first is also in CpuKernelGroup,
    /// shares its ExactOrder key (72) with the rows pinned to it, and has a GetWarning body that
    /// names Win32PrioritySeparation 0x26 as the value written.
    /// </summary>
    private static readonly string[] PrioritySeparationRows =
    {
        "molds.advanced.process-scheduling",
        "molds.advanced.priority-separation-short-fixed",
        "molds.advanced.priority-separation-long-variable",
    };

    /// <summary>
    /// CPU ids that GetHardwareGroup places in the idle and power-states group (order 0). Lookup
    /// ignores case. This set is tested before the kernel set, so an id in both would land here.
    /// </summary>
    private static readonly HashSet<string> CpuIdleGroup = new(StringComparer.OrdinalIgnoreCase)
    {
        "power.disable-processor-idle-ac", "molds.power.disable-power-throttling", "power.max-performance-epp-ac",
        "power.processor-minimum-100-ac", "power.cap-processor-maximum-99-ac",
        "molds.power.disable-modern-standby", "molds.power.disable-event-processor", "power.disable-throttle-states-ac",
    };
    /// <summary>
    /// CPU ids for the kernel and thread-priority group (order 2). A CPU id in neither this set nor
    /// the idle set defaults to the scheduling group (order 1).
    /// </summary>
    private static readonly HashSet<string> CpuKernelGroup = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.advanced.process-scheduling", "molds.advanced.mmcss-system-responsiveness",
        "molds.advanced.optimize-kernel-worker-threads", "molds.power.force-platform-tick",
    };
    /// <summary>
    /// Graphics-section ids for the interrupts group (order 0). This set is tested before the power
    /// set, and lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> IntelInterruptGroup = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.intel.msi-mode", "molds.intel.high-interrupt-priority",
        "molds.advanced.disable-gpu-scheduler-preemption",
    };
    /// <summary>
    /// Graphics-section ids for the power and background group (order 2). Any other id in that
    /// section defaults to the display group (order 1).
    /// </summary>
    private static readonly HashSet<string> IntelPowerGroup = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.power.intel-graphics-max-performance-ac",
        "molds.intel.disable-command-center-startup",
        "molds.intel.disable-graphics-software-startup",
    };

    /// <summary>
    /// Title and body for GPU driver, USB controller, audio and storage power rows. Both warning
    /// methods read this after the adapter keyword sets and PartAWarnings. Most bodies end with
    /// GpuDriverRestart, and the entries that state their own restart rule do not. Keys ignore
    /// case, and a repeated key in the initializer replaces the earlier one instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Body)> PartBWarnings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["molds.nvidia.disable-driver-logging"] = ("Driver diagnostics", "NVIDIA driver errors and warnings are no longer written to the Windows event log, which makes driver crashes harder to diagnose." + GpuDriverRestart),
        ["molds.nvidia.msi-mode"] = ("Interrupt mode", "Current NVIDIA drivers already enable MSI. Forcing an interrupt mode the device does not support can stop the GPU from starting; Restore returns the saved value." + GpuDriverRestart),
        ["molds.nvidia.disable-write-combining"] = ("GPU memory writes", "CPU writes to GPU memory are no longer write-combined, which can make uploads slower; the benefit is not measured." + GpuDriverRestart),
        ["molds.nvidia.disable-preemptions"] = ("Driver stability", "Without preemption a long or hung GPU task cannot be interrupted: the desktop can freeze until Windows resets the display driver, and CUDA work can stall games." + GpuDriverRestart),
        ["molds.nvidia.contiguous-memory"] = ("Experimental driver value", "NVIDIA does not document this value. Under memory pressure, contiguous allocations can fail or take longer." + GpuDriverRestart),
        ["molds.nvidia.per-core-dpc"] = ("Experimental driver value", "NVIDIA does not document this value; DPC distribution and latency are not measured." + GpuDriverRestart),
        ["molds.nvidia.disable-aspm"] = ("GPU power & battery", "The GPU's PCIe link no longer enters low-power states, so idle power use, heat and laptop battery drain rise. NVIDIA does not document these values." + GpuDriverRestart),
        ["molds.nvidia.disable-gc5-gc6"] = ("GPU power & battery", "The GPU enters deep idle less often, so idle power use and heat rise; on laptops the dGPU may stay awake. NVIDIA does not document this mask." + GpuDriverRestart),
        ["molds.nvidia.keep-dram-active"] = ("GPU power & battery", "VRAM and low-level power domains stay active, so idle power use and heat rise. NVIDIA does not document these values." + GpuDriverRestart),
        ["molds.nvidia.disable-dma-remapping"] = ("Security trade-off", "Kernel DMA Protection no longer isolates the NVIDIA GPU's memory access while this is on. Turning it off writes the driver's INF value 3 back." + GpuDriverRestart),
        ["molds.nvidia.disable-uvm"] = ("CUDA workloads", "CUDA applications that use unified memory (local AI, rendering, encoding tools) can fail while this is on. Leave it off if you run them." + GpuDriverRestart),
        ["molds.nvidia.direct-flip-vrr"] = ("Display timing", "NVIDIA does not document these timing margins; some VRR displays can flicker or tear with smaller margins and the benefit is not measured. The reference applied them in a batch that preceded a driver failure (cause not established)." + GpuDriverRestart),
        ["molds.nvidia.acpi-d3-elpg"] = ("GPU power & sleep", "Sleep, resume and idle power behavior of the NVIDIA GPU can change, and heat and laptop battery drain can rise. NVIDIA does not document these values." + GpuDriverRestart),
        ["molds.nvidia.unlock-perf-limits"] = ("Temperature & power", "NVIDIA does not document which limits this lifts. The GPU can run hotter and draw more power; watch temperatures, especially on laptops." + GpuDriverRestart),
        ["molds.nvidia.disable-hdcp"] = ("Protected video", "Netflix, Prime Video and other DRM players cannot play protected 4K video while this is on, and some TVs, monitors or capture devices can refuse the signal. Turn it off before watching protected content." + GpuDriverRestart),
        ["molds.nvidia.streamline-watchdog"] = ("Driver recovery", "The NVIDIA driver no longer runs its own channel watchdog, so a stalled GPU channel waits for the Windows TDR timeout instead. NVIDIA does not document these values." + GpuDriverRestart),
        ["molds.nvidia.disable-ecc"] = ("Memory error checking", "Video memory errors are no longer corrected or reported while ECC is off, so a bad memory cell can corrupt frames or crash applications. Only GPUs that can switch ECC (for example GeForce RTX 4090 and 5090 desktop cards) are changed. NVIDIA stores the setting on the GPU; restart Windows after changing it. Restore returns the exact saved setting."),
        ["nvidia.registry.tdr-resilience"] = ("Longer freeze on a real hang", "Microsoft lists these keys for testing and debugging. A real GPU hang keeps the screen frozen for up to 10 seconds before Windows recovers the display driver. Restart Windows after changing them; Restore returns the exact saved values."),
        ["nvidia.registry.disable-mpo"] = ("Display composition", "Windows composes overlay surfaces itself, which can cost a little GPU time and power; use it to fix flicker or stutter, not as a latency tweak. Restart Windows after changing it; Restore returns the exact saved value."),
        ["molds.nvidia.service-nvmoduletracker"] = ("NVIDIA feature", "Applications that use NVIDIA module tracking lose it after the next restart. Restore returns the saved startup type."),
        ["molds.nvidia.service-nvvad"] = ("NVIDIA feature", "NVIDIA virtual audio devices (for example streaming audio) are unavailable after the next restart. Restore returns the saved startup type."),
        ["molds.nvidia.service-nvvhci"] = ("NVIDIA feature", "NVIDIA virtual controller devices are unavailable after the next restart. Restore returns the saved startup type."),
        ["molds.radeon.msi-mode"] = ("Interrupt mode", "Forcing message-signaled interrupts on a device or driver that does not support them can stop the GPU from starting." + GpuDriverRestart),
        ["molds.intel.disable-dpst"] = ("Battery and display", "The panel keeps full backlight and contrast instead of dimming to save power, so battery life drops on battery." + GpuDriverRestart),
        ["molds.intel.disable-psr2"] = ("Battery and display", "The laptop panel refreshes continuously instead of self-refreshing on still images, so battery life drops a little." + GpuDriverRestart),
        ["molds.intel.msi-mode"] = ("Interrupt mode", "Forcing message-signaled interrupts on a device or driver that does not support them can stop the GPU from starting." + GpuDriverRestart),
        ["molds.intel.high-interrupt-priority"] = ("Interrupt priority", "The Intel GPU's interrupts are serviced before lower-priority devices; other devices can wait slightly longer." + GpuDriverRestart),
        ["molds.intel.disable-drrs"] = ("Battery and display", "The panel no longer lowers its refresh rate while self-refresh is active, so battery life drops a little." + GpuDriverRestart),
        ["molds.intel.disable-lace"] = ("Image look", "The display no longer boosts local contrast with the content; Intel does not document the value, so its effect is not measured." + GpuDriverRestart),
        ["molds.intel.disable-psr-on-ac"] = ("Display power on AC", "Panel self-refresh stays off while plugged in, so the panel draws a little more power on AC; Intel does not document the value." + GpuDriverRestart),
        ["molds.advanced.usb-xhci-msi-mode"] = ("Interrupt mode", "Forcing message-signaled interrupts on a controller or driver that does not support them can stop its USB ports from starting." + GpuDriverRestart),
        ["molds.advanced.usb-xhci-interrupt-priority"] = ("Interrupt priority", "USB controller interrupts are serviced before lower-priority devices; other devices can wait slightly longer." + GpuDriverRestart),
        ["molds.advanced.keep-audio-endpoints-awake"] = ("Power use", "Audio devices stay in full power while idle, so a laptop uses a little more battery." + GpuDriverRestart),
        ["molds.power.disable-usb-enhanced"] = ("Power use", "USB devices are no longer suspended while idle, so a laptop uses a little more battery." + GpuDriverRestart),
        ["molds.power.disable-usb-idle-d3"] = ("Power use", "USB devices no longer idle in low power, so a laptop uses a little more battery." + GpuDriverRestart),
        ["molds.power.disable-storage-idle"] = ("Power use", "Disks no longer power down while idle, so a laptop uses a little more battery." + GpuDriverRestart),
        ["molds.radeon.override-tessellation"] = ("Image quality", "Overrides the tessellation each game asks for; some games lose geometric detail." + GpuDriverRestart),
        ["molds.radeon.max-tessellation-off"] = ("Image quality", "Limits tessellation to the lowest level; surfaces can look flatter." + GpuDriverRestart),
        ["molds.radeon.vsync-off"] = ("Tearing", "V-Sync is forced off, so tearing can appear." + GpuDriverRestart),
        ["molds.radeon.texture-performance"] = ("Image quality", "Texture filtering favours speed; textures can look less sharp." + GpuDriverRestart),
        ["molds.radeon.max-prerendered"] = ("Frame pacing", "A one-frame flip queue can lower latency but may reduce smoothness in CPU-limited games." + GpuDriverRestart),
        ["molds.radeon.shader-cache"] = ("Disk use", "The shader cache stays on and can use more disk space." + GpuDriverRestart),
        ["molds.radeon.disable-surface-format-optimization"] = ("Performance trade-off", "Games keep their own render-target formats, which can cost a little performance." + GpuDriverRestart),
        ["molds.radeon.disable-stutter"] = ("GPU power & thermals", "Memory stays out of its low-power stutter mode, raising idle power." + GpuDriverRestart),
        ["molds.radeon.disable-ulps"] = ("GPU power & thermals", "An idle secondary GPU no longer enters deep sleep, raising idle power and heat." + GpuDriverRestart),
        ["molds.radeon.disable-sclk"] = ("GPU power & thermals", "The graphics clock no longer deep-sleeps, raising idle power and heat." + GpuDriverRestart),
        ["molds.radeon.disable-light-sleep"] = ("GPU power & thermals", "GPU blocks no longer light-sleep, raising idle power." + GpuDriverRestart),
        ["molds.radeon.disable-power-down"] = ("GPU power & thermals", "The GPU no longer powers down when idle, raising idle power and heat." + GpuDriverRestart),
        ["molds.radeon.disable-dma-copy"] = ("Performance trade-off", "Copies no longer use the DMA engines; some copy workloads become slower." + GpuDriverRestart),
        ["molds.radeon.enable-block-write"] = ("Stability", "Block write changes how the driver writes video memory; revert it if you see corruption." + GpuDriverRestart),
        ["molds.radeon.disable-gpio-save"] = ("GPU power & thermals", "GPIO power saving is disabled, raising idle power." + GpuDriverRestart),
        ["molds.radeon.disable-power-gating"] = ("GPU power & thermals", "GPU blocks stay powered when idle, raising idle power and heat, especially on notebooks." + GpuDriverRestart),
        ["molds.radeon.disable-clock-gating"] = ("GPU power & thermals", "Media blocks keep their clocks running, raising idle power." + GpuDriverRestart),
    };

    /// <summary>
    /// Title and body for file-system, input-queue, shutdown, audio scheduling, network throttling,
    /// SMB cache, boot-timer, foreground QoS and sign-in policy rows. Both warning methods read
    /// this just before PartBWarnings. The platform-tick entry's title is shadowed by a literal in
    /// GetWarningTitle, but GetWarning uses its body. Keys ignore case.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Body)> PartAWarnings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["molds.advanced.ntfs-disable-last-access"] = ("File access time stamps", "Backup, sync and cleanup tools that rely on the Last Access time can behave differently. Takes effect after restart. Restore returns the saved value; the reset hands the setting back to Windows (System Managed)."),
        ["molds.advanced.ntfs-disable-8dot3-names"] = ("Legacy short file names", "Programs that need 8.3 short paths (some old installers and tools) can fail for files created afterwards. Existing short names are kept. Restore returns the saved value."),
        ["molds.advanced.mouse-data-queue-20"] = ("Input buffer overflow", "A 20-entry queue can overflow with 4000-8000 Hz mice and drop movement (System log: mouse ring buffer overflow). No latency gain is documented; measure before keeping it. Takes effect after restart; the default is 100."),
        ["molds.advanced.keyboard-data-queue-20"] = ("Input buffer overflow", "A 20-entry queue can overflow with fast macro or high-polling keyboards and lose keystrokes. No latency gain is documented; measure before keeping it. Takes effect after restart; the default is 100."),
        ["molds.advanced.service-shutdown-timeout-2s"] = ("Service data at shutdown", "Services that need more than 2 seconds to save their data at shutdown (databases, virtual machines, sync clients) are ended early and can lose unsaved data. Takes effect after restart; the Windows 10 and 11 default is 5 seconds."),
        ["molds.advanced.mmcss-audio-scheduling"] = ("Audio thread priority", "Audio threads that register with MMCSS run above game threads, which can take CPU time on a busy processor. Only the Scheduling Category of the Audio and Pro Audio tasks is changed; compare in your games."),
        ["molds.network.disable-multimedia-network-throttling"] = ("Network packet processing", "Throttling applies only while MMCSS multimedia playback runs; turning it off lets network processing use more CPU during playback. A gaming benefit is not documented. Takes effect after restart; the default is 10."),
        ["network.smb-client-file-info-cache-32768"] = ("SMB client cache memory", "A larger cache uses more memory and can keep stale remote file information longer. Only remote file shares are affected; the change applies to new SMB sessions. Restore removes the value again when it was not set."),
        ["network.smb-client-directory-cache-4096"] = ("SMB client cache memory", "A larger cache uses more memory and can keep stale remote folder listings longer. Only remote file shares are affected; the change applies to new SMB sessions. Restore removes the value again when it was not set."),
        ["network.smb-client-file-not-found-cache-32768"] = ("SMB client cache memory", "A larger cache uses more memory and can keep reporting a new remote file as missing for longer. Only remote file shares are affected; the change applies to new SMB sessions. Restore removes the value again when it was not set."),
        ["molds.power.remove-forced-platform-tick"] = ("Boot timer source", "Removes only a useplatformtick override of the running boot entry; after restart Windows may use its synthetic timers again. A tick forced on purpose by another tool will no longer be forced. The effective timer behavior is not verified. Restore returns the saved override."),
        ["power.disable-user-presence-qos"] = ("Foreground QoS when idle", "Windows no longer lowers the foreground app's QoS after inactivity, so battery use and heat can rise on laptops. Microsoft recommends it for unattended battery benchmarks. Restore returns the saved value."),
        ["qol.disable-logon-acrylic"] = ("Sign-in screen policy", "Changes only the sign-in background blur policy; Microsoft lists it for Pro, Enterprise and Education, so Windows Home may ignore it. Restore covers only the saved policy value."),
    };
}
