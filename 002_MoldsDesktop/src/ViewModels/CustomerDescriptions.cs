/*
 * Turns catalog ids into the short customer-facing text shown beside each choice, and trims longer
 * descriptions down to their plain sentences. Get checks three sources in a fixed order: the
 * hand-written table first, then the registry recipe mitigations, then the boot element
 * definitions. It stops at the first non-null text. HasCurated is only a yes/no wrapper over that
 * same lookup. Simplify works apart from the lookup: one regex cuts text into sentences, a second
 * flags sentences that carry technical markers, and up to two unflagged sentences are joined back
 * together. The table is filled once at type initialization, and the shown code never writes to it
 * afterwards.
 */
using System.Text.RegularExpressions;

using Molds.Core.Domain;
using Molds.Core.Power;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Plain-language descriptions for the choices shown in the Play pane, so a customer sees
/// what each option means instead of a catalog id. Unknown ids fall back to the registry
/// recipe or boot element description.
/// </summary>
internal static partial class CustomerDescriptions
{
    /// <summary>
    /// Hand-written text keyed by catalog id, and the first source Get consults. The
    /// OrdinalIgnoreCase comparer makes lookups ignore case, so "GAMING.Enable-Game-Mode" finds the
    /// same entry as "gaming.enable-game-mode". Entries are set through the indexer initializer
    /// rather than Add. If the same id appeared twice in any casing, the later value would silently
    /// replace the earlier one instead of throwing. Ids with different prefixes are distinct keys
    /// even when their text is identical, as with the two page-combining entries. A new id added
    /// here shadows any recipe or boot element description for that id.
    /// </summary>
    static readonly Dictionary<string, string> Curated = new(StringComparer.OrdinalIgnoreCase)
    {
        ["input.windows-mouse-acceleration"] = "Turns off Enhance Pointer Precision so mouse movement maps 1:1 to cursor travel.",
        ["gaming.disable-game-capture"] = "Turns off Windows background game recording, freeing CPU, GPU and disk time while you play.",
        ["gaming.enable-game-mode"] = "Turns on Game Mode so Windows prioritizes the game you are playing and holds back background work.",
        ["gaming.enable-windowed-game-optimizations"] = "Uses the faster flip presentation model for windowed and borderless games, lowering latency.",
        ["gaming.disable-controller-gamebar-launch"] = "Stops the controller's Xbox button from opening Game Bar during play.",
        ["molds.basic.enable-hags"] = "Lets the GPU schedule its own video memory, which can lower latency and smooth frame pacing.",
        ["molds.basic.disable-driver-wu"] = "Stops Windows Update from replacing your drivers, so the GPU and device drivers you installed stay in place.",
        ["molds.basic.disable-auto-updates"] = "Stops Windows from installing updates on its own, so an update never starts in the middle of a game.",
        ["molds.basic.remove-menu-delay"] = "Opens menus instantly instead of after the default hover delay.",
        ["molds.basic.fast-desktop-switching"] = "Shows the desktop right after sign-in instead of waiting for startup apps.",
        ["molds.basic.disable-audio-ducking"] = "Keeps game and music volume steady when a call or voice chat starts.",
        ["molds.basic.disable-news-interests"] = "Removes News and Interests (Widgets) and its background content feed.",
        ["molds.basic.disable-onedrive-sync"] = "Stops OneDrive from syncing files in the background, freeing disk and network bandwidth.",
        ["molds.basic.disable-maintenance"] = "Stops Windows from running scheduled maintenance in the background while you play.",
        ["molds.basic.disable-store-autodownload"] = "Stops the Microsoft Store from downloading app updates in the background.",
        ["molds.basic.disable-sleep-study"] = "Stops Windows from logging every sleep session, removing a background diagnostic task.",
        ["molds.basic.disable-fullscreen-optimizations"] = "Turns off fullscreen optimizations for all games, so games that ask for exclusive fullscreen get it.",
        ["molds.basic.fast-shutdown"] = "Makes sign-out and shutdown faster by closing hung apps after a short wait.",
        ["molds.basic.fast-keyboard-repeat"] = "Sets the shortest key-repeat delay and the fastest repeat rate for snappier keyboard input.",
        ["molds.basic.disable-startup-delay"] = "Starts your startup apps right after sign-in instead of after Windows' built-in delay.",
        ["input.suppress-accessibility-shortcuts"] = "Stops Sticky, Filter and Toggle Keys pop-ups from interrupting a game when keys are pressed repeatedly.",
        ["background.disable-automatic-storage-sense"] = "Stops Storage Sense from cleaning files in the background on its own schedule.",
        ["background.disable-toast-notifications"] = "Turns off pop-up notifications so nothing appears over your game.",
        ["background.disable-content-suggestions"] = "Turns off Windows tips and suggestions in Settings, Start and notifications.",
        ["background.restrict-store-background-activity"] = "Stops Store apps from running in the background, saving CPU, memory and battery.",

        ["molds.privacy.disable-telemetry"] = "Reduces the diagnostic data Windows sends to Microsoft and the background collection behind it.",
        ["molds.privacy.disable-ceip"] = "Turns off the Customer Experience Improvement Program and its background data collection.",
        ["molds.privacy.disable-feedback-prompts"] = "Stops Windows from asking you for feedback.",
        ["molds.privacy.disable-app-launch-tracking"] = "Stops Windows from tracking the apps you open to personalize Start and search.",
        ["molds.privacy.disable-activity-history"] = "Stops Windows from recording and uploading your activity history.",
        ["molds.privacy.disable-wer"] = "Turns off Windows Error Reporting so crash reports are not collected or sent.",
        ["molds.privacy.disable-advertising-id"] = "Turns off the advertising ID apps use to show personalized ads.",
        ["molds.privacy.disable-typing-insights"] = "Turns off typing insights so Windows stops analyzing what you type.",
        ["molds.privacy.disable-ink-collection"] = "Stops Windows from collecting your handwriting and typing to personalize input.",
        ["molds.privacy.disable-contact-harvesting"] = "Stops Windows from collecting your contacts to improve input suggestions.",
        ["molds.privacy.disable-search-suggestions"] = "Stops File Explorer from showing your recent searches in its search box.",
        ["molds.privacy.disable-dynamic-search"] = "Removes search highlights and changing artwork from the taskbar search box.",
        ["molds.privacy.disable-tailored"] = "Stops Microsoft from using your diagnostic data to tailor tips, ads and recommendations.",
        ["molds.privacy.disable-consumer-features"] = "Stops Windows from installing suggested apps and showing consumer offers.",
        ["molds.privacy.disable-cloud-content"] = "Turns off cloud-delivered content in Start and on first sign-in.",
        ["molds.privacy.disable-online-tips"] = "Stops Settings from downloading online tips.",
        ["molds.privacy.deny-location"] = "Blocks apps from using this PC's location.",
        ["molds.privacy.deny-app-diagnostics"] = "Blocks apps from reading diagnostic information about other apps.",
        ["molds.privacy.deny-notification-access"] = "Blocks apps from reading your notifications.",
        ["molds.privacy.disable-rotating-lock"] = "Stops the lock screen from rotating pictures, tips and promotions.",
        ["molds.privacy.disable-error-report-queue-task"] = "Stops the scheduled task that uploads queued error reports later.",
        ["molds.privacy.disable-feedback-tasks"] = "Stops the scheduled tasks that download and run Windows feedback surveys.",
        ["molds.privacy.disable-linguistic-data"] = "Stops Windows from sending your inking and typing data to Microsoft.",
        ["molds.privacy.disable-maps-update-task"] = "Stops offline maps from updating in the background.",
        ["molds.privacy.disable-cloud-notifications"] = "Stops apps from using the network for push notifications; local notifications still appear.",
        ["molds.privacy.disable-recall-snapshots"] = "Stops Recall from saving snapshots of your screen.",
        ["privacy.deny-app-account-info"] = "Blocks apps from reading your account name and picture.",
        ["privacy.deny-app-calendar"] = "Blocks apps from reading your calendar.",
        ["privacy.deny-app-call-history"] = "Blocks apps from reading your call history.",
        ["privacy.deny-app-contacts"] = "Blocks apps from reading your contacts.",
        ["privacy.deny-app-diagnostics"] = "Blocks apps from reading diagnostic information about other apps.",
        ["privacy.deny-app-email"] = "Blocks apps from reading your email.",
        ["privacy.deny-app-location"] = "Blocks apps from using your location.",
        ["privacy.deny-app-messaging"] = "Blocks apps from reading your text messages.",
        ["privacy.deny-app-phone-calls"] = "Blocks apps from making phone calls.",
        ["privacy.deny-app-radio-control"] = "Blocks apps from turning radios such as Bluetooth on or off.",
        ["privacy.deny-app-tasks"] = "Blocks apps from reading your tasks.",
        ["privacy.deny-app-voice-activation"] = "Blocks apps from listening for voice keywords in the background.",
        ["privacy.disable-app-launch-tracking"] = "Stops Windows from tracking the apps you open to personalize Start and search.",
        ["privacy.disable-clipboard-history"] = "Turns off clipboard history so only the item you copied last is kept.",
        ["privacy.disable-cross-device-experiences"] = "Turns off cross-device features such as continuing tasks on your phone.",
        ["privacy.disable-device-location"] = "Turns off location for the whole PC.",
        ["privacy.disable-feedback-hub"] = "Stops Windows from showing feedback notifications.",
        ["privacy.disable-find-my-device-policy"] = "Turns off Find My Device location tracking.",
        ["privacy.disable-inking-typing-personalization"] = "Stops Windows from learning from your handwriting, typing and contacts.",
        ["privacy.disable-personalization-privacy-acceptance"] = "Turns off input personalization that learns from your speech, inking and typing.",
        ["privacy.disable-online-speech"] = "Turns off online speech recognition so your voice is not sent to Microsoft.",
        ["privacy.disable-promoted-content-suggestions"] = "Turns off promoted apps, suggestions and post-setup offers in Start, Settings and the lock screen.",
        ["privacy.disable-remote-assistance"] = "Turns off Remote Assistance so no one can be invited to control this PC.",
        ["privacy.disable-settings-online-tips"] = "Stops Settings from downloading online tips.",
        ["privacy.disable-tailored-experiences"] = "Stops Microsoft from using your diagnostic data to tailor tips and ads.",
        ["privacy.disable-input-tip-collection"] = "Stops Windows from collecting text-input data to improve typing.",
        ["privacy.disable-advertising-id"] = "Turns off the advertising ID apps use to show personalized ads.",
        ["privacy.disable-timeline-sync"] = "Stops Windows from publishing and uploading your activity timeline.",
        ["privacy.disable-website-language-personalization"] = "Stops websites from reading your language list to personalize content.",
        ["privacy.disable-activity-feed"] = "Turns off the Windows activity feed.",
        ["privacy.disable-windows-ceip"] = "Opts this PC out of the Customer Experience Improvement Program.",
        ["privacy.disable-windows-error-reporting"] = "Stops Windows Error Reporting from collecting or sending problem reports.",
        ["privacy.advanced-telemetry.device-name"] = "Keeps this PC's name out of the diagnostic data sent to Microsoft.",
        ["privacy.advanced-telemetry.diagnostic-limits"] = "Stops Windows from collecting extra diagnostic logs and memory dumps.",
        ["privacy.restrict-diagnostic-data"] = "Limits Windows diagnostic data to the required minimum.",

        ["storage.disable-ahci-link-power-management-ac"] = "Keeps SATA drive links fully powered on AC, removing wake-up delays on disk access.",
        ["molds.power.disable-deep-io"] = "Serves storage requests immediately instead of holding them back to save power.",
        ["molds.power.disable-dynamic-tick"] = "Keeps the system timer ticking at a fixed rate instead of pausing it when the CPU is idle.",
        ["molds.power.disable-fast-startup"] = "Turns off Fast Startup so every shutdown starts Windows fresh, with clean drivers and memory.",
        ["molds.power.disable-hibernation"] = "Turns off hibernation and deletes the hibernation file, freeing several gigabytes of disk space.",
        ["molds.power.disable-modern-standby"] = "Uses classic sleep instead of Modern Standby, so the PC stays fully asleep with no background activity.",
        ["molds.power.disable-nvme-idle"] = "Keeps NVMe drives out of idle power modes, shortening wake-up delays on disk access.",
        ["molds.power.disable-power-throttling"] = "Stops Windows from slowing down background apps to save power, so every app runs at full speed.",
        ["molds.power.disable-timer-coalescing"] = "Stops Windows from grouping timers to save power, so timers fire on time.",
        ["molds.power.performance-plan"] = "Creates and selects the MOLDS performance power plan, tuned for maximum CPU, GPU and storage responsiveness.",
        ["molds.power.remove-forced-platform-clock"] = "Removes a forced platform clock setting so Windows uses its faster default timer.",
        ["molds.power.remove-forced-platform-tick"] = "Removes a forced platform tick setting so Windows uses its default timer source.",
        ["power.aggressive-boost-ac"] = "Makes the CPU reach its highest boost clocks faster on AC power.",
        ["power.cap-processor-maximum-99-ac"] = "Caps the CPU at 99 % on AC, which turns off turbo boost for cooler, steadier clocks.",
        ["power.unpark-all-cores-ac"] = "Keeps every CPU core awake on AC, so threads never wait for a parked core.",
        ["power.disable-soft-park-latency-ac"] = "Turns off core soft parking on AC, so work is not steered away from active cores.",
        ["power.disable-pcie-aspm-ac"] = "Keeps the GPU and NVMe PCI Express links at full power on AC, removing link wake-up delays.",
        ["power.disable-processor-idle-ac"] = "Keeps the CPU out of idle states on AC for the lowest possible wake-up latency.",
        ["power.disable-throttle-states-ac"] = "Disables legacy CPU throttle states on AC, so the clock is never slowed by throttling.",
        ["power.disable-usb3-link-power-ac"] = "Keeps USB 3 links at full power on AC, avoiding device wake-up delays.",
        ["power.disable-usb-selective-suspend-ac"] = "Stops USB devices from being suspended when idle on AC, so mice, keyboards and headsets respond instantly.",
        ["power.max-performance-epp-ac"] = "Tells the CPU to favor maximum performance over energy saving on AC.",
        ["power.disable-user-presence-qos"] = "Keeps the foreground app at full priority when you stop using the mouse and keyboard for a while.",
        ["power.latency-hint-performance-ac"] = "Raises CPU performance fully on clicks and key presses on AC.",
        ["power.processor-minimum-100-ac"] = "Keeps the CPU at its full base clock on AC instead of letting it slow down when idle.",
        ["power.disable-disk-idle-ac"] = "Keeps disks powered on AC, so they never need to spin up again.",
        ["power.nvme-secondary-latency-tolerance-0-ac"] = "Keeps NVMe drives out of their deepest idle state on AC for faster response.",
        ["power.nvme-maximum-power-level-100-ac"] = "Lets NVMe drives use their highest power state on AC for full speed.",
        ["power.nvme-primary-latency-tolerance-0-ac"] = "Keeps NVMe drives out of their first idle state on AC for faster response.",
        ["power.nvme-primary-idle-timeout-max-ac"] = "Makes NVMe drives wait a full minute before entering idle on AC.",
        ["power.nvme-secondary-idle-timeout-max-ac"] = "Makes NVMe drives wait a full minute before entering deeper idle on AC.",
        ["power.prefer-performance-scheduling-ac"] = "Runs threads on performance cores first on hybrid CPUs (AC).",
        ["power.prefer-performance-short-scheduling-ac"] = "Runs short threads on performance cores first on hybrid CPUs (AC).",
        ["power.latency-hint-unpark-ac"] = "Wakes every CPU core on clicks and key presses on AC.",

        ["molds.network.disable-ms-client"] = "Turns off Client for Microsoft Networks on your adapters, removing file-sharing traffic you don't use.",
        ["molds.network.disable-delivery-optimization-p2p"] = "Stops this PC from sharing Windows updates with other PCs, freeing upload bandwidth.",
        ["molds.network.disable-file-sharing"] = "Turns off File and Printer Sharing, so other PCs cannot reach this PC's shares.",
        ["molds.network.hidden-power"] = "Turns off hidden adapter power-saving modes, so the network link stays at full speed.",
        ["molds.network.advanced-adapter"] = "Turns off Large Send Offload and the adapter's wake settings, keeping checksum offload on.",
        ["molds.network.hidden-registry"] = "Applies server-class adapter settings on adapters whose driver supports them.",
        ["molds.network.tune-afd"] = "Lets the Windows socket driver hand network buffers back to the adapter at once.",
        ["molds.network.tune-ndis"] = "Turns off NDIS packet-tracking and debug-logging diagnostics.",
        ["molds.power.disable-storage-idle"] = "Keeps NVMe and SATA disks out of idle power-down, so the first access after a pause is not delayed.",
        ["molds.network.disable-ipv6"] = "Turns off IPv6 on all adapters, so traffic uses IPv4 only.",
        ["molds.network.disable-lldp"] = "Turns off LLDP discovery traffic on your adapters.",
        ["molds.network.disable-mapper"] = "Stops this PC from mapping the local network in the background.",
        ["molds.network.disable-responder"] = "Stops this PC from answering network map requests.",
        ["molds.network.disable-multiplexor"] = "Shows whether the network adapter teaming component is bound.",
        ["molds.network.disable-multimedia-network-throttling"] = "Stops Windows from throttling network traffic while games and media play.",
        ["molds.network.disable-netbios"] = "Turns off the legacy NetBIOS protocol on every network interface.",
        ["molds.network.disable-power-saving"] = "Turns off adapter power-saving features, so the network link never sleeps or slows down.",
        ["molds.network.disable-tcp-heuristics"] = "Stops Windows from limiting the TCP receive window on its own.",
        ["molds.network.disable-media-sense"] = "Keeps the network connection steady through brief cable or link blips instead of resetting it.",
        ["molds.privacy.disable-appcompat-inventory-pca-steps"] = "Stops the compatibility inventory, the Program Compatibility Assistant and Steps Recorder.",
        ["molds.network.game-traffic-priority"] = "Gives your game's network traffic priority; choose the policy in Play.",
        ["molds.network.qos-component-status"] = "Shows the QoS Packet Scheduler state on your adapters.",
        ["molds.network.qos-driver-status"] = "Shows the QoS Packet Scheduler driver state.",
        ["network.adapter.disable-eee"] = "Keeps the wired link out of low-power idle between packets, avoiding wake-up delays.",
        ["network.adapter.disable-flow-control"] = "Stops pause frames from holding back network transmission.",
        ["network.disable-interrupt-moderation"] = "Delivers every network packet immediately instead of batching them, lowering latency.",
        ["network.disable-llmnr-policy"] = "Turns off LLMNR, a legacy name lookup that adds broadcast traffic.",
        ["network.adapter.disable-wake-on-magic-packet"] = "Stops Wake-on-LAN packets from waking this PC.",
        ["network.adapter.disable-wake-on-pattern"] = "Stops network traffic from waking this PC from sleep.",
        ["network.adapter.disable-mimo-power-save"] = "Keeps every Wi-Fi antenna chain active for steadier throughput and latency.",
        ["network.enable-rss"] = "Spreads incoming network traffic across CPU cores instead of one.",
        ["network.adapter.maximize-buffers"] = "Raises adapter buffers to their maximum, so traffic bursts are not dropped.",
        ["network.prefer-ipv4-global-preset"] = "Makes Windows prefer IPv4 over IPv6 when both are available.",
        ["network.tcp-autotuning-normal"] = "Sets TCP receive-window auto-tuning back to Normal for full download speed.",
        ["network.adapter.lowest-roaming-aggressiveness"] = "Makes Wi-Fi scan for other access points less often, avoiding latency spikes.",
        ["network.smb-client-directory-cache-4096"] = "Enlarges the network-share folder cache for faster browsing of big folders.",
        ["network.smb-client-file-info-cache-32768"] = "Enlarges the network-share file cache, so opening many files is faster.",
        ["network.smb-client-file-not-found-cache-32768"] = "Enlarges the network-share missing-file cache to avoid repeated lookups.",
        ["network.smb-client-stored-cache-capacity"] = "Sets the network-share cache sizes you chose earlier.",
        ["network.qos-network-control-stored-mappings"] = "Sets the network priority markings you chose earlier.",

        ["molds.advanced.disable-wpbt"] = "Stops Windows from running programs that the PC firmware injects at boot.",
        ["molds.advanced.disable-memory-compression"] = "Turns off memory compression, so the CPU spends no time compressing RAM.",
        ["molds.advanced.ntfs-disable-8dot3-names"] = "Stops NTFS from creating old 8.3 short names for new files, speeding up file creation.",
        ["molds.advanced.ntfs-disable-last-access"] = "Stops NTFS from updating the last-access time on every file read, removing extra disk writes.",
        ["molds.advanced.disable-page-combining"] = "Turns off memory page combining, so Windows stops scanning RAM for duplicate pages.",
        ["memory.disable-page-combining"] = "Turns off memory page combining, so Windows stops scanning RAM for duplicate pages.",
        ["molds.advanced.disable-sysmain"] = "Turns off SysMain (SuperFetch) and its background disk preloading.",
        ["molds.advanced.global-timer-resolution-requests"] = "Lets one app's high timer resolution apply system-wide, as before Windows 10 2004.",
        ["molds.advanced.disable-paging-executive"] = "Keeps kernel and driver code in RAM instead of paging it to disk.",
        ["molds.advanced.keyboard-data-queue-20"] = "Shrinks the keyboard input buffer to 20 entries.",
        ["molds.advanced.mouse-data-queue-20"] = "Shrinks the mouse input buffer to 20 entries.",
        ["diagnostics.tweaker-residue-scan"] = "Lists leftovers from other tuning tools that Windows does not use.",
        ["molds.advanced.mmcss-system-responsiveness"] = "Reserves less CPU time for background tasks while games and media run.",
        ["molds.advanced.mmcss-audio-scheduling"] = "Gives audio threads high scheduling priority to prevent crackles under load.",
        ["molds.advanced.mmcss-games-scheduling"] = "Gives game threads that register with Windows high scheduling priority.",
        ["molds.advanced.optimize-kernel-worker-threads"] = "Adds extra kernel worker threads, so system work queues drain faster.",
        ["molds.advanced.process-scheduling"] = "Gives the active window more CPU time with a short, foreground-boosted scheduling preset.",
        ["molds.advanced.priority-separation-long-variable"] = "Gives the active game window longer CPU time slices and the highest foreground boost.",
        ["molds.advanced.priority-separation-short-fixed"] = "Gives every thread the same short CPU time slice for the most even scheduling.",
        ["molds.advanced.service-shutdown-timeout-2s"] = "Lets Windows end slow services after 2 seconds at shutdown, for faster shutdowns.",
        ["storage.trim-delete-notification"] = "Shows whether TRIM and scheduled drive optimization are on for your SSDs.",
        ["memory.disable-pagefile-clearing-at-shutdown-policy"] = "Skips wiping the page file at shutdown, for faster shutdowns.",

        ["molds.services.bluetooth"] = "Turns off Bluetooth and its pairing services, freeing memory and background CPU.",
        ["molds.services.wap-push"] = "Turns off the device-management push service used by company-managed PCs.",
        ["molds.services.diagnostics"] = "Turns off diagnostic and telemetry services that run in the background.",
        ["molds.services.compatibility-assistant-startup"] = "Turns off the Program Compatibility Assistant service.",
        ["molds.services.function-discovery-provider"] = "Turns off the Function Discovery service used to find devices on the network.",
        ["molds.services.bluetooth-user-template"] = "Stops the per-user Bluetooth service from starting at sign-in.",
        ["molds.services.function-discovery-publication"] = "Stops this PC from announcing itself to other devices on the network.",
        ["molds.services.ssdp-startup"] = "Turns off SSDP discovery of network devices such as smart TVs and media servers.",
        ["molds.services.upnp-host-startup"] = "Turns off the UPnP Device Host service.",
        ["molds.services.search-startup"] = "Turns off Windows Search indexing and its background disk and CPU use.",
        ["molds.services.link-tracking"] = "Starts Distributed Link Tracking only when it is needed.",
        ["molds.services.error-reporting"] = "Turns off the Windows Error Reporting service.",
        ["molds.services.location"] = "Turns off the location service.",
        ["molds.services.mobile-hotspot"] = "Turns off the Mobile Hotspot service.",
        ["molds.services.oem-audio"] = "Turns off the Nahimic audio service that ships on some laptops.",
        ["molds.services.parental-controls"] = "Turns off the Parental Controls service.",
        ["molds.services.printing"] = "Turns off printing and scanning services, freeing memory and background CPU.",
        ["services.remove-leftover-service-keys"] = "Removes service entries other tuning tools left behind for services Windows does not have.",
        ["molds.services.sensors"] = "Turns off sensor services such as screen rotation and light sensors.",
        ["molds.services.snmp-trap"] = "Turns off the SNMP Trap service.",
        ["molds.services.restore-points"] = "Turns off the shadow-copy services that create System Restore points.",
        ["molds.services.unused-features"] = "Turns off the services for Maps, retail demo, Fax, Insider, phone, SMS, Wallet and NFC payments.",
        ["molds.services.vpn"] = "Turns off the built-in Windows VPN services.",
        ["molds.services.webdav-client"] = "Turns off the WebDAV client service.",
        ["molds.services.wifi"] = "Turns off the Wi-Fi services, for PCs that only use a wired connection.",
        ["molds.services.windows-ai"] = "Starts the Windows AI service only when an on-device AI feature needs it.",
        ["molds.services.remote-management"] = "Turns off Windows Remote Management.",

        ["molds.appearance.visual-effects"] = "Opens Windows Performance Options so you can choose which visual effects to keep.",
        ["molds.appearance.disable-notification-center"] = "Removes Notification Center and the taskbar calendar flyout.",
        ["molds.appearance.dark-mode"] = "Switches Windows and apps to dark mode.",
        ["molds.appearance.hide-gallery"] = "Hides Gallery from the File Explorer side pane.",
        ["molds.appearance.hide-home"] = "Hides Home from File Explorer and opens it to This PC.",
        ["molds.appearance.hide-network"] = "Hides Network from the File Explorer side pane.",
        ["molds.appearance.hide-quick-access"] = "Removes Pin to Quick Access from right-click menus.",
        ["molds.appearance.hide-print"] = "Removes Print from file right-click menus.",
        ["molds.appearance.hide-previous-versions"] = "Removes Restore previous versions from right-click menus and file properties.",
        ["molds.appearance.hide-share"] = "Removes Share from the classic right-click menu.",
        ["molds.appearance.hide-pin-start"] = "Removes Pin to Start from the classic right-click menu of programs and folders.",
        ["molds.appearance.hide-library"] = "Removes Include in library from the right-click menu of folders.",
        ["molds.appearance.restart-explorer"] = "Restarts File Explorer to apply shell changes.",
        ["qol.show-file-transfer-details"] = "Always shows the detailed view in copy and move dialogs.",
        ["qol.classic-alt-tab"] = "Brings back the classic Alt+Tab switcher.",
        ["qol.classic-context-menu"] = "Brings back the full classic right-click menu in Windows 11.",
        ["qol.disable-aero-shake-policy"] = "Stops shaking a window from minimizing all other windows.",
        ["qol.disable-autorun-commands-user-policy"] = "Stops autorun commands from running when a drive is connected.",
        ["qol.disable-cloud-content-search"] = "Stops Windows Search from showing results from your Microsoft and work accounts.",
        ["qol.disable-cloud-search-policy"] = "Stops Windows Search from searching OneDrive and SharePoint.",
        ["qol.disable-all-drive-autoplay-user-policy"] = "Turns off AutoPlay for all drives.",
        ["qol.disable-paint-cocreator-policy"] = "Removes Cocreator from Paint.",
        ["qol.disable-paint-generative-fill-policy"] = "Removes Generative Fill from Paint.",
        ["qol.disable-paint-image-creator-policy"] = "Removes Image Creator from Paint.",
        ["qol.disable-non-volume-autoplay-user-policy"] = "Turns off AutoPlay for phones and cameras.",
        ["qol.disable-settings-synchronization"] = "Stops Windows from syncing your settings between devices.",
        ["qol.disable-snap-bar"] = "Hides the Snap bar that appears when you drag a window to the top of the screen.",
        ["qol.disable-snap-groups"] = "Hides Snap Groups from the taskbar and Alt+Tab.",
        ["qol.disable-snap-layouts-hover"] = "Stops Snap Layouts from appearing when you hover over the maximize button.",
        ["qol.disable-start-recommendations"] = "Removes suggested apps and tips from Start.",
        ["qol.disable-taskbar-app-badges"] = "Hides notification badges on taskbar apps.",
        ["qol.disable-taskbar-app-flashing"] = "Stops taskbar buttons from flashing for attention.",
        ["qol.disable-title-bar-window-shake"] = "Stops shaking a title bar from minimizing other windows.",
        ["ui.disable-transparency-effects"] = "Turns off transparency effects, lowering GPU work for the desktop.",
        ["qol.enable-taskbar-end-task"] = "Adds End task to the taskbar right-click menu.",
        ["qol.enable-long-paths"] = "Lets apps that support it use file paths longer than 260 characters.",
        ["qol.exclude-remote-jump-list-items"] = "Keeps files from network locations out of Jump Lists.",
        ["qol.hide-taskbar-chat"] = "Hides the Chat button on older Windows 11 builds.",
        ["qol.hide-recent-files-jump-lists"] = "Hides recent files in Start, Jump Lists and File Explorer.",
        ["qol.hide-recently-added-apps-policy"] = "Hides Recently added apps in Start.",
        ["qol.disable-store-open-with-suggestions"] = "Removes the Store suggestion from the Open With dialog.",
        ["qol.hide-start-recommended-section-policy"] = "Hides the Recommended section in Start.",
        ["qol.hide-task-view-button"] = "Hides the Task View button from the taskbar.",
        ["qol.hide-widgets-button"] = "Hides the Widgets button from the taskbar.",
        ["qol.left-align-taskbar"] = "Moves the taskbar icons to the left.",
        ["qol.open-explorer-to-this-pc"] = "Opens File Explorer to This PC instead of Home.",
        ["qol.show-battery-percentage"] = "Shows the battery percentage on the taskbar.",
        ["qol.disable-logon-acrylic"] = "Shows the sign-in screen without blur, so the background picture stays sharp.",
        ["qol.add-control-panel-shortcut"] = "Adds a Control Panel icon to the desktop.",
        ["qol.show-file-extensions"] = "Shows file extensions such as .exe and .txt in File Explorer.",
        ["qol.show-hidden-files"] = "Shows hidden files and folders in File Explorer.",
        ["qol.show-only-windows-alt-tab"] = "Shows only open windows in Alt+Tab, not browser tabs.",
        ["qol.show-explorer-full-path"] = "Shows the full folder path in the File Explorer title bar.",

        ["nvidia.v3-base-profile-competitive"] = "Applies the MOLDS Competitive profile: maximum performance and the lowest latency, with V-Sync and G-SYNC off.",
        ["nvidia.v3-base-profile-gsync"] = "Applies the MOLDS G-SYNC profile: maximum performance and low latency, with V-Sync and G-SYNC on for smooth, tear-free play.",
        ["nvidia.drs.resizable-bar-on"] = "Turns on Resizable BAR for every game, not only NVIDIA's approved list.",
        ["molds.nvidia.disable-clock-gating"] = "Keeps idle parts of the GPU clocked for faster response when load arrives.",
        ["molds.nvidia.disable-dma-remapping"] = "Turns off DMA remapping for the NVIDIA GPU to cut memory translation overhead.",
        ["molds.nvidia.disable-aspm"] = "Keeps the NVIDIA GPU's PCI Express link at full power to remove wake-up latency.",
        ["molds.nvidia.disable-preemptions"] = "Turns off GPU preemption, so frames are not interrupted mid-render.",
        ["molds.nvidia.disable-hdcp"] = "Turns off the HDCP copy-protection handshake on NVIDIA display outputs.",
        ["molds.nvidia.disable-hidden-power-saving"] = "Turns off hidden NVIDIA power-saving features that lower clocks between frames.",
        ["molds.nvidia.disable-ecc"] = "Turns off ECC memory checking on NVIDIA GPUs that can switch it, freeing VRAM bandwidth.",
        ["molds.nvidia.disable-uvm"] = "Turns off NVIDIA Unified Virtual Memory to cut driver overhead in games.",
        ["nvidia.registry.disable-mpo"] = "Turns off multiplane overlay to fix flicker, black screens and stutter on some setups.",
        ["nvidia.app.disable-driver-update-notifications"] = "Stops the NVIDIA App from showing new-driver notifications.",
        ["molds.nvidia.disable-control-panel-telemetry"] = "Stops the NVIDIA Control Panel from sending usage data.",
        ["molds.nvidia.disable-driver-logging"] = "Turns off NVIDIA driver logging and its background writes.",
        ["molds.nvidia.disable-write-combining"] = "Turns off write-combined CPU access to NVIDIA GPU memory.",
        ["nvidia.registry.tdr-resilience"] = "Gives the GPU 10 seconds to recover from heavy loads before Windows resets the driver.",
        ["nvidia.disable-gpu-activity-tray-icon"] = "Hides the NVIDIA GPU activity icon from the taskbar.",
        ["molds.nvidia.keep-dram-active"] = "Keeps VRAM and GPU power domains active to prevent clock-down stalls.",
        ["molds.nvidia.disable-gc5-gc6"] = "Keeps the GPU out of deep power-down states between frames.",
        ["molds.nvidia.msi-mode"] = "Makes the NVIDIA GPU use message-signaled interrupts for lower interrupt latency.",
        ["molds.nvidia.force-p0"] = "Keeps the NVIDIA GPU in its highest performance state.",
        ["molds.nvidia.services-parent"] = "Turns off the NVIDIA driver services below that games don't need.",
        ["molds.nvidia.service-nvmoduletracker"] = "Turns off the NVIDIA module tracker driver.",
        ["molds.nvidia.service-nvvad"] = "Turns off the NVIDIA Virtual Audio driver.",
        ["molds.nvidia.service-nvvhci"] = "Turns off the NVIDIA virtual USB controller driver.",
        ["molds.nvidia.acpi-d3-elpg"] = "Tunes NVIDIA ACPI, D3 and engine power-gating, so the GPU wakes faster.",
        ["molds.nvidia.direct-flip-vrr"] = "Tightens the NVIDIA Direct Flip and variable refresh timing margins.",
        ["molds.nvidia.per-core-dpc"] = "Spreads NVIDIA driver interrupt work across CPU cores instead of only core 0.",
        ["molds.nvidia.contiguous-memory"] = "Makes the NVIDIA driver prefer contiguous system memory to reduce stutter.",
        ["molds.nvidia.streamline-watchdog"] = "Turns off the NVIDIA driver watchdog and trims its polling.",
        ["molds.nvidia.unlock-perf-limits"] = "Lifts the NVIDIA driver's built-in performance limits.",

        ["molds.intel.disable-dpst"] = "Turns off DPST, so screen brightness and colors stay constant instead of dimming to save power.",
        ["molds.intel.disable-command-center-startup"] = "Stops Intel Graphics Command Center from starting with Windows.",
        ["molds.intel.disable-graphics-software-startup"] = "Stops Intel Graphics Software from starting with Windows.",
        ["molds.intel.disable-psr2"] = "Turns off Panel Self-Refresh 2 on the laptop screen, removing flicker and frame-time hitches.",
        ["molds.intel.msi-mode"] = "Makes the Intel GPU use message-signaled interrupts for lower interrupt latency.",
        ["molds.intel.high-interrupt-priority"] = "Gives the Intel GPU's interrupts high priority, so finished frames are handled first.",
        ["molds.intel.disable-drrs"] = "Stops the laptop panel from lowering its refresh rate on its own, keeping frame pacing steady.",
        ["molds.intel.disable-lace"] = "Turns off adaptive contrast, so brightness and contrast stop shifting with what is on screen.",
        ["molds.intel.disable-psr-on-ac"] = "Keeps the laptop panel out of self-refresh while plugged in, avoiding wake-up hitches.",
        ["molds.power.intel-graphics-max-performance-ac"] = "Runs the Intel GPU at its performance power plan while plugged in.",
        ["molds.advanced.disable-gpu-scheduler-preemption"] = "Lets game and desktop work on the GPU finish without being interrupted midway.",
        ["molds.power.disable-event-processor"] = "Stops the power manager's background event processing, removing periodic CPU wake-ups.",
        ["molds.power.force-platform-tick"] = "Backs the system clock tick with a hardware timer instead of synthetic timers.",
        ["molds.advanced.svchost-split-threshold"] = "Keeps Windows services grouped in fewer processes, saving memory and threads.",
        ["molds.advanced.ntfs-disable-encryption"] = "Turns off EFS file encryption on NTFS drives, removing its file-system overhead.",
        ["molds.advanced.ntfs-memory-usage"] = "Gives NTFS a larger metadata cache, so folders with many files open faster.",
        ["molds.advanced.usb-xhci-msi-mode"] = "Makes the USB controllers use message-signaled interrupts for lower input latency.",
        ["molds.advanced.usb-xhci-interrupt-priority"] = "Gives the USB controllers high interrupt priority, so mouse and keyboard input is handled first.",
        ["molds.advanced.keep-audio-endpoints-awake"] = "Keeps audio devices in full power while idle, so sound starts instantly without a codec wake-up delay or pop.",
    };

