/*
 * Maps a setting id to customer-facing text and to two warning flags. A caller passes an id and
 * gets a curated title or null, a description or null, and whether the setting removes a feature
 * or is not for everyone. When there is no curated title, TitleFromId builds a readable one from
 * the id itself, so no id is left without a title. Every table is private, static and readonly,
 * and is filled once at type initialization. Nothing in the class writes to the tables afterwards,
 * so calls need no ordering and concurrent reads are fine. All lookups ignore case.
 */
using System;
using System.Collections.Generic;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Customer-facing wording, keyed by declaration id. Settings that remove a Windows feature
/// or reflect a personal choice are flagged separately.
/// </summary>
internal static class CustomerCopy
{
    /// <summary>
    /// Curated short titles for a small subset of ids. Every key here also has an entry in
    /// Descriptions. The index-initializer form calls the dictionary's indexer setter. A repeated
    /// key therefore silently keeps its last value instead of throwing, as an Add-style initializer
    /// would, so check for an existing key before adding one. Because the comparer is
    /// OrdinalIgnoreCase, "MOLDS.Network.Tune-AFD" still resolves to "Tune Network Sockets". An id
    /// missing from this table makes GetTitle return null.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["molds.power.disable-usb-idle-d3"] = "Disable USB Low-Power Idle",
        ["molds.network.advanced-adapter"] = "Tune Network Adapter Settings",
        ["molds.network.hidden-registry"] = "Extra Network Adapter Tuning",
        ["molds.network.hidden-power"] = "Disable Extra Adapter Power Saving",
        ["molds.network.tune-afd"] = "Tune Network Sockets",
        ["molds.network.tune-ndis"] = "Network Driver Diagnostics",
        ["molds.network.qos-driver-status"] = "QoS Packet Scheduler (driver)",
        ["molds.network.qos-component-status"] = "QoS Packet Scheduler (adapters)",
        ["molds.network.game-traffic-priority"] = "Game Traffic Priority",
        ["molds.advanced.process-scheduling"] = "Foreground Scheduling Preset",
        ["molds.nvidia.service-nvmoduletracker"] = "NVIDIA Module Tracker",
        ["molds.nvidia.service-nvvad"] = "NVIDIA Virtual Audio",
        ["molds.nvidia.service-nvvhci"] = "NVIDIA Virtual USB Controller",
        ["molds.radeon.service-amdlog"] = "AMD Diagnostic Logging",
        ["molds.bios.compatibility"] = "Firmware Support",
        ["molds.bios.package-c-state"] = "Package C-state Limit",
        ["molds.bios.c-states"] = "C-states",
    };

    /// <summary>
    /// Longer explanatory text per id, returned verbatim by GetDescription. Keys do not all share
    /// one prefix: "input.windows-mouse-acceleration" and "privacy.disable-settings-online-tips"
    /// have no "molds." in front. Lookup is exact apart from case, so a caller must pass the full
    /// id as written here. As with Titles, the indexer-style initializer lets a duplicate key
    /// overwrite an earlier one without any error. The comment lines between entries only group
    /// them for readers and have no effect at runtime.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["input.windows-mouse-acceleration"] =
            "Turns off Enhance pointer precision: the live Windows mouse parameters and three stored pointer preferences are set to 0. Raw-input games may already ignore it; Restore returns the saved originals.",
        // Desktop - basic
        ["molds.basic.fast-desktop-switching"] =
            "Shows the desktop right after sign-in instead of waiting for startup apps. The effect on sign-in time is not measured.",
        ["molds.basic.disable-news-interests"] =
            "Configures the Windows 11 Widgets device policy off. Windows Home may ignore it, and some builds protect it from changes; packages are unchanged.",
        ["molds.basic.disable-onedrive-sync"] =
            "Configures the policy that blocks OneDrive access and sync. Its effective state depends on Windows support and management.",
        ["molds.basic.disable-sleep-study"] =
            "Stops the Sleep Study diagnostic from recording modern-standby sessions. Effective diagnostic behavior is not verified.",
        // Privacy
        ["privacy.disable-settings-online-tips"] =
            "Configures the Settings policy to turn off online tips. Retrieved content and visible behavior are not verified.",
        ["molds.privacy.disable-telemetry"] =
            "Requests restrictive Windows diagnostic-data settings. The effect depends on the edition and other policies; effective collection is not verified.",
        ["molds.privacy.disable-app-launch-tracking"] =
            "Sets the current-user app-launch tracking preference to off for Start and search personalization; effective behavior is not verified.",
        ["molds.privacy.disable-activity-history"] =
            "Configures the device policies that disallow publishing and uploading Windows User Activities; effective behavior depends on Windows and management policy.",
        ["molds.privacy.disable-wer"] =
            "Sets the machine error-reporting preference to disabled. Policy may override it; local crash dumps are separate.",
        ["molds.privacy.disable-advertising-id"] =
            "Sets the user preference and device policy to turn off Advertising ID.",
        ["molds.privacy.disable-language-header"] =
            "Sets Windows' website language-list opt-out preference. Browser language settings and effective headers are not verified.",
        ["molds.privacy.disable-typing-insights"] =
            "Sets the current-user typing-insights preference to off; collection behavior is not verified.",
        ["molds.privacy.disable-speech-data"] =
            "Sets the online speech recognition preference to off. Microphone access and offline speech remain separate.",
        ["molds.privacy.disable-ink-collection"] =
            "Sets selected inking and typing collection preferences to off; effective behavior depends on Windows.",
        ["molds.privacy.disable-contact-harvesting"] =
            "Sets the current-user contact-harvesting preference to off; effective behavior is not verified.",
        ["molds.privacy.disable-dynamic-search"] =
            "Removes search highlights and changing artwork from taskbar search.",
        ["molds.privacy.disable-cloud-content"] =
            "Configures the cloud-optimized content policy off on supported Windows editions. Current Start and first-run content are not verified.",
        ["molds.privacy.disable-online-tips"] =
            "Stops Settings from downloading online tips and hides the Security and Maintenance health icon. Restore returns both saved values.",
        ["molds.privacy.deny-location"] =
            "Stored machine location consent request. Effective app access is not verified; Restore returns the saved consent value.",
        ["molds.privacy.disable-rotating-lock"] =
            "Two user preferences request less rotating lock-screen content. Visible effects are not verified; Restore returns both saved values.",
        // Performance - power
        ["molds.power.performance-plan"] =
            "Creates and selects a MOLDS performance plan: a copy of your current plan with the 184-setting recipe. Restore reselects your previous plan and removes the created plan if it is unchanged.",
        ["molds.power.disable-hibernation"] =
            "Turns off hibernation, removing the hiberfile; Fast Startup becomes unavailable. Restore re-enables it with the saved settings when there is room.",
        ["molds.power.disable-fast-startup"] =
            "Turns Fast Startup off so shutdown fully closes the Windows session. Only matters while hibernation is on; shutdown can take a little longer.",
        ["molds.power.disable-power-throttling"] =
            "Sets the global Power Throttling policy to Off. Background power use and heat can increase.",
        ["molds.power.disable-dynamic-tick"] =
            "Sets disabledynamictick on the running Windows boot entry for a benchmark-compared test. Takes effect after restart; Restore returns the saved original.",
        ["molds.power.remove-forced-platform-clock"] =
            "Removes a forced platform clock (useplatformclock) from the running Windows boot entry so Windows picks its default clock. Takes effect after restart.",
        ["molds.power.disable-deep-io"] =
            "Turns off deep I/O coalescing so storage requests are not held back to save power. The benefit depends on the system and is not measured.",
        ["molds.power.disable-timer-coalescing"] =
            "Stops Windows from grouping timer expirations to save power. The benefit depends on the system and is not measured; uses more power on laptops.",
        ["molds.power.disable-usb-selective"] =
            "Stored USB-device suspend preference. Driver effect and exact recovery are unverified; this control is read-only.",
        ["molds.power.disable-usb-enhanced"] =
            "Keeps mice, keyboards and other USB devices out of enhanced power-saving suspend. Each device's exact original is saved; uses a little more power.",
        ["molds.power.disable-usb-idle-d3"] =
            "Keeps USB devices from idling in low power (D3), so they respond at once. Each device's exact original is saved; uses a little more power.",
        ["molds.power.disable-storage-idle"] =
            "Keeps each disk StorPort manages out of idle power management (EnableIdlePowerManagement 0). Each disk's exact original is saved; takes effect after a restart.",
        ["molds.power.disable-storage-enhanced"] =
            "Stored storage power-management preference. Effective behavior and exact recovery are unverified; this control is read-only.",
        ["molds.power.disable-nvme-idle"] =
            "Asks the Windows NVMe driver not to use idle power modes, which can shorten wake-up delays. Uses more power on laptops; effective behavior is not measured.",
        ["molds.network.advanced-adapter"] =
            "Turns off Large Send Offload v2 and the vendor wake settings, and keeps checksum offload and VLAN tagging on, only where the adapter driver declares the value. The adapter restarts once.",
        ["molds.network.disable-power-saving"] =
            "Turns off the power-saving features each network adapter driver declares (sleep on disconnect, USB selective suspend, packet coalescing, vendor green modes). The adapter restarts briefly; Restore returns the saved settings.",
        ["molds.network.hidden-registry"] =
            "Applies the server-class adapter settings the driver declares (PacketDirect on; SR-IOV, VMQ and vendor tracing off). Most consumer adapters declare none; the adapter restarts once.",
        ["molds.network.hidden-power"] =
            "Turns off the vendor power-saving modes the adapter driver declares (auto power save, power gating, speed reduction on power down). The adapter restarts briefly; Restore returns the saved settings.",
        ["molds.network.tune-afd"] =
            "Sets three socket-driver (AFD) values the driver reads; the raw-socket security setting is never changed. The effect is not measured; takes effect after a restart.",
        ["molds.network.tune-ndis"] =
            "Turns off two NDIS diagnostics (net-buffer ownership tracking, debug logging). The watchdog settings are never changed. The effect is not measured; takes effect after a restart.",
        ["molds.network.disable-tcp-heuristics"] =
            "Turns off TCP window scaling heuristics. Recent Windows builds already default to disabled; the effect on connections is not measured.",
        ["molds.network.disable-netbios"] =
            "Disables NetBIOS over TCP/IP on each present network interface and sets the LMHOSTS helper startup to Disabled. Old file sharing and name lookups that need NetBIOS can stop working; Restore returns the saved settings.",
        ["molds.network.disable-lldp"] =
            "Turns off the LLDP protocol on the adapters where it is on, at once and without a restart. Switch and management discovery of this PC stops; Restore turns it back on where it was.",
        ["molds.network.disable-multiplexor"] =
            "Reports the adapter-teaming binding state. Changes require qualified adapter and recovery support.",
        ["molds.network.disable-responder"] =
            "Turns off the LLTD Responder on the adapters where it is on, so this PC no longer appears on network maps. No restart; Restore turns it back on where it was.",
        ["molds.network.disable-ipv6"] =
            "Sets Microsoft's IPv6 switch (DisabledComponents 0xFF), so IPv6 is off on every adapter after a restart. Some networks and Windows features need IPv6; Prefer IPv4 is the milder option.",
        ["molds.network.disable-file-sharing"] =
            "Turns off File and Printer Sharing on the adapters where it is on, so other PCs cannot open this PC's shared folders or printers. No restart; Restore turns it back on where it was.",
        ["molds.network.disable-ms-client"] =
            "Turns off Client for Microsoft Networks on the adapters where it is on, so this PC cannot open shared folders, mapped drives or NAS shares. No restart; Restore turns it back on where it was.",
        ["molds.network.disable-mapper"] =
            "Turns off the LLTD Mapper I/O driver on the adapters where it is on, so this PC no longer builds network maps. No restart; Restore turns it back on where it was.",
        ["molds.network.qos-driver-status"] =
            "Windows-reported driver status. Loaded-module identity and packet processing are unverified.",
        ["molds.network.qos-component-status"] =
            "Live detection of QoS Packet Scheduler adapter bindings is unavailable.",
        ["molds.network.game-traffic-priority"] =
            "Choose the per-game DSCP policy in Play, under Customize the policies. This row makes no changes; packet marking and network priority are unverified.",
        ["molds.advanced.disable-memory-compression"] =
            "Disables Windows memory compression. RAM use and paging can change; compare performance with your workload.",
        ["molds.advanced.disable-sysmain"] =
            "Sets SysMain startup to Disabled. A running service may continue; caching and app launch performance can change.",
        ["molds.advanced.process-scheduling"] =
            "Selects a foreground scheduling preset. Compare it with your current policy; improvements are not guaranteed.",
        ["molds.nvidia.force-p0"] =
            "Requests the experimental NVIDIA performance policy. Runtime P0 and power or thermal effects are not guaranteed.",
        ["molds.nvidia.disable-clock-gating"] =
            "Keeps idle parts of the GPU running. Power use and heat go up.",
        ["molds.nvidia.service-nvmoduletracker"] =
            "Disables the NVIDIA module tracker driver at startup.",
        ["molds.nvidia.service-nvvad"] =
            "Disables the NVIDIA Virtual Audio driver at startup.",
        ["molds.nvidia.service-nvvhci"] =
            "Disables the NVIDIA virtual USB controller driver at startup.",
        ["molds.radeon.anti-lag"] =
            "Radeon Anti-Lag control; driver implementation and recovery are unverified. Changes are unavailable.",
        ["molds.radeon.disable-preemptions"] =
            "Radeon preemption control; affected scope and driver behavior are unverified. Changes are unavailable.",
        ["molds.radeon.override-tessellation"] =
            "Overrides the tessellation level games request (AMD UMD Tessellation_OPTION). Takes effect after restart.",
        ["molds.radeon.max-tessellation-off"] =
            "Caps AMD tessellation at its lowest level (UMD Tessellation). Takes effect after restart.",
        ["molds.radeon.vsync-off"] =
            "Forces AMD driver V-Sync off (UMD VSyncControl). Takes effect after restart.",
        ["molds.radeon.texture-performance"] =
            "Sets AMD texture filtering quality to Performance (UMD TFQ and TextureOpt). Takes effect after restart.",
        ["molds.radeon.max-prerendered"] =
            "Limits the AMD flip queue to one frame (UMD FlipQueueSize). Takes effect after restart.",
        ["molds.radeon.shader-cache"] =
            "Keeps the AMD shader cache always on (UMD ShaderCache). Takes effect after restart.",
        ["molds.radeon.disable-stutter"] =
            "Turns AMD memory stutter mode off (StutterMode 0). Takes effect after restart.",
        ["molds.radeon.disable-ulps"] =
            "Disables AMD Ultra Low Power State (EnableUlps 0). Takes effect after restart.",
        ["molds.radeon.disable-sclk"] =
            "Disables AMD graphics-clock deep sleep (PP_SclkDeepSleepDisable 1). Takes effect after restart.",
        ["molds.radeon.disable-light-sleep"] =
            "Disables AMD light sleep (PP_DisableLightSleep, DisableSamuLightSleep). Takes effect after restart.",
        ["molds.radeon.disable-power-down"] =
            "Keeps the AMD GPU from powering down when idle (PP_GPUPowerDownEnabled 0). Takes effect after restart.",
        ["molds.radeon.disable-dma-copy"] =
            "Disables AMD DMA copy engines (DisableDMACopy 1). Takes effect after restart.",
        ["molds.radeon.enable-block-write"] =
            "Enables AMD block write (DisableBlockWrite 0). Takes effect after restart.",
        ["molds.radeon.disable-thermal"] =
            "Thermal policy control; driver scope and hardware-protection behavior are unverified. Changes are unavailable.",
        ["molds.radeon.disable-gpio-save"] =
            "Disables AMD GPIO power saving (GCOOPTION_DisableGPIOPowerSaveMode 1). Takes effect after restart.",
        ["molds.radeon.disable-power-gating"] =
            "Disables AMD power gating (DisablePowerGating, DisableDrmdmaPowerGating, DisableSAMUPowerGating). Takes effect after restart.",
        ["molds.radeon.disable-clock-gating"] =
            "Sets the AMD media clock-gating switches (EnableVceSwClockGating, EnableUvdClockGating, DisableSamuClockGating). Takes effect after restart.",
        ["molds.radeon.services-parent"] =
            "Turns off optional AMD logging services when they are installed.",
        ["molds.radeon.service-amdlog"] =
            "Optional AMD service that records driver diagnostics.",
        ["molds.radeon.service-log-utility"] =
            "Optional AMD utility that logs driver diagnostics.",
        ["molds.bios.compatibility"] =
            "MOLDS doesn't write BIOS settings. Use the firmware dump above to read their current values and export patch files.",
        ["molds.bios.disable-c-states"] =
            "Keeps processor cores out of deep idle states.",
        // BIOS controls: these summaries say what they control.
        ["molds.bios.package-c-state"] =
            "Sets how deeply the whole processor can sleep when idle.",
        ["molds.bios.c-states"] =
            "Turns the processor's idle power states on or off.",
        ["molds.bios.enhanced-c-states"] =
            "Lets the processor lower its voltage and speed when idle.",
        ["molds.bios.disable-eep"] =
            "Stops the firmware from favoring energy saving when it picks processor speeds.",
        ["molds.bios.disable-aspm"] =
            "Keeps PCIe devices, such as the graphics card and NVMe drives, out of link power saving.",
        ["molds.bios.disable-ltr"] =
            "Stops devices from reporting how long they can wait, which lets the system enter deeper power saving.",
        ["molds.bios.disable-rth"] =
            "Stops the processor from finishing work at full speed and then idling to save power.",
        ["molds.bios.disable-virtualization"] =
            "Turns off processor virtualization. Virtual machines, WSL2 and Windows Sandbox stop working.",
        ["molds.bios.vt-d"] =
            "Turns Intel VT-d device virtualization on or off.",
        ["molds.bios.vmx"] =
            "Turns Intel processor virtualization (VT-x) on or off.",
        ["molds.bios.pci-delay"] =
            "Turns on the firmware's PCI delay optimization option.",
        ["molds.mitigations.spectre"] =
            "Unavailable: Spectre changes need CPU, Windows and microcode qualification plus exact recovery. Performance effects depend on the workload.",
        ["molds.mitigations.meltdown"] =
            "Meltdown policy changes are unavailable. CPU/Windows applicability, effective protection and exact shared-policy recovery remain unqualified.",
        // Services - startup catalog
        ["molds.services.restore-points"] =
            "Sets shadow-copy services to Disabled startup. Running services may continue; existing restore-point usability is not verified.",
        ["molds.services.vpn"] =
            "Sets built-in VPN services to Disabled startup. VPN connections can become unavailable; running services may continue.",
        ["molds.services.wifi"] =
            "Sets WLAN, connection-management and EAP services to Disabled startup. Can affect Wi-Fi, wired 802.1X and VPN; running services may continue.",
        ["molds.services.bluetooth"] =
            "Sets Bluetooth, device-pairing, Store-notification and radio services to Disabled startup. Effects extend beyond Bluetooth; running services may continue.",
        ["molds.services.printing"] =
            "Sets printing and WIA scanning/camera services to Disabled startup. Running services and existing per-user workflow instances may continue.",
        ["molds.services.diagnostics"] =
            "Sets selected diagnostic, telemetry and event-collector services to Disabled startup. Troubleshooting may become unavailable; running services may continue.",
        ["molds.services.unused-features"] =
            "Sets Maps, retail demo, Fax, Windows Insider, phone, SMS, Wallet and NFC payment services to Disabled startup. Features that rely on them stop working.",
        ["molds.services.location"] =
            "Sets the Geolocation service to Disabled startup. Apps and Windows features that use location can lose it.",
        ["molds.services.parental-controls"] =
            "Sets the Parental Controls service to Disabled startup. Family Safety restrictions on this PC stop working.",
        ["molds.services.windows-ai"] =
            "Sets the Windows AI Fabric service to Manual startup, so it starts only when an on-device AI feature needs it.",
        ["molds.services.error-reporting"] =
            "Sets the Windows Error Reporting service to Disabled startup. Crash and hang reports are no longer sent.",
        ["molds.services.wap-push"] =
            "Sets the Device Management WAP Push service to Disabled startup. Managed PCs can lose device-management sync.",
        ["molds.services.oem-audio"] =
            "Sets the Nahimic audio service to Disabled startup on laptops that ship it. Nahimic effects stop working.",
        ["molds.services.link-tracking"] =
            "Sets the Distributed Link Tracking Client to Manual startup. Links to files moved between drives or PCs may not be repaired automatically.",
        ["molds.services.snmp-trap"] =
            "Sets the SNMP Trap service to Disabled startup. SNMP management programs on this PC stop receiving trap messages.",
        ["molds.services.sensors"] =
            "Sets the sensor services to Disabled startup. Auto-rotation, adaptive brightness and sensor-based app features stop working.",
        ["molds.services.mobile-hotspot"] =
            "Sets the Mobile Hotspot service to Disabled startup. Sharing this PC's connection as a hotspot stops working.",
        ["molds.services.webdav-client"] =
            "Sets the WebDAV client to Disabled startup. WebDAV folders, drives and SharePoint File Explorer access stop working.",
        ["molds.services.remote-management"] =
            "Sets Windows Remote Management to Disabled startup. PowerShell remoting and remote administration stop working.",
        ["molds.appearance.disable-notification-center"] =
            "Configures removal of Notification Center and the Windows 11 taskbar calendar after restart. Toast settings are separate.",
        ["molds.appearance.hide-pin-start"] =
            "Blocks the Pin to Start verb handler through the Windows shell-extension block list; Restore removes the block. Takes effect after File Explorer restarts.",
        ["molds.appearance.hide-share"] =
            "Blocks the Share verb handler through the Windows shell-extension block list; Restore removes the block. Takes effect after File Explorer restarts.",
    };

    /// <summary>Declarations whose effective action removes a Windows feature.</summary>
    private static readonly HashSet<string> FeatureRemovals = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.basic.disable-onedrive-sync",
        "molds.network.disable-netbios",
        "molds.network.disable-lldp",
        "molds.network.disable-multiplexor",
        "molds.network.disable-responder",
        "molds.network.disable-ipv6",
        "molds.network.disable-file-sharing",
        "molds.network.disable-ms-client",
        "molds.network.disable-mapper",
        "molds.services.restore-points",
        "molds.services.vpn",
        "molds.services.wifi",
        "molds.services.bluetooth",
        "molds.services.printing",
        "molds.services.diagnostics",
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
        "molds.appearance.disable-notification-center",
    };

    /// <summary>Personal choices that are flagged as not for everyone.</summary>
    private static readonly HashSet<string> PersonalChoices = new(StringComparer.OrdinalIgnoreCase)
    {
        "molds.basic.disable-auto-updates",
        "molds.basic.disable-store-autodownload",
    };

    /// <summary>
    /// Pure set membership using the case-insensitive comparer. Any id not listed in
    /// FeatureRemovals returns false, whether or not it has a title or description, so an unknown
    /// or misspelled id is treated as harmless. FeatureRemovals is a subset of what
    /// IsNotForEveryone checks: every id that returns true here also returns true there. Adding an
    /// id to FeatureRemovals therefore raises both flags at once.
    /// </summary>
    public static bool RemovesFeature(string id) => FeatureRemovals.Contains(id);

    /// <summary>
    /// Union of the two flag sets, checked in order with short-circuit evaluation, so a
    /// feature-removal id never reaches the second lookup. For example, "molds.services.vpn" is
    /// true here and in RemovesFeature. "molds.basic.disable-auto-updates" is true here but false
    /// in RemovesFeature, because it sits only in PersonalChoices. An id in neither set returns
    /// false. To mark a setting as a personal choice without the feature-removal flag, add it only
    /// to PersonalChoices.
    /// </summary>
    public static bool IsNotForEveryone(string id)
        => FeatureRemovals.Contains(id) || PersonalChoices.Contains(id);

    /// <summary>
    /// TryGetValue does a single lookup and yields null rather than throwing when the id has no
    /// curated title. That lets a caller choose a fallback such as TitleFromId. A null id is passed
    /// to Dictionary.TryGetValue, which throws ArgumentNullException, so callers must supply a
    /// non-null id. Casing of the id does not matter because of the table's comparer.
    /// </summary>
    public static string? GetTitle(string id) => Titles.TryGetValue(id, out var t) ? t : null;

    /// <summary>A readable title built from the declaration id's last segment, for
    /// declarations without a curated title.</summary>
    public static string TitleFromId(string id)
    {
        // Keeps only the text after the last dot, turns hyphens into spaces and trims the ends.
        // For example, "molds.power.disable-hibernation" becomes "disable hibernation". With no
        // dot, LastIndexOf returns -1, so the slice starts at 0 and the whole id is used. An id
        // ending in a dot, or whose last segment is only hyphens, leaves an empty tail. A null id
        // throws NullReferenceException here.
        var tail = id[(id.LastIndexOf('.') + 1)..].Replace('-', ' ').Trim();
        // An empty tail falls back to the raw id, so "abc." comes back unchanged instead of an
        // empty title. Otherwise only the first character is upper-cased with invariant culture
        // and the rest is kept as is: "disable hibernation" becomes "Disable hibernation", and
        // "x.dns-over-https" becomes "Dns over https". For a one-character tail, tail[1..] is
        // empty, so "a.b" yields "B". The char plus string concatenation produces a string.
        return tail.Length == 0 ? id : char.ToUpperInvariant(tail[0]) + tail[1..];
    }

    /// <summary>
    /// Same lookup pattern as GetTitle: a single TryGetValue, null when no description exists, and
    /// ArgumentNullException for a null id. Ids listed only in PersonalChoices, such as
    /// "molds.basic.disable-auto-updates", have no entry in Descriptions, so this returns null for
    /// them. Callers must therefore handle a null description even for flagged ids.
    /// </summary>
    public static string? GetDescription(string id) => Descriptions.TryGetValue(id, out var d) ? d : null;
}
