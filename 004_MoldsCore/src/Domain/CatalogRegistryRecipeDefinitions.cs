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
    /// A const is a compile-time constant, so every recipe initializer below can use it whatever
    /// order the static fields are initialized in. Changing this text changes the evidence list of
    /// every recipe that references it.
    /// </summary>
    private const string CommunityEvidence =
        "Community-documented value consumed by Windows (no Microsoft policy template); " +
        "listed in the MOLDS v3 catalog.";

    /// <summary>MMCSS share reservation; 10 is the lowest honored value.</summary>
    public static readonly CatalogRegistryRecipe SystemResponsiveness = new(
        id: "molds.advanced.mmcss-system-responsiveness",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile",
                "SystemResponsiveness",
                10)
        ],
        title: "Lower MMCSS Background Reservation",
        description:
            "Sets SystemResponsiveness to 10, so the Multimedia Class Scheduler reserves " +
            "10% instead of the default 20% of CPU time for low-priority work. " +
            "Takes effect after restart.",
        riskTitle: "Background CPU share",
        riskDescription:
            "Background work gets less CPU time while games and audio use MMCSS. " +
            "Lower values are not used: 10 is the lowest value Windows honors. " +
            "Takes effect after restart; a frame-time benefit is not verified.",
        scopeDescription: "This device · MMCSS SystemResponsiveness only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
        [
            "https://learn.microsoft.com/windows/win32/procthread/multimedia-class-scheduler-service",
            "Microsoft documents SystemResponsiveness (default 20) as the share of CPU " +
            "reserved for low-priority tasks.",
            "MOLDS v3 catalog: 10 (level A); 0 or 1 are myths because values below 10 are " +
            "not honored."
        ]);

    /// <summary>Pre-2004 global timer resolution behavior on Windows 11.</summary>
    public static readonly CatalogRegistryRecipe GlobalTimerResolutionRequests = new(
        id: "molds.advanced.global-timer-resolution-requests",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel",
                "GlobalTimerResolutionRequests",
                1)
        ],
        title: "Global Timer Resolution Requests",
        description:
            "Sets GlobalTimerResolutionRequests to 1, so a timer-resolution request from one " +
            "process applies system-wide again, as before Windows 10 2004. Windows 11 only; " +
            "takes effect after restart.",
        riskTitle: "Benchmark experiment",
        riskDescription:
            "A high timer resolution requested by any process then affects the whole system: " +
            "idle power use rises and battery life drops. It helps only together with a timer " +
            "request (such as a MOLDS game session). Compare with a benchmark before keeping " +
            "it. Takes effect after restart.",
        scopeDescription: "This device · kernel GlobalTimerResolutionRequests only",
        catalogLevel: 'X',
        requiresRestart: true,
        evidence:
        [
            CommunityEvidence,
            "Since Windows 10 2004 timer resolution is per process (Microsoft timeBeginPeriod " +
            "documentation); this kernel value exists on Windows 11 and Server 2022.",
            "MOLDS v3 catalog: level X, measured with a benchmark."
        ])
    {
        // 22000 is the first Windows 11 build, which matches the "Windows 11 only" wording in the
        // description. The object initializer runs after the constructor, so the recipe is
        // complete by the time the static field is assigned.
        MinimumBuild = 22000
    };

    /// <summary>Fullscreen optimization switches for every game of the user.</summary>
    public static readonly CatalogRegistryRecipe FullscreenOptimizations = new(
        id: "molds.basic.disable-fullscreen-optimizations",
        hive: CatalogRegistryHive.CurrentUser,
        values:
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
        title: "Disable Fullscreen Optimizations (All Games)",
        description:
            "Turns fullscreen optimizations off for every game of this user, so games that " +
            "request exclusive fullscreen get it. Applies to games started afterwards.",
        riskTitle: "Benchmark experiment",
        riskDescription:
            "Affects every game: Alt+Tab, overlays, HDR and VRR behavior can change and some " +
            "games run worse. The catalog prefers the per-game setting. Compare with a " +
            "benchmark before keeping it.",
        scopeDescription: "Current user · GameConfigStore fullscreen-optimization values only",
        catalogLevel: 'X',
        requiresRestart: false,
        evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level X; affects all games."
        ]);

    /// <summary>Disables execution of the platform-supplied WPBT program.</summary>
    public static readonly CatalogRegistryRecipe Wpbt = new(
        id: "molds.advanced.disable-wpbt",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Session Manager",
                "DisableWpbtExecution",
                1)
        ],
        title: "Disable Firmware-Injected Programs (WPBT)",
        description:
            "Sets DisableWpbtExecution to 1, so Windows no longer runs a program that the " +
            "PC firmware supplies through the Windows Platform Binary Table at boot. Takes " +
            "effect after restart.",
        riskTitle: "OEM boot programs",
        riskDescription:
            "Vendor software that installs itself from firmware at boot (some OEM utilities " +
            "and anti-theft tools) stops being installed or started. Takes effect after " +
            "restart.",
        scopeDescription: "This device · Session Manager DisableWpbtExecution only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level A; breaks OEM anti-theft software that relies on WPBT."
        ]);

    /// <summary>Removes the Explorer startup delay for the current user.</summary>
    public static readonly CatalogRegistryRecipe StartupDelay = new(
        id: "molds.basic.disable-startup-delay",
        hive: CatalogRegistryHive.CurrentUser,
        values:
        [
            new CatalogRegistryValue(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Serialize",
                "StartupDelayInMSec",
                0)
        ],
        title: "Remove Startup App Delay",
        description:
            "Sets StartupDelayInMSec to 0, so Explorer starts the startup apps without its " +
            "built-in delay after sign-in. Takes effect at the next sign-in.",
        riskTitle: "Busier sign-in",
        riskDescription:
            "Startup apps all launch right after sign-in, so the first seconds can be busier " +
            "on slow drives. Takes effect at the next sign-in.",
        scopeDescription: "Current user · Explorer StartupDelayInMSec only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Turns off Recall snapshot saving through Microsoft WindowsAI policy (Copilot+ only).</summary>
    public static readonly CatalogRegistryRecipe RecallSnapshots = new(
        id: "molds.privacy.disable-recall-snapshots",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI",
                "DisableAIDataAnalysis",
                1)
        ],
        title: "Turn Off Recall Snapshots",
        description:
            "Sets the device policy that stops Recall from saving snapshots. Recall exists only on " +
            "Copilot+ PCs; elsewhere the policy has no consumer.",
        riskTitle: "Recall",
        riskDescription:
            "Recall stops saving snapshots. Snapshots already saved are not deleted, and the " +
            "Recall feature itself stays installed. Restore returns the saved policy.",
        scopeDescription: "This device · WindowsAI DisableAIDataAnalysis policy only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-windowsai",
            "Microsoft policy: Turn off saving snapshots for use with Recall " +
            "(DisableAIDataAnalysis).",
            "MOLDS v3 catalog: level S; the removal policy (AllowRecallEnablement) is the " +
            "irreversible variant and is not used."
        ]);

    /// <summary>Disables inking and typing data collection through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe LinguisticData = new(
        id: "molds.privacy.disable-linguistic-data",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\TextInput",
                "AllowLinguisticDataCollection",
                0)
        ],
        title: "Disable Inking and Typing Data Collection",
        description:
            "Sets the device policy that stops sending inking and typing data to improve " +
            "language recognition. Typing insights are a separate row.",
        riskTitle: "Typing data",
        riskDescription:
            "Inking and typing samples are no longer sent to Microsoft; personalized " +
            "recognition improvements from that data stop. Restore returns the saved policy.",
        scopeDescription: "This device · TextInput AllowLinguisticDataCollection policy only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            "Microsoft policy template TextInput.admx: Improve inking and typing recognition " +
            "(Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\TextInput, " +
            "AllowLinguisticDataCollection).",
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Stops cloud push notifications through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe CloudNotifications = new(
        id: "molds.privacy.disable-cloud-notifications",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\CurrentVersion\\PushNotifications",
                "NoCloudApplicationNotification",
                1)
        ],
        title: "Turn Off Notification Network Usage",
        description:
            "Sets the device policy that stops apps from using the network for push " +
            "notifications. Local notifications still appear.",
        riskTitle: "Push notifications",
        riskDescription:
            "Apps that rely on cloud push (mail, chat, calendar, Store apps) stop receiving " +
            "notifications until they are opened. Restore returns the saved policy.",
        scopeDescription:
            "This device · PushNotifications NoCloudApplicationNotification policy only",
        catalogLevel: 'A',
        requiresRestart: false,
        evidence:
        [
            "Microsoft policy: Turn off notifications network usage " +
            "(NoCloudApplicationNotification), listed in Manage connections from Windows " +
            "operating system components to Microsoft services.",
            "MOLDS v3 catalog: level A; some apps stop receiving push notifications."
        ]);

    /// <summary>Opts the user out of NVIDIA control panel usage data.</summary>
    public static readonly CatalogRegistryRecipe NvidiaControlPanelTelemetry = new(
        id: "molds.nvidia.disable-control-panel-telemetry",
        hive: CatalogRegistryHive.CurrentUser,
        values:
        [
            new CatalogRegistryValue(
                "Software\\NVIDIA Corporation\\NVControlPanel2\\Client",
                "OptInOrOutPreference",
                0)
        ],
        title: "Disable NVIDIA Control Panel Telemetry",
        description:
            "Sets the NVIDIA Control Panel usage-data preference of this user to opt out. " +
            "Only on PCs with an NVIDIA display driver.",
        riskTitle: "NVIDIA usage data",
        riskDescription:
            "NVIDIA Control Panel stops sending usage data for this user. Driver, NVIDIA App " +
            "and container telemetry are separate. Restore returns the saved preference.",
        scopeDescription:
            "Current user · NVIDIA Control Panel OptInOrOutPreference only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level S."
        ])
    {
        RequiresNvidia = true
    };

    /// <summary>Shortens app-termination wait times for the user (sign-out/shutdown).</summary>
    public static readonly CatalogRegistryRecipe FastShutdown = new(
        id: "molds.basic.fast-shutdown",
        hive: CatalogRegistryHive.CurrentUser,
        values:
        [
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "WaitToKillAppTimeout",
                0,
                StringData: "2000"),
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "HungAppTimeout",
                0,
                StringData: "1000"),
            new CatalogRegistryValue(
                "Control Panel\\Desktop",
                "AutoEndTasks",
                0,
                StringData: "1")
        ],
        title: "Faster Shutdown",
        description:
            "Shortens how long Windows waits for apps at sign-out and shutdown (2 s), treats " +
            "an app as hung after 1 s and closes open apps automatically. Takes effect at the " +
            "next sign-in.",
        riskTitle: "Unsaved work",
        riskDescription:
            "Open apps are closed automatically at shutdown or sign-out without asking, so " +
            "unsaved work in them can be lost. Takes effect at the next sign-in.",
        scopeDescription:
            "Current user · Control Panel\\Desktop shutdown timeouts only",
        catalogLevel: 'A',
        requiresRestart: false,
        evidence:
        [
            CommunityEvidence,
            "MOLDS v3 catalog: level A."
        ]);

    /// <summary>Fastest keyboard repeat delay and rate for the user.</summary>
    public static readonly CatalogRegistryRecipe KeyboardRepeat = new(
        id: "molds.basic.fast-keyboard-repeat",
        hive: CatalogRegistryHive.CurrentUser,
        values:
        [
            new CatalogRegistryValue(
                "Control Panel\\Keyboard",
                "KeyboardDelay",
                0,
                StringData: "0"),
            new CatalogRegistryValue(
                "Control Panel\\Keyboard",
                "KeyboardSpeed",
                0,
                StringData: "31")
        ],
        title: "Fastest Keyboard Repeat",
        description:
            "Sets the shortest repeat delay and the fastest repeat rate, the same as the " +
            "Keyboard control panel extremes. Takes effect at the next sign-in.",
        riskTitle: "Key repeat",
        riskDescription:
            "Held keys start repeating sooner and repeat faster, which can cause accidental " +
            "repeats while typing. Takes effect at the next sign-in.",
        scopeDescription: "Current user · keyboard repeat delay and rate only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            "Keyboard control panel range: delay 0-3, rate 0-31 " +
            "(SystemParametersInfo SPI_SETKEYBOARDDELAY/SPI_SETKEYBOARDSPEED).",
            "MOLDS v3 catalog: level S."
        ]);

    /// <summary>Turns off Delivery Optimization peer-to-peer traffic through Microsoft policy.</summary>
    public static readonly CatalogRegistryRecipe DeliveryOptimizationPeerToPeer = new(
        id: "molds.network.disable-delivery-optimization-p2p",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization",
                "DODownloadMode",
                0)
        ],
        title: "Disable Delivery Optimization Peering",
        description:
            "Sets Delivery Optimization download mode to HTTP only (0), so this PC no " +
            "longer uploads Windows Update and Store content to, or downloads it from, " +
            "other PCs. Downloads come only from Microsoft.",
        riskTitle: "Update peering",
        riskDescription:
            "This PC stops sharing update and Store downloads with other PCs on the local " +
            "network or the internet, so background upload traffic drops; on slow or " +
            "metered links, updates themselves can download more slowly. Restore returns " +
            "the saved policy.",
        scopeDescription:
            "This device · DeliveryOptimization DODownloadMode policy only",
        catalogLevel: 'S',
        requiresRestart: false,
        evidence:
        [
            "https://learn.microsoft.com/windows/deployment/do/waas-delivery-optimization-reference",
            "Microsoft policy: Download Mode (DODownloadMode); 0 is HTTP only, with no peering.",
            "MOLDS v3 catalog (Network): level S; prevents peer upload that can raise latency. " +
            "NetworkThrottlingIndex, Nagle and autotuning-off are listed as myths and are " +
            "not implemented."
        ]);

    /// <summary>Prefers classic S3 sleep over Modern Standby on firmware that offers S3 (kernel value).</summary>
    public static readonly CatalogRegistryRecipe ModernStandby = new(
        id: "molds.power.disable-modern-standby",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Power",
                "PlatformAoAcOverride",
                0)
        ],
        title: "Disable Modern Standby (S0 Low Power Idle)",
        description:
            "Sets PlatformAoAcOverride to 0, so Windows uses classic S3 sleep instead of " +
            "the Modern Standby (S0 low-power network-connected idle) when the firmware " +
            "offers S3. Takes effect after restart.",
        riskTitle: "Sleep behavior",
        riskDescription:
            "Sleep switches toward classic S3: lid and power-button sleep, resume timing, wake " +
            "timers and connected-standby background work all change. Firmware that exposes no S3 " +
            "state ignores the value. Takes effect after restart; a latency benefit is not verified.",
        scopeDescription: "This device · Control\\Power PlatformAoAcOverride only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
        [
            CommunityEvidence,
            "PlatformAoAcOverride 0 under HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power " +
            "disables the platform Always On/Always Connected (Modern Standby) override; the " +
            "firmware must still offer S3.",
            "MOLDS v3 catalog: level A; no effect where the firmware exposes only Modern Standby."
        ]);

    /// <summary>Adds extra kernel worker threads at boot.</summary>
    public static readonly CatalogRegistryRecipe KernelWorkerThreads = new(
        id: "molds.advanced.optimize-kernel-worker-threads",
        hive: CatalogRegistryHive.LocalMachine,
        values:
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
        title: "Optimize Kernel Worker Threads",
        description:
            "Adds 16 extra critical and 16 extra delayed kernel worker threads under " +
            "Session Manager\\Executive. Takes effect after restart.",
        riskTitle: "Benchmark experiment",
        riskDescription:
            "Extra kernel worker threads use more non-paged pool and help only if kernel " +
            "worker queues are the bottleneck, which is rare; a frame-time or latency benefit " +
            "is not verified. Compare with a benchmark before keeping it. Takes effect after " +
            "restart.",
        scopeDescription:
            "This device · Executive AdditionalCriticalWorkerThreads and " +
            "AdditionalDelayedWorkerThreads only",
        catalogLevel: 'X',
        requiresRestart: true,
        evidence:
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
        id: "molds.power.disable-event-processor",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\Power",
                "EventProcessorEnabled",
                0)
        ],
        title: "Disable Background EventProcessor Cycles",
        description:
            "Sets EventProcessorEnabled to 0, so the Windows power manager stops its background " +
            "power-event processing. Takes effect after restart.",
        riskTitle: "Benchmark experiment",
        riskDescription:
            "Microsoft does not document this kernel value; the power manager's background event " +
            "and energy-estimation work stops, and a latency benefit is not verified. Takes effect " +
            "after restart.",
        scopeDescription: "This device · Control\\Power EventProcessorEnabled only",
        catalogLevel: 'X',
        requiresRestart: true,
        evidence:
        [
            CommunityEvidence,
            "ntoskrnl.exe (Windows 11 build 26200) reads EventProcessorEnabled under " +
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Power; the value is absent on a clean installation.",
            "Corpus .bat records (Oneclick V8.4, Maho) write EventProcessorEnabled 0 (audits/" +
            "power-sleep-hibernation-individual-adjudication-20261010.json)."
        ]);

    /// <summary>Disables NTFS file encryption through the Microsoft-documented fsutil value.</summary>
    public static readonly CatalogRegistryRecipe NtfsDisableEncryption = new(
        id: "molds.advanced.ntfs-disable-encryption",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\FileSystem",
                "NtfsDisableEncryption",
                1)
        ],
        title: "Disable NTFS File Encryption (EFS)",
        description:
            "Sets NtfsDisableEncryption to 1, the same as fsutil behavior set disableencryption 1, " +
            "so NTFS no longer encrypts or decrypts EFS files. Takes effect after restart.",
        riskTitle: "EFS files",
        riskDescription:
            "Files already encrypted with EFS can no longer be opened or decrypted while this is on, " +
            "and nothing new can be encrypted with EFS. BitLocker is a separate feature and keeps working. " +
            "Takes effect after restart.",
        scopeDescription: "This device · FileSystem NtfsDisableEncryption only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
        [
            "https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior",
            "Microsoft fsutil behavior: disableencryption {1|0} disables or enables EFS encryption of " +
            "folders and files on NTFS volumes; 0 is the default.",
            "ntfs.sys (build 26200) reads NtfsDisableEncryption."
        ]);

    /// <summary>Enlarges the NTFS lookaside lists and metadata thresholds (Microsoft-documented fsutil value).</summary>
    public static readonly CatalogRegistryRecipe NtfsMemoryUsage = new(
        id: "molds.advanced.ntfs-memory-usage",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\FileSystem",
                "NtfsMemoryUsage",
                2)
        ],
        title: "Increase NTFS Metadata Cache (NtfsMemoryUsage 2)",
        description:
            "Sets NtfsMemoryUsage to 2, the same as fsutil behavior set memoryusage 2, so NTFS keeps " +
            "larger lookaside lists and memory thresholds for file metadata. Takes effect after restart.",
        riskTitle: "Paged-pool use",
        riskDescription:
            "NTFS uses more paged-pool memory for its caches; on PCs with little RAM this leaves " +
            "less memory for apps. A speed benefit depends on file-heavy workloads and is not " +
            "verified. Takes effect after restart.",
        scopeDescription: "This device · FileSystem NtfsMemoryUsage only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
        [
            "https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior",
            "Microsoft fsutil behavior: memoryusage {1|2}; 1 is the default and 2 increases the NTFS " +
            "lookaside lists and memory thresholds.",
            "ntfs.sys (build 26200) reads NtfsMemoryUsage."
        ]);

    /// <summary>Disables Windows GPU scheduler preemption (kernel value, dxgmms2.sys).</summary>
    public static readonly CatalogRegistryRecipe GpuSchedulerPreemption = new(
        id: "molds.advanced.disable-gpu-scheduler-preemption",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\Scheduler",
                "EnablePreemption",
                0)
        ],
        title: "Disable Windows GPU Scheduler Preemption",
        description:
            "Sets the Windows GPU scheduler's EnablePreemption to 0, so composition and game work on " +
            "every GPU, the Intel GPU included, is no longer interrupted mid-packet. Takes effect after " +
            "restart.",
        riskTitle: "Benchmark experiment",
        riskDescription:
            "Applies to every graphics adapter through the Windows GPU scheduler, not to the Intel " +
            "driver alone. A long GPU job can then hold the GPU until it ends, and a hung job is " +
            "recovered by a display-driver reset (TDR) instead. A smoothness benefit is not verified. " +
            "Takes effect after restart.",
        scopeDescription: "This device · GraphicsDrivers\\Scheduler EnablePreemption only",
        catalogLevel: 'X',
        requiresRestart: true,
        evidence:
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
        id: "molds.advanced.svchost-split-threshold",
        hive: CatalogRegistryHive.LocalMachine,
        values:
        [
            new CatalogRegistryValue(
                "SYSTEM\\CurrentControlSet\\Control",
                "SvcHostSplitThresholdInKB",
                3670016)
            {
                // When this flag is set, the written DWORD is the installed memory in kilobytes,
                // as the description and evidence state, rather than the literal above. The
                // literal 3670016 is 0x380000 KB, or 3.5 GB, which is the default threshold named
                // in the evidence. For example, a PC with 16 GB installed would get 16 × 1024 ×
                // 1024 = 16777216 KB.
                DwordIsInstalledMemoryKilobytes = true
            }
        ],
        title: "Match SvcHost Split Threshold to Installed RAM",
        description:
            "Sets SvcHostSplitThresholdInKB to this PC's installed memory, so Windows keeps " +
            "grouping its services into shared svchost processes instead of splitting each one into " +
            "its own process. Takes effect after restart.",
        riskTitle: "Service isolation",
        riskDescription:
            "Services that share a svchost process also share its failures: one crashing service can " +
            "take the others in the same process down with it. Fewer processes use less memory and " +
            "fewer threads. Takes effect after restart.",
        scopeDescription: "This device · Control SvcHostSplitThresholdInKB only",
        catalogLevel: 'A',
        requiresRestart: true,
        evidence:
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
        // The match is ordinal, so it is case-sensitive and culture-independent:
        // "Molds.advanced.disable-wpbt" finds nothing. An unknown id returns null; since every id
        // listed above is non-null, a null id also returns null. SingleOrDefault throws if two
        // recipes share an id, so ids in All must stay unique. The scan is linear, which is fine
        // for a list this small. All is declared after every recipe field, and static initializers
        // run in textual order, so moving All above them would fill it with nulls.
        return All.SingleOrDefault(
            recipe => string.Equals(recipe.Id, id, StringComparison.Ordinal));
    }
}