    /// <summary>
    /// Simplifies curation that may contain technical detail: keeps the plain statements and
    /// drops the ones carrying technical detail (registry paths, values, versions), when that
    /// still leaves plain text.
    /// </summary>
    public static string Simplify(string description)
    {
        // Null, empty and whitespace-only input skip all processing. This guard also keeps the
        // later sentences[0] access valid. Past this point the trimmed text has at least one
        // non-whitespace character, so the split yields at least one non-empty piece.
        if (string.IsNullOrWhiteSpace(description))
        {
            // Hands the argument back untouched. Null stays null despite the non-nullable
            // parameter type, and whitespace-only text is returned as it came rather than trimmed
            // to empty.
            return description;
        }

        // Trims first so leading or trailing whitespace cannot become an empty first or last
        // piece. It then splits at each whitespace run that follows sentence punctuation and comes
        // before an uppercase ASCII letter. The punctuation stays with the sentence before it and
        // the whitespace itself is dropped. For "Turns off X.  Sets HKLM\Foo = 1. Works well."
        // this gives three pieces. The Length filter discards any empty piece the split could
        // still produce.
        string[] sentences = SentenceBreak().Split(description.Trim())
            .Where(sentence => sentence.Length > 0)
            .ToArray();
        // Keeps, in their original order, only the sentences in which the technical regex finds no
        // match, and at most the first two of those. In the example, "Sets HKLM\Foo = 1." matches
        // on HKLM, the backslash and the equals sign, so plain becomes "Turns off X." and "Works
        // well.". A third or fourth plain sentence would be cut by Take(2) even though it carries
        // no technical marker.
        string[] plain = sentences
            .Where(sentence => !TechnicalSentence().IsMatch(sentence))
            .Take(2)
            .ToArray();
        // Joins the kept sentences with a single space. The original spacing between them and the
        // gap where a dropped sentence sat are both normalized, so the example returns "Turns off
        // X. Works well.". When every sentence is flagged, the first sentence comes back whole,
        // markers included, so the result is never empty for non-blank input. For "Sets HKLM\Foo =
        // 1. Restore later." both pieces are flagged, and "Sets HKLM\Foo = 1." is returned.
        return plain.Length == 0 ? sentences[0] : string.Join(" ", plain);
    }

