/*
 * Holds a fixed catalog of nineteen registry recipes as static read-only fields. Each one is built
 * with the positional constructor from a hive, the registry values to write, the user-facing text,
 * a level letter ('S', 'A' or 'X'), a restart flag and its evidence lines. A few rows add settings
 * through object initializers. The Control Panel rows pass their data as Text strings with a
 * numeric 0. All gathers the fields in a fixed order, Ids projects that order, and Find looks a
 * recipe up by exact id. C# runs static initializers in textual order, so All and Ids must stay
 * below every recipe field; moved above them, All would hold nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Domain;

/// <summary>
/// The catalog-derived registry recipes: the riskier and benchmark-experiment rows of the MOLDS
/// v3 registry catalog, each with its value, its catalog level and its row evidence. All are
/// reversible registry recipes; none uses a process switch, service state or scheduled task.
/// </summary>
public static class CatalogRegistryRecipeDefinitions
{
    /// <summary>
    /// Shared first evidence line for the rows backed by no Microsoft policy template. Ten of the
    /// nineteen recipes use it: GlobalTimerResolutionRequests, FullscreenOptimizations, Wpbt,
    /// StartupDelay, NvidiaControlPanelTelemetry, FastShutdown, ModernStandby, KernelWorkerThreads,
    /// EventProcessor and GpuSchedulerPreemption. In each of them it is the first Evidence entry,
    /// ahead of that row's own catalog line. Because it is a const, the concatenation is folded at
    /// compile time and every row carries identical text. Editing it changes the evidence shown for
    /// all ten rows at once.
    /// </summary>
    private const string CommunityEvidence =
        "Community-documented value consumed by Windows (no Microsoft policy template); " +
        "listed in the MOLDS v3 catalog.";

    /// <summary>MMCSS share reservation; 10 is the lowest honored value.</summary>
    public static readonly CatalogRegistryRecipe SystemResponsiveness = new(
        Id: "molds.advanced.mmcss-system-responsiveness",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile",
                "SystemResponsiveness",
                10)
        ],
        Name: "Lower MMCSS Background Reservation",
        Description:
            "Sets SystemResponsiveness to 10, so the Multimedia Class Scheduler reserves " +
            "10% instead of the default 20% of CPU time for low-priority work. " +
            "Takes effect after restart.",
        WarningTitle: "Background CPU share",
        Warning:
            "Background work gets less CPU time while games and audio use MMCSS. " +
            "Lower values are not used: 10 is the lowest value Windows honors. " +
            "Takes effect after restart; a frame-time benefit is not verified.",
        ScopeLabel: "This device · MMCSS SystemResponsiveness only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            "https://learn.microsoft.com/windows/win32/procthread/multimedia-class-scheduler-service",
            "Microsoft documents SystemResponsiveness (default 20) as the share of CPU " +
            "reserved for low-priority tasks.",
            "MOLDS v3 catalog: 10 (level A); 0 or 1 are myths because values below 10 are " +
            "not honored."
        ]);

    /// <summary>Pre-2004 global timer resolution behavior on Windows 11.</summary>
    public static readonly CatalogRegistryRecipe GlobalTimerResolutionRequests = new(
        Id: "molds.advanced.global-timer-resolution-requests",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel",
                "GlobalTimerResolutionRequests",
                1)
        ],
        Name: "Global Timer Resolution Requests",
        Description:
            "Sets GlobalTimerResolutionRequests to 1, so a timer-resolution request from one " +
            "process applies system-wide again, as before Windows 10 2004. Windows 11 only; " +
            "takes effect after restart.",
        WarningTitle: "Benchmark experiment",
        Warning:
            "A high timer resolution requested by any process then affects the whole system: " +
            "idle power use rises and battery life drops. It helps only together with a timer " +
            "request (such as a MOLDS game session). Compare with a benchmark before keeping " +
            "it. Takes effect after restart.",
        ScopeLabel: "This device · kernel GlobalTimerResolutionRequests only",
        Level: 'X',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "Since Windows 10 2004 timer resolution is per process (Microsoft timeBeginPeriod " +
            "documentation); this kernel value exists on Windows 11 and Server 2022.",
            "MOLDS v3 catalog: level X, measured with a benchmark."
        ])
    {
        // The object initializer sets MinimumBuild after the positional constructor has run.
        // GlobalTimerResolutionRequests is the only recipe here that sets it. It matches the
        // "Windows 11 only" statement in Description, and Windows 11 build numbers start at 22000.
        // Whatever reads MinimumBuild decides how the limit is applied; this row only declares it.
        // If the Description's supported range changes, this number must change with it so the two
        // stay consistent.
        MinimumBuild = 22000
    };

    /// <summary>Fullscreen optimization switches for every game of the user.</summary>
    public static readonly CatalogRegistryRecipe FullscreenOptimizations = new(
        Id: "molds.basic.disable-fullscreen-optimizations",
        Hive: CatalogRegistryHive.CurrentUser,
        Values:
        [
            new CatalogRegistryValue(
                "System\\GameConfigStore",
                "GameDVR_FSEBehaviorMode",
                2),
            new CatalogRegistryValue(
                "System\\GameConfigStore",
                "GameDVR_FSEBehavior",
                2),
            new CatalogRegistryValue(
                "System\\GameConfigStore",
                "GameDVR_DXGIHonorFSEWindowsCompatible",
                1)
        ],
        Name: "Disable Fullscreen Optimizations (All Games)",
        Description:
            "Turns fullscreen optimizations off for every game of this user, so games that " +
            "request exclusive fullscreen get it. Applies to games started afterwards.",
        WarningTitle: "Benchmark experiment",
        Warning:
            "Affects every game: Alt+Tab, overlays, HDR and VRR behavior can change and some " +
            "games run worse. The catalog prefers the per-game setting. Compare with a " +
            "benchmark before keeping it.",
        ScopeLabel: "Current user · GameConfigStore fullscreen-optimization values only",
        Level: 'X',
        RequiresRestart: false,
        Evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level X; affects all games."
        ]);

    /// <summary>Disables execution of the platform-supplied WPBT program.</summary>
    public static readonly CatalogRegistryRecipe Wpbt = new(
        Id: "molds.advanced.disable-wpbt",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager",
                "DisableWpbtExecution",
                1)
        ],
        Name: "Disable Firmware-Injected Programs (WPBT)",
        Description:
            "Sets DisableWpbtExecution to 1, so Windows no longer runs a program that the " +
            "PC firmware supplies through the Windows Platform Binary Table at boot. Takes " +
            "effect after restart.",
        WarningTitle: "OEM boot programs",
        Warning:
            "Vendor software that installs itself from firmware at boot (some OEM utilities " +
            "and anti-theft tools) stops being installed or started. Takes effect after " +
            "restart.",
        ScopeLabel: "This device · Session Manager DisableWpbtExecution only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level A; breaks OEM anti-theft software that relies on WPBT."
        ]);

    /// <summary>Removes the Explorer startup delay for the current user.</summary>
    public static readonly CatalogRegistryRecipe StartupDelay = new(
        Id: "molds.basic.disable-startup-delay",
        Hive: CatalogRegistryHive.CurrentUser,
        Values:
        [
            new CatalogRegistryValue(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize",
                "StartupDelayInMSec",
                0)
        ],
        Name: "Remove Startup App Delay",
        Description:
            "Sets StartupDelayInMSec to 0, so Explorer starts the startup apps without its " +
            "built-in delay after sign-in. Takes effect at the next sign-in.",
        WarningTitle: "Busier sign-in",
        Warning:
            "Startup apps all launch right after sign-in, so the first seconds can be busier " +
            "on slow drives. Takes effect at the next sign-in.",
        ScopeLabel: "Current user · Explorer StartupDelayInMSec only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Turns off Recall snapshot saving through Microsoft WindowsAI policy (Copilot+ only).</summary>
    public static readonly CatalogRegistryRecipe RecallSnapshots = new(
        Id: "molds.privacy.disable-recall-snapshots",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
                "DisableAIDataAnalysis",
                1)
        ],
        Name: "Turn Off Recall Snapshots",
        Description:
            "Sets the device policy that stops Recall from saving snapshots. Recall exists only on " +
            "Copilot+ PCs; elsewhere the policy has no consumer.",
        WarningTitle: "Recall",
        Warning:
            "Recall stops saving snapshots. Snapshots already saved are not deleted, and the " +
            "Recall feature itself stays installed. Restore returns the saved policy.",
        ScopeLabel: "This device · WindowsAI DisableAIDataAnalysis policy only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-windowsai",
            "Microsoft policy: Turn off saving snapshots for use with Recall " +
            "(DisableAIDataAnalysis).",
            "MOLDS v3 catalog: level S; the removal policy (AllowRecallEnablement) is the " +
            "irreversible variant and is not used."
        ]);

    /// <summary>Disables inking and typing data collection through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe LinguisticData = new(
        Id: "molds.privacy.disable-linguistic-data",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\TextInput",
                "AllowLinguisticDataCollection",
                0)
        ],
        Name: "Disable Inking and Typing Data Collection",
        Description:
            "Sets the device policy that stops sending inking and typing data to improve " +
            "language recognition. Typing insights are a separate row.",
        WarningTitle: "Typing data",
        Warning:
            "Inking and typing samples are no longer sent to Microsoft; personalized " +
            "recognition improvements from that data stop. Restore returns the saved policy.",
        ScopeLabel: "This device · TextInput AllowLinguisticDataCollection policy only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            "Microsoft policy template TextInput.admx: Improve inking and typing recognition " +
            "(Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\TextInput, " +
            "AllowLinguisticDataCollection).",
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Stops cloud push notifications through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe CloudNotifications = new(
        Id: "molds.privacy.disable-cloud-notifications",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\CurrentVersion\\PushNotifications",
                "NoCloudApplicationNotification",
                1)
        ],
        Name: "Turn Off Notification Network Usage",
        Description:
            "Sets the device policy that stops apps from using the network for push " +
            "notifications. Local notifications still appear.",
        WarningTitle: "Push notifications",
        Warning:
            "Apps that rely on cloud push (mail, chat, calendar, Store apps) stop receiving " +
            "notifications until they are opened. Restore returns the saved policy.",
        ScopeLabel:
            "This device · PushNotifications NoCloudApplicationNotification policy only",
        Level: 'A',
        RequiresRestart: false,
        Evidence:
        [
            "Microsoft policy: Turn off notifications network usage " +
            "(NoCloudApplicationNotification), listed in Manage connections from Windows " +
            "operating system components to Microsoft services.",
            "MOLDS v3 catalog: level A; some apps stop receiving push notifications."
        ]);

    /// <summary>Opts the user out of NVIDIA control panel usage data.</summary>
    public static readonly CatalogRegistryRecipe NvidiaControlPanelTelemetry = new(
        Id: "molds.nvidia.disable-control-panel-telemetry",
        Hive: CatalogRegistryHive.CurrentUser,
        Values:
        [
            new CatalogRegistryValue(
                "Software\\NVIDIA Corporation\\NVControlPanel2\\Client",
                "OptInOrOutPreference",
                0)
        ],
        Name: "Disable NVIDIA Control Panel Telemetry",
        Description:
            "Sets the NVIDIA Control Panel usage-data preference of this user to opt out. " +
            "Only on PCs with an NVIDIA display driver.",
        WarningTitle: "NVIDIA usage data",
        Warning:
            "NVIDIA Control Panel stops sending usage data for this user. Driver, NVIDIA App " +
            "and container telemetry are separate. Restore returns the saved preference.",
        ScopeLabel:
            "Current user · NVIDIA Control Panel OptInOrOutPreference only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level S."
        ])
    {
        RequiresNvidia = true
    };

    /// <summary>Shortens app-termination wait times for the user (sign-out/shutdown).</summary>
    public static readonly CatalogRegistryRecipe FastShutdown = new(
        Id: "molds.basic.fast-shutdown",
        Hive: CatalogRegistryHive.CurrentUser,
        Values:
        [
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "WaitToKillAppTimeout",
                0,
                Text: "2000"),
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "HungAppTimeout",
                0,
                Text: "1000"),
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "AutoEndTasks",
                0,
                Text: "1")
        ],
        Name: "Faster Shutdown",
        Description:
            "Shortens how long Windows waits for apps at sign-out and shutdown (2 s), treats " +
            "an app as hung after 1 s and closes open apps automatically. Takes effect at the " +
            "next sign-in.",
        WarningTitle: "Unsaved work",
        Warning:
            "Open apps are closed automatically at shutdown or sign-out without asking, so " +
            "unsaved work in them can be lost. Takes effect at the next sign-in.",
        ScopeLabel:
            "Current user · Control Panel\\Desktop shutdown timeouts only",
        Level: 'A',
        RequiresRestart: false,
        Evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level A."
        ]);

    /// <summary>Fastest keyboard repeat delay and rate for the user.</summary>
    public static readonly CatalogRegistryRecipe KeyboardRepeat = new(
        Id: "molds.basic.fast-keyboard-repeat",
        Hive: CatalogRegistryHive.CurrentUser,
        Values:
        [
            new CatalogRegistryValue(
                "Control Panel\\Keyboard",
                "KeyboardDelay",
                0,
                Text: "0"),
            new CatalogRegistryValue(
                "Control Panel\\Keyboard",
                "KeyboardSpeed",
                0,
                Text: "31")
        ],
        Name: "Fastest Keyboard Repeat",
        Description:
            "Sets the shortest repeat delay and the fastest repeat rate, the same as the " +
            "Keyboard control panel extremes. Takes effect at the next sign-in.",
        WarningTitle: "Key repeat",
        Warning:
            "Held keys start repeating sooner and repeat faster, which can cause accidental " +
            "repeats while typing. Takes effect at the next sign-in.",
        ScopeLabel: "Current user · keyboard repeat delay and rate only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            "Keyboard control panel range: delay 0-3, rate 0-31 " +
            "(SystemParametersInfo SPI_SETKEYBOARDDELAY/SPI_SETKEYBOARDSPEED).",
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Turns off Delivery Optimization peer-to-peer traffic through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe DeliveryOptimizationPeerToPeer = new(
        Id: "molds.network.disable-delivery-optimization-p2p",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization",
                "DODownloadMode",
                0)
        ],
        Name: "Disable Delivery Optimization Peering",
        Description:
            "Sets Delivery Optimization download mode to HTTP only (0), so this PC no " +
            "longer uploads Windows Update and Store content to, or downloads it from, " +
            "other PCs. Downloads come only from Microsoft.",
        WarningTitle: "Update peering",
        Warning:
            "This PC stops sharing update and Store downloads with other PCs on the local " +
            "network or the internet, so background upload traffic drops; on slow or " +
            "metered links, updates themselves can download more slowly. Restore returns " +
            "the saved policy.",
        ScopeLabel:
            "This device · DeliveryOptimization DODownloadMode policy only",
        Level: 'S',
        RequiresRestart: false,
        Evidence:
        [
            "https://learn.microsoft.com/windows/deployment/do/waas-delivery-optimization-reference",
            "Microsoft policy: Download Mode (DODownloadMode); 0 is HTTP only, with no peering.",
            "MOLDS v3 catalog (Network): level S; prevents peer upload that can raise latency. " +
            "NetworkThrottlingIndex, Nagle and autotuning-off are listed as myths and are " +
            "not implemented."
        ]);

    /// <summary>Prefers classic S3 sleep over Modern Standby on firmware that offers S3 (kernel value).</summary>
    public static readonly CatalogRegistryRecipe ModernStandby = new(
        Id: "molds.power.disable-modern-standby",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Power",
                "PlatformAoAcOverride",
                0)
        ],
        Name: "Disable Modern Standby (S0 Low Power Idle)",
        Description:
            "Sets PlatformAoAcOverride to 0, so Windows uses classic S3 sleep instead of " +
            "the Modern Standby (S0 low-power network-connected idle) when the firmware " +
            "offers S3. Takes effect after restart.",
        WarningTitle: "Sleep behavior",
        Warning:
            "Sleep switches toward classic S3: lid and power-button sleep, resume timing, wake " +
            "timers and connected-standby background work all change. Firmware that exposes no S3 " +
            "state ignores the value. Takes effect after restart; a latency benefit is not verified.",
        ScopeLabel: "This device · Control\\Power PlatformAoAcOverride only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "PlatformAoAcOverride 0 under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power " +
            "disables the platform Always On/Always Connected (Modern Standby) override; the " +
            "firmware must still offer S3.",
            "MOLDS v3 catalog: level A; no effect where the firmware exposes only Modern Standby."
        ]);

    /// <summary>Adds extra kernel worker threads at boot.</summary>
    public static readonly CatalogRegistryRecipe KernelWorkerThreads = new(
        Id: "molds.advanced.optimize-kernel-worker-threads",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Executive",
                "AdditionalCriticalWorkerThreads",
                16),
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Executive",
                "AdditionalDelayedWorkerThreads",
                16)
        ],
        Name: "Optimize Kernel Worker Threads",
        Description:
            "Adds 16 extra critical and 16 extra delayed kernel worker threads under " +
            "Session Manager\\Executive. Takes effect after restart.",
        WarningTitle: "Benchmark experiment",
        Warning:
            "Extra kernel worker threads use more non-paged pool and help only if kernel " +
            "worker queues are the bottleneck, which is rare; a frame-time or latency benefit " +
            "is not verified. Compare with a benchmark before keeping it. Takes effect after " +
            "restart.",
        ScopeLabel:
            "This device · Executive AdditionalCriticalWorkerThreads and " +
            "AdditionalDelayedWorkerThreads only",
        Level: 'X',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "ExpWorkerInitialization reads AdditionalCriticalWorkerThreads and " +
            "AdditionalDelayedWorkerThreads under HKLM\\SYSTEM\\CurrentControlSet\\Control\\" +
            "Session Manager\\Executive at boot.",
            "MOLDS v3 catalog: level X, measured with a benchmark; the default is computed by the kernel " +
            "(values absent)."
        ]);

    /// <summary>Stops the power manager's background event processing (kernel value).</summary>
    public static readonly CatalogRegistryRecipe EventProcessor = new(
        Id: "molds.power.disable-event-processor",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Power",
                "EventProcessorEnabled",
                0)
        ],
        Name: "Disable Background EventProcessor Cycles",
        Description:
            "Sets EventProcessorEnabled to 0, so the Windows power manager stops its background " +
            "power-event processing. Takes effect after restart.",
        WarningTitle: "Benchmark experiment",
        Warning:
            "Microsoft does not document this kernel value; the power manager's background event " +
            "and energy-estimation work stops, and a latency benefit is not verified. Takes effect " +
            "after restart.",
        ScopeLabel: "This device · Control\\Power EventProcessorEnabled only",
        Level: 'X',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "ntoskrnl.exe (Windows 11 build 26200) reads EventProcessorEnabled under " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power; the value is absent on a clean installation.",
            "Corpus .bat records (Oneclick V8.4, Maho) write EventProcessorEnabled 0 (audits/" +
            "power-sleep-hibernation-individual-adjudication-20261010.json)."
        ]);

    /// <summary>Disables NTFS file encryption through the Microsoft-documented fsutil value.</summary>
    public static readonly CatalogRegistryRecipe NtfsDisableEncryption = new(
        Id: "molds.advanced.ntfs-disable-encryption",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\FileSystem",
                "NtfsDisableEncryption",
                1)
        ],
        Name: "Disable NTFS File Encryption (EFS)",
        Description:
            "Sets NtfsDisableEncryption to 1, the same as fsutil behavior set disableencryption 1, " +
            "so NTFS no longer encrypts or decrypts EFS files. Takes effect after restart.",
        WarningTitle: "EFS files",
        Warning:
            "Files already encrypted with EFS can no longer be opened or decrypted while this is on, " +
            "and nothing new can be encrypted with EFS. BitLocker is a separate feature and keeps working. " +
            "Takes effect after restart.",
        ScopeLabel: "This device · FileSystem NtfsDisableEncryption only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            "https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior",
            "Microsoft fsutil behavior: disableencryption {1|0} disables or enables EFS encryption of " +
            "folders and files on NTFS volumes; 0 is the default.",
            "ntfs.sys (build 26200) reads NtfsDisableEncryption."
        ]);

    /// <summary>Enlarges the NTFS lookaside lists and metadata thresholds (Microsoft-documented fsutil value).</summary>
    public static readonly CatalogRegistryRecipe NtfsMemoryUsage = new(
        Id: "molds.advanced.ntfs-memory-usage",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\FileSystem",
                "NtfsMemoryUsage",
                2)
        ],
        Name: "Increase NTFS Metadata Cache (NtfsMemoryUsage 2)",
        Description:
            "Sets NtfsMemoryUsage to 2, the same as fsutil behavior set memoryusage 2, so NTFS keeps " +
            "larger lookaside lists and memory thresholds for file metadata. Takes effect after restart.",
        WarningTitle: "Paged-pool use",
        Warning:
            "NTFS uses more paged-pool memory for its caches; on PCs with little RAM this leaves " +
            "less memory for apps. A speed benefit depends on file-heavy workloads and is not " +
            "verified. Takes effect after restart.",
        ScopeLabel: "This device · FileSystem NtfsMemoryUsage only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            "https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior",
            "Microsoft fsutil behavior: memoryusage {1|2}; 1 is the default and 2 increases the NTFS " +
            "lookaside lists and memory thresholds.",
            "ntfs.sys (build 26200) reads NtfsMemoryUsage."
        ]);

    /// <summary>Disables Windows GPU scheduler preemption (kernel value, dxgmms2.sys).</summary>
    public static readonly CatalogRegistryRecipe GpuSchedulerPreemption = new(
        Id: "molds.advanced.disable-gpu-scheduler-preemption",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\Scheduler",
                "EnablePreemption",
                0)
        ],
        Name: "Disable Windows GPU Scheduler Preemption",
        Description:
            "Sets the Windows GPU scheduler's EnablePreemption to 0, so composition and game work on " +
            "every GPU, the Intel GPU included, is no longer interrupted mid-packet. Takes effect after " +
            "restart.",
        WarningTitle: "Benchmark experiment",
        Warning:
            "Applies to every graphics adapter through the Windows GPU scheduler, not to the Intel " +
            "driver alone. A long GPU job can then hold the GPU until it ends, and a hung job is " +
            "recovered by a display-driver reset (TDR) instead. A smoothness benefit is not verified. " +
            "Takes effect after restart.",
        ScopeLabel: "This device · GraphicsDrivers\\Scheduler EnablePreemption only",
        Level: 'X',
        RequiresRestart: true,
        Evidence:
        [
            CommunityEvidence,
            "dxgmms2.sys (the Windows GPU scheduler, build 26200) reads EnablePreemption under " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\Scheduler; the value is absent " +
            "by default (preemption on).",
            "Mismatch recorded (hardware_overhaul_ux12842): the owner asked for EnablePreemption 0 " +
            "in the Intel adapter key; neither the Intel INF nor igdkmdn64.sys reads it there, so the " +
            "Windows scheduler value is offered."
        ]);

    /// <summary>Raises SvcHostSplitThresholdInKB so services keep sharing svchost processes (no services touched).</summary>
    public static readonly CatalogRegistryRecipe SvcHostSplitThreshold = new(
        Id: "molds.advanced.svchost-split-threshold",
        Hive: CatalogRegistryHive.LocalMachine,
        Values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control",
                "SvcHostSplitThresholdInKB",
                3670016)
            {
                // Sets a flag on this one value in the object initializer, after the positional
                // arguments. The row's own Evidence says the number actually written is the PC's
                // installed memory in KB, read through GetPhysicallyInstalledSystemMemory. So the
                // literal 3670016 is not the intended written value. It equals the documented
                // default 0x380000, or 3.5 × 1024 × 1024 = 3670016 KB. No other
                // CatalogRegistryValue in this catalog sets the flag, so every other value is
                // written with the number given in its constructor.
                DwordIsInstalledMemoryKilobytes = true
            }
        ],
        Name: "Match SvcHost Split Threshold to Installed RAM",
        Description:
            "Sets SvcHostSplitThresholdInKB to this PC's installed memory, so Windows keeps " +
            "grouping its services into shared svchost processes instead of splitting each one into " +
            "its own process. Takes effect after restart.",
        WarningTitle: "Service isolation",
        Warning:
            "Services that share a svchost process also share its failures: one crashing service can " +
            "take the others in the same process down with it. Fewer processes use less memory and " +
            "fewer threads. Takes effect after restart.",
        ScopeLabel: "This device · Control SvcHostSplitThresholdInKB only",
        Level: 'A',
        RequiresRestart: true,
        Evidence:
        [
            "https://learn.microsoft.com/windows/application-management/svchost-service-refactoring",
            "Microsoft: services are split into separate svchost processes on PCs with more memory " +
            "than SvcHostSplitThresholdInKB (default 3.5 GB, 0x380000); raising it to the installed " +
            "memory keeps them grouped.",
            "services.exe (build 26200) reads SvcHostSplitThresholdInKB. The value written is " +
            "GetPhysicallyInstalledSystemMemory in KB on this PC."
        ]);

    /// <summary>All registry recipes defined by the catalog.</summary>
    public static IReadOnlyList<CatalogRegistryRecipe> All { get; } =
    [
        SystemResponsiveness,
        GlobalTimerResolutionRequests,
        FullscreenOptimizations,
        Wpbt,
        StartupDelay,
        RecallSnapshots,
        LinguisticData,
        CloudNotifications,
        NvidiaControlPanelTelemetry,
        FastShutdown,
        KeyboardRepeat,
        DeliveryOptimizationPeerToPeer,
        ModernStandby,
        KernelWorkerThreads,
        EventProcessor,
        NtfsDisableEncryption,
        NtfsMemoryUsage,
        GpuSchedulerPreemption,
        SvcHostSplitThreshold
    ];

    /// <summary>The ids of all registry recipes, in definition order.</summary>
    public static IReadOnlyList<string> Ids { get; } =
        [.. All.Select(recipe => recipe.Id)];

    /// <summary>Finds a recipe by id, or null when unknown.</summary>
    public static CatalogRegistryRecipe? Find(string id)
    {
        // Scans All with an ordinal comparison, so matching is exact and case-sensitive. For
        // example, "molds.basic.fast-shutdown" returns FastShutdown, while
        // "Molds.basic.fast-shutdown" returns null. A null id returns null, because string.Equals
        // with one null argument and one non-null argument is false, and every Id here is a
        // non-null literal. SingleOrDefault always walks all nineteen entries to confirm there is
        // no second match. It throws InvalidOperationException if two recipes ever share an id.
        // All nineteen ids are currently distinct, so any new recipe must keep its id unique.
        return All.SingleOrDefault(
            recipe => string.Equals(recipe.Id, id, StringComparison.Ordinal));
    }
}