    /// <summary>
    /// Flags a sentence as technical when any alternative occurs anywhere inside it, as a plain
    /// substring with no word boundaries. Matching is case-sensitive except where a bracket gives
    /// both cases, so "registry" and "Registry" match but "REGISTRY" does not. Because of the
    /// substring rule, "restored" hits both the restore and stored alternatives, "originally" hits
    /// original, and "qualified" hits qualif. "Restarts File Explorer to apply shell changes."
    /// counts as technical through its restart alternative. The double-escaped backslash matches
    /// one literal backslash, and the lone equals sign flags any sentence containing '='.
    /// </summary>
    [GeneratedRegex("not verified|unverified|not guaranteed|not established|qualif|[Rr]estore|MOLDS|benchmark|[Ee]ffective|depends on|[Rr]egistry|HKLM|HKCU|\\\\|DWORD|0x|=|[Ss]tored|audit|receipt|original|[Rr]estart|not measured|[Uu]navailable|edition|[Cc]ompare|measured|evidence|documented|Microsoft documents|[Ww]arning")]
    private static partial Regex TechnicalSentence();

    /// <summary>
    /// Zero-width lookarounds let the split consume only the whitespace. The lookbehind requires
    /// '.', '!' or '?' just before it, and the lookahead requires an ASCII capital just after it.
    /// "Caps at 99 %. 3 cores stay on." is not split, because a digit follows the space. "1.5" is
    /// not split, because no whitespace follows the dot. Abbreviations such as "e.g. Windows" are
    /// split, since the pattern cannot tell them from a sentence end. The GeneratedRegex attribute
    /// has the regex library supply this partial method's body from the pattern, which is why the
    /// class is declared partial.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+(?=[A-Z])")]
    private static partial Regex SentenceBreak();

    /// <summary>
    /// Returns the first non-null description for an id across three sources in priority order, or
    /// null when none has one. The text is returned exactly as stored in its source; Get never
    /// calls Simplify, so callers that want the shortened form must apply it themselves. A null id
    /// throws from the dictionary lookup, because Dictionary.TryGetValue rejects null keys.
    /// </summary>
    public static string? Get(string id)
    {
        // A hashed lookup that ignores case through the table's comparer. Unlike the recipe step
        // below, its cost does not grow with the number of entries.
        if (Curated.TryGetValue(id, out string? curated))
        {
            // A hit here returns at once, even when a recipe or boot element uses the same id.
            // Curated text therefore always shadows the other two sources for any id it lists.
            return curated;
        }

        // Scans every mitigation in order, matching the id without regard to case, as the table
        // does. SingleOrDefault returns null when nothing matches. It throws
        // InvalidOperationException if two mitigations share the id in any casing, so such a
        // duplicate surfaces as an exception from Get rather than a silent pick. The ?. turns a
        // miss into a null description instead of a NullReferenceException.
        string? recipeDescription = ExactRegistryRecipeDefinitions.Mitigations
            .SingleOrDefault(recipe => string.Equals(recipe.Id, id, StringComparison.OrdinalIgnoreCase))?.Description;
        // A matched recipe whose Description is null is treated the same as no match. Lookup then
        // moves on to the boot elements instead of returning null early.
        if (recipeDescription is not null)
        {
            // Recipe text is returned raw. Any registry paths, values or caveat sentences it
            // carries stay in the result, because Get does not pass it through Simplify.
            return recipeDescription;
        }

        // Last source: the boot element entry that BcdBootElementDefinitions.Find returns for the
        // id. If Find returns nothing, or the entry's Description is null, the ?. chain yields
        // null and Get reports that no description exists.
        return BcdBootElementDefinitions.Find(id)?.Description;
    }

    /// <summary>
    /// True whenever Get finds text in any of the three sources, not only in the curated table, so
    /// an id known only to a recipe or boot element also returns true. It runs the full lookup,
    /// including the recipe scan. Calling HasCurated and then Get repeats that work, and any
    /// exception Get throws, such as for duplicate recipe ids, comes through here as well.
    /// </summary>
    public static bool HasCurated(string id) => Get(id) is not null;
}
