/*
 * Turns an optional system scan profile into the GPU Lab screen contract. With no profile it
 * returns a fixed waiting state. With a profile it removes repeated adapter observations, gives
 * each remaining adapter an index-aligned presentation id and row, and reads vendor, power,
 * restart, BitLocker, Safe Mode and network evidence into an ordered list of readiness checks. Any
 * blocking check then decides the status label, the first workflow step's status and
 * CanPrepareReinstall. Static helpers add the driver options, the tool list from GpuToolCatalog,
 * the nine workflow steps and the recommendations, and no state is shared between calls.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

public sealed class GpuLabContractFactory
{
    /// <summary>
    /// Both the waiting and the detected contract go through Validate before the caller receives
    /// them, so a contract built here is never returned without that check.
    /// </summary>
    public GpuLabContract Create(SystemProfile? profile)
    {
        var contract = profile is null ? CreateWaiting() : CreateDetected(profile);
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Power and portability flags stay null rather than false so the screen shows them as unknown.
    /// CreateRecommendations(false, false) drops the four NVIDIA-only entries and uses the
    /// single-vendor wording for per-app GPU preference.
    /// </summary>
    private static GpuLabContract CreateWaiting() => new()
    {
        StatusLabel = "Waiting for GPU scan",
        Summary = "MOLDS will identify every display adapter, driver package, portable safeguards, and restart blocker " +
            "before preparing a driver reinstall.",
        DriverDecisionSummary = "No driver is selected until the GPU, notebook model, workload, and current driver are known.",
        ReadinessChecks =
        [
            Readiness("scan", "Hardware inventory", "Waiting for the read-only system scan.", "Run Smart Scan.",
                GpuLabCheckState.Unknown)
        ],
        Tools = CreateTools(false, "Waiting for scan"),
        Workflow = CreateWorkflow("Waiting for scan"),
        Recommendations = CreateRecommendations(false, false),
        IsPortable = null,
        HasBattery = null,
        IsOnExternalPower = null,
        CanPrepareReinstall = false
    };

    private static GpuLabContract CreateDetected(SystemProfile profile)
    {
        // De-duplication must run before the ids are created, because presentationIds is indexed
        // by the same position as distinctAdapters in the Select below. Reordering or filtering
        // either array alone would pair adapters with the wrong ids.
        var distinctAdapters = DistinctAdaptersForPresentation(profile.GraphicsAdapters);
        var presentationIds = CreatePresentationIds(distinctAdapters);
        var adapters = distinctAdapters
            .Select((item, index) => CreateAdapter(item, profile, presentationIds[index]))
            .ToArray();
        // Ambiguous adapters read as "Other", and those and "Microsoft" labels are excluded, so
        // only real vendor families count toward hybrid. For example, Intel, NVIDIA and a
        // Microsoft basic adapter give two labels and hybrid is true.
        string[] vendorLabels = distinctAdapters
            .Select(ReadVendorLabel)
            .Where(item => item is not ("Microsoft" or "Other"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        bool hasNvidia = adapters.Any(static item => item.IsNvidia);
        bool hybrid = vendorLabels.Length > 1;
        // An observation's identity is its DeviceInstanceId, or its Id when that is blank. Here it
        // counts as missing only when both are blank.
        bool missingIdentity = distinctAdapters.Any(static item =>
            string.IsNullOrWhiteSpace(ReadAdapterObservationIdentity(item)));
        // After de-duplication, one identity can still appear more than once when the observations
        // differ under HashSet equality. Any such repeated identity, compared case-insensitively,
        // is treated as conflicting evidence.
        bool conflictingEvidence = distinctAdapters
            .Select(ReadAdapterObservationIdentity)
            .Where(static identity => !string.IsNullOrWhiteSpace(identity))
            .GroupBy(static identity => identity, StringComparer.OrdinalIgnoreCase)
            .Any(static group => group.Count() > 1);
        bool ambiguousVendor = distinctAdapters.Any(static item =>
            GpuVendorFamilyClassifier.Classify(item).IsAmbiguous);
        var powerEvidence = SystemPowerEvidenceContract.ProjectCapabilities(
            profile.Capabilities,
            profile.PowerSource);
        bool? hasBattery = powerEvidence.HasBattery;
        bool? onExternalPower = powerEvidence.IsOnExternalPower;
        // Portability combines the computer identity flag with battery evidence and stays null
        // when they disagree or are both unknown. The power check below then blocks in that case.
        bool? portable = ResolvePortableState(profile.ComputerIdentity?.IsPortable, hasBattery);
        // Capability strings are parsed with bool.TryParse, so a missing key or any text other
        // than true/false becomes null. Each check below handles null explicitly, and for pending
        // reboot null also blocks.
        bool? pendingReboot = GetCapabilityBoolean(profile, "PendingReboot");
        string? bitLocker = GetCapability(profile, "BitLockerProtectionStatus");
        bool? safeBoot = GetCapabilityBoolean(profile, "SafeModeActive");
        bool? networkAvailable = GetCapabilityBoolean(profile, "NetworkAvailable");

        var checks = new List<GpuLabReadinessCheckContract>();
        // Identity problems take precedence over the adapter count, so even a populated list
        // blocks when one observation lacks identity or conflicts. An empty list falls through to
        // the second blocked branch with its own message.
        checks.Add(missingIdentity || conflictingEvidence || ambiguousVendor
            ? Readiness("inventory", "GPU identity",
                "GPU observations include missing identity or conflicting device/vendor evidence.",
                "Resolve the reported identity or vendor conflict before preparing a driver operation; all observations remain visible.",
                GpuLabCheckState.Blocked, blocking: true)
            : adapters.Length > 0
                ? Readiness("inventory", "GPU identity",
                    $"{adapters.Length} adapter{(adapters.Length == 1 ? string.Empty : "s")} identified with per-device driver evidence.",
                    "Confirm the exact adapter selected inside DDU.", GpuLabCheckState.Ready)
                : Readiness("inventory", "GPU identity", "No display adapter identity was returned.",
                    "Repair device detection before any cleanup.", GpuLabCheckState.Blocked, blocking: true));
        // Running without elevation only asks for review and never blocks, because it is not
        // passed blocking: true.
        checks.Add(profile.IsElevated
            ? Readiness("elevation", "Administrator access", "The scan is running elevated.",
                "Keep elevation only for the confirmed workflow.", GpuLabCheckState.Ready)
            : Readiness("elevation", "Administrator access", "The scan is running as a standard user.",
                "Restart MOLDS as administrator before launching DDU or NVCleanstall.", GpuLabCheckState.Review));
        // Power branches in order: a portable PC on battery blocks, a portable PC with unknown
        // power blocks, and unknown portability blocks. Everything else is Ready, including a
        // desktop whose power source is null or false.
        checks.Add(portable == true && onExternalPower == false
            ? Readiness("power", "External power", "This portable PC is running on battery.",
                "Connect the original or correctly rated power adapter.", GpuLabCheckState.Blocked, blocking: true)
            : portable == true && onExternalPower is null
                ? Readiness("power", "External power", "MOLDS could not confirm external power for this portable PC.",
                    "Connect the original or correctly rated adapter and rescan.", GpuLabCheckState.Blocked, blocking: true)
                : portable is null
                    ? Readiness("power", "External power", "MOLDS could not confirm the device topology and power context.",
                        "Confirm the device type and power source, then rescan.", GpuLabCheckState.Blocked, blocking: true)
                    : Readiness("power", "External power", portable == true
                        ? "Portable safeguards are active and AC power is present."
                        : "Desktop power context detected.", "Keep power stable through both restarts.", GpuLabCheckState.Ready));
        // An unknown pending-restart state blocks just like a confirmed one. Only an explicit
        // false gives Ready.
        checks.Add(pendingReboot == true
            ? Readiness("pending-reboot", "Pending Windows restart", "Windows already has a pending restart.",
                "Restart and rescan before preparing the driver operation.", GpuLabCheckState.Blocked, blocking: true)
            : pendingReboot == false
                ? Readiness("pending-reboot", "Pending Windows restart", "No common pending-restart marker was detected.",
                    "Continue with recovery preparation.", GpuLabCheckState.Ready)
                : Readiness("pending-reboot", "Pending Windows restart", "The pending-restart state could not be confirmed.",
                    "Restart Windows and rescan before preparing the driver operation.", GpuLabCheckState.Blocked, blocking: true));
        checks.Add(CreateBitLockerCheck(bitLocker));
        // This check never blocks. It is Review while Safe Mode is active and Unknown otherwise,
        // whether SafeModeActive parsed to false or was missing.
        checks.Add(Readiness("safe-mode-signin", "Safe Mode sign-in",
            safeBoot == true ? "Windows is currently running in Safe Mode." : "Safe Mode can require the account password instead of Windows Hello PIN.",
            safeBoot == true ? "Finish or recover the staged driver workflow before normal boot." : "Verify the password once in normal mode before rebooting.",
            safeBoot == true ? GpuLabCheckState.Review : GpuLabCheckState.Unknown));
        // The hybrid flag only changes the wording and moves the state to Review, and it never
        // blocks.
        checks.Add(hybrid
            ? Readiness("hybrid", "Hybrid graphics and OEM path",
                "Multiple GPU vendors share the notebook display path.",
                "Preserve the Intel/OEM graphics stack unless it is independently diagnosed; clean only the selected NVIDIA device family.",
                GpuLabCheckState.Review)
            : Readiness("hybrid", "Graphics topology", "A single GPU vendor family is currently reported.",
                "Still verify external displays and audio endpoints after installation.", GpuLabCheckState.Ready));
        // Network state only moves the check between Ready, Review and Unknown. True means an
        // interface exists, not that Internet access was tested.
        checks.Add(networkAvailable == false
            ? Readiness("network", "Driver and tool acquisition", "Windows reports no available network interface.",
                "Download and verify every required package before disconnecting for DDU.", GpuLabCheckState.Review)
            : networkAvailable == true
                ? Readiness("network", "Driver and tool acquisition",
                    "Windows reports an available network interface; Internet reachability is not assumed.",
                    "Disconnect only after the verified driver and both tools are local.", GpuLabCheckState.Ready)
                : Readiness("network", "Driver and tool acquisition",
                    "Network-interface availability could not be confirmed.",
                    "Confirm connectivity during preparation and disconnect only after every package is local.", GpuLabCheckState.Unknown));

        // Only inventory, power and pending-reboot can set IsBlocking, because they are the only
        // checks built with blocking: true.
        bool hasBlocking = checks.Any(static item => item.IsBlocking);
        // A null manufacturer or model concatenates as empty text and Trim removes the leftover
        // space, so only one of the two can appear.
        string device = profile.ComputerIdentity is null
            ? "this PC"
            : (profile.ComputerIdentity.Manufacturer + " " + profile.ComputerIdentity.Model).Trim();
        // The advice depends on whether an NVIDIA adapter exists and then on portability. Only a
        // confirmed portable PC gets the OEM-comparison text naming the device, while null
        // portability asks for the topology to be confirmed first.
        string decision = hasNvidia
            ? portable == true
                ? $"For {device}, compare the ASUS/OEM release with the latest NVIDIA WHQL branch. Game Ready is the "
                + "gaming default; Studio is the reliability-first creator lane."
                : portable == false
                    ? "Use the latest compatible NVIDIA WHQL Game Ready driver for gaming, or Studio when creator-workflow reliability is the priority."
                    : "Confirm the device topology before choosing a compatible NVIDIA WHQL Game Ready or Studio branch."
            : "NVCleanstall and NVIDIA Profile Inspector remain unavailable because no NVIDIA adapter was detected.";

        // In the status, a missing NVIDIA adapter takes precedence over blocking checks. Reinstall
        // preparation needs an NVIDIA adapter, at least one adapter row and no blocking check.
        return new()
        {
            StatusLabel = !hasNvidia
                ? "NVIDIA workflow unavailable"
                : hasBlocking
                    ? "Preparation blocked"
                    : "GPU Lab ready for review",
            Summary = BuildSummary(adapters, hybrid, portable),
            DriverDecisionSummary = decision,
            Adapters = adapters,
            ReadinessChecks = checks,
            DriverOptions = CreateDriverOptions(hasNvidia, portable, hybrid),
            Tools = CreateTools(hasNvidia, "Download not verified yet"),
            Workflow = CreateWorkflow(!hasNvidia
                ? "Unavailable for the detected vendor"
                : hasBlocking
                    ? "Blocked by readiness check"
                    : "Ready to prepare"),
            Recommendations = CreateRecommendations(hasNvidia, hybrid),
            HasNvidiaGpu = hasNvidia,
            IsHybridGraphics = hybrid,
            IsPortable = portable,
            HasBattery = hasBattery,
            IsOnExternalPower = onExternalPower,
            CanPrepareReinstall = hasNvidia && adapters.Length > 0 && !hasBlocking
        };
    }

    /// <summary>
    /// Builds one display row from a single observation, and the caller supplies the presentation
    /// id aligned with it.
    /// </summary>
    private static GpuAdapterContract CreateAdapter(HardwareDevice adapter, SystemProfile profile, string presentationId)
    {
        var classification = GpuVendorFamilyClassifier.Classify(adapter);
        string vendor = ReadVendorLabel(adapter);
        // This scans the raw profile list, not the de-duplicated one. Unlike the hybrid flag, it
        // also counts "Microsoft" and "Other" labels, so an NVIDIA adapter next to any differently
        // labelled adapter is described as part of a hybrid pair.
        bool sameGpuPair = profile.GraphicsAdapters.Any(candidate =>
            !ReadVendorLabel(candidate).Equals(vendor, StringComparison.OrdinalIgnoreCase));
        bool integrated = sameGpuPair && vendor == "Intel";
        // Ambiguous classification wins over every other role. After it comes the Intel-integrated
        // role, then the discrete role for any other vendor in a mixed pair, and finally the
        // single-adapter wording.
        string role = classification.IsAmbiguous
            ? "GPU role not determined"
            : integrated ? "Integrated GPU · hybrid display path"
            : sameGpuPair ? "Discrete GPU · hybrid performance path"
            : "Primary graphics adapter";
        string driverVersion = FormatFriendlyNvidiaDriverVersion(adapter.DriverVersion, vendor);
        // The date and VRAM parts become null when absent or zero, so JoinNonEmpty leaves them out
        // instead of printing empty separators.
        string? driverDate = string.IsNullOrWhiteSpace(adapter.DriverDate) ? null : "Date " + adapter.DriverDate;
        string? vramLabel = adapter.AdapterMemoryBytes is > 0 ? FormatBytes(adapter.AdapterMemoryBytes.Value) : null;
        // When every identity or package part is blank the join yields an empty string, which the
        // initializer replaces with the "unavailable" fallback text.
        string identity = JoinNonEmpty(" · ", adapter.DeviceInstanceId, adapter.HardwareId);
        string packageLabel = JoinNonEmpty(" · ", adapter.DriverInf, adapter.DriverSection, adapter.InstalledDisplayDrivers);
        return new()
        {
            Id = presentationId,
            Name = adapter.Name,
            Vendor = vendor,
            RoleLabel = role,
            DriverLabel = JoinNonEmpty(" · ", driverVersion, driverDate, vramLabel),
            IdentityLabel = string.IsNullOrWhiteSpace(identity) ? "PnP identity unavailable" : identity,
            PackageLabel = string.IsNullOrWhiteSpace(packageLabel) ? "Driver package details unavailable" : packageLabel,
            StatusLabel = string.IsNullOrWhiteSpace(adapter.Status) ? "Reported by Windows" : adapter.Status,
            IsNvidia = vendor == "NVIDIA",
            IsIntegrated = integrated
        };
    }

    /// <summary>
    /// Ambiguous classifications always map to "Other", which CreateDetected excludes from the
    /// vendor-family count.
    /// </summary>
    private static string ReadVendorLabel(HardwareDevice adapter)
    {
        var classification = GpuVendorFamilyClassifier.Classify(adapter);
        return classification.IsAmbiguous ? "Other" : classification.GpuLabVendorLabel;
    }

    /// <summary>
    /// Keeps input order and throws on a null sequence. Adapters with no identity are always kept,
    /// since nothing can prove they repeat. For each identity, compared case-insensitively, a
    /// HashSet drops observations equal to one already kept, while a differing observation with the
    /// same identity is kept. For example, [A, A, B], where B shares A's identity but differs,
    /// gives [A, B].
    /// </summary>
    internal static HardwareDevice[] DistinctAdaptersForPresentation(IEnumerable<HardwareDevice> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        var distinct = new List<HardwareDevice>();
        var usedByIdentity = new Dictionary<string, HashSet<HardwareDevice>>(StringComparer.OrdinalIgnoreCase);

        foreach (var adapter in adapters)
        {
            string identity = ReadAdapterObservationIdentity(adapter);
            if (string.IsNullOrWhiteSpace(identity))
            {
                distinct.Add(adapter);
                continue;
            }

            if (!usedByIdentity.TryGetValue(identity, out var observations))
            {
                observations = [];
                usedByIdentity.Add(identity, observations);
            }

            // HashSet.Add returns false for an equal observation already stored under this
            // identity, and that is how an exact repeat is skipped.
            if (observations.Add(adapter))
            {
                distinct.Add(adapter);
            }
        }

        return distinct.ToArray();
    }

    private static string ReadAdapterObservationIdentity(HardwareDevice adapter) =>
        string.IsNullOrWhiteSpace(adapter.DeviceInstanceId) ? adapter.Id : adapter.DeviceInstanceId;

    /// <summary>
    /// Returns one id for each adapter, in the same order. An Id that is unique case-insensitively
    /// is used as-is. A blank Id becomes gpu-N and a shared Id becomes gpu-observation-N, where N
    /// is the 1-based position. For example, Ids ["a", "a", ""] give ["gpu-observation-1",
    /// "gpu-observation-2", "gpu-3"].
    /// </summary>
    private static string[] CreatePresentationIds(IReadOnlyList<HardwareDevice> adapters)
    {
        var counts = adapters
            .Where(static adapter => !string.IsNullOrWhiteSpace(adapter.Id))
            .GroupBy(static adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // The set starts with every real Id, so a generated id can never equal one. A real Id
        // "gpu-3" would push the third example row to "gpu-3-row", and the loop keeps appending
        // the suffix until the id is unused.
        var used = counts.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return adapters.Select((adapter, index) =>
        {
            if (!string.IsNullOrWhiteSpace(adapter.Id) && counts[adapter.Id] == 1)
            {
                return adapter.Id;
            }

            string prefix = string.IsNullOrWhiteSpace(adapter.Id)
                ? $"gpu-{index + 1}"
                : $"gpu-observation-{index + 1}";
            string candidate = prefix;
            while (!used.Add(candidate))
            {
                candidate += "-row";
            }

            return candidate;
        }).ToArray();
    }

    /// <summary>
    /// Returns nothing without an NVIDIA adapter. The OEM option is added first only for a
    /// confirmed portable PC, and hybrid graphics makes it a required checkpoint. Game Ready is the
    /// only option marked as default.
    /// </summary>
    private static IReadOnlyList<GpuDriverOptionContract> CreateDriverOptions(bool hasNvidia, bool? portable, bool isHybrid)
    {
        if (!hasNvidia)
        {
            return [];
        }

        var options = new List<GpuDriverOptionContract>();
        if (portable == true)
        {
            options.Add(new()
            {
                Id = "oem",
                Title = "OEM-certified notebook driver",
                RecommendationLabel = isHybrid ? "Required compatibility checkpoint" : "Compatibility fallback",
                BestFor = "MUX, Advanced Optimus, panel brightness, sleep, USB-C display paths, and vendor utilities.",
                DecisionRule = "Prefer it when the generic NVIDIA branch breaks an OEM-controlled notebook function.",
                IsDefault = false
            });
        }

        options.Add(new()
        {
            Id = "game-ready",
            Title = "Latest compatible Game Ready WHQL",
            RecommendationLabel = "Gaming default",
            BestFor = "Day-one game, patch, DLC, Reflex, DLSS, and gaming-profile support.",
            DecisionRule = "Use the current WHQL release unless its release notes list a relevant open issue or the measured candidate regresses.",
            IsDefault = true
        });
        options.Add(new()
        {
            Id = "studio",
            Title = "Latest compatible Studio WHQL",
            RecommendationLabel = "Creator reliability lane",
            BestFor = "Video editing, animation, photography, 3D, livestreaming, and multi-application creator workflows.",
            DecisionRule = "Choose it when creative-app stability matters more than day-one game tuning.",
            IsDefault = false
        });
        return options;
    }

    /// <summary>
    /// Builds one entry for each catalog definition. The supplied status is shown only when NVIDIA
    /// is present, and otherwise every tool reads "Not applicable". The "ddu" id gets the
    /// clean-and-restart boundary, and every other id gets the NVIDIA package-selection boundary.
    /// </summary>
    private static IReadOnlyList<GpuToolContract> CreateTools(bool hasNvidia, string status) =>
        GpuToolCatalog.All.Select(definition => new GpuToolContract
        {
            Id = definition.Id,
            DisplayName = definition.DisplayName,
            Version = definition.Version,
            ExpectedSha256 = definition.ExpectedSha256,
            IntegritySource = definition.IntegritySource,
            StatusLabel = !hasNvidia ? "Not applicable" : status,
            UsageBoundary = definition.Id == "ddu"
                ? "User-controlled clean and restart; never run for every routine driver update."
                : "User-controlled NVIDIA package selection; no unsigned rebuild, MPO disable, MSI change, or component removal is preselected.",
            IsApplicable = hasNvidia
        }).ToArray();

    /// <summary>
    /// Nine fixed steps in which only the first step's status comes from the caller. Steps 6 and 7
    /// are the only ones marked as needing a restart and as running an external tool.
    /// </summary>
    private static IReadOnlyList<GpuWorkflowStepContract> CreateWorkflow(string initialStatus) =>
    [
        Step(1, "audit", "Identify the exact graphics topology", "Record every GPU, PnP identity, installed version, INF package, Windows build, HAGS state, power, and restart context.", initialStatus),
        Step(2, "driver", "Choose and download the driver first", "Compare OEM, latest Game Ready WHQL, and Studio WHQL for this exact notebook/GPU and keep the selected installer locally.", "Manual decision required"),
        Step(3, "tools", "Acquire verified tools", "Acquire DDU and NVCleanstall through the approved publisher sources; verify the selected release against its exact SHA-256 reference. Keep the pinned fallback when a newer release cannot be verified.", "Hash verification required"),
        Step(4, "recovery", "Create the recovery bundle", "Export the display-driver inventory, adapter evidence, GPU Registry branches, customized NVIDIA profiles when available, and workflow manifest before cleanup.", "Not prepared"),
        Step(5, "preflight", "Confirm recovery key, password, AC, and offline plan", "Keep the BitLocker recovery key available, verify the account password in normal mode, close applications, and disconnect only after all packages are local.", "User confirmation required"),
        Step(6, "ddu", "Clean the selected vendor in Safe Mode", "Use DDU Clean and restart for the selected NVIDIA family. Preserve the Intel/OEM stack on hybrid notebooks unless separately diagnosed.", "External tool · user controlled", restart: true, external: true),
        Step(7, "install", "Review and install selected components", "Review NVCleanstall components against the display, audio, USB-C, and notebook features you use. Keep required OEM components and the original digital signature.", "External tool · user controlled", restart: true, external: true),
        Step(8, "validate", "Validate after normal boot", "Confirm both GPUs, driver version, Device Manager status, display paths, refresh rate, VRR/HDR, audio, sleep, brightness, external monitors, and Event Viewer stability.", "Post-restart evidence required"),
        Step(9, "profiles", "Apply only measured per-game policy", "Back up customized profiles, keep global defaults, prefer in-game Reflex, and test any HAGS, synchronization, frame-limit, or power-policy candidate per game.", "Benchmark gated")
    ];

    /// <summary>
    /// Starts with ten recommendations. Without NVIDIA the four that tune NVIDIA driver behaviour
    /// are removed, leaving six, and hybrid graphics only changes the per-app GPU preference text.
    /// </summary>
    private static IReadOnlyList<GpuOptimizationRecommendationContract> CreateRecommendations(bool hasNvidia, bool isHybrid)
    {
        var recommendations = new List<GpuOptimizationRecommendationContract>
        {
            Recommendation("global-defaults", "Global driver profile", "Global", "Keep NVIDIA global 3D settings at driver defaults.", "Global hidden imports are driver-version-specific and can silently affect every game and application.", "Low risk", false),
            Recommendation("hags", "Hardware-accelerated GPU scheduling", "Windows · restart required", "Use only when Windows exposes support, then compare the same repeatable scene on and off.", "HAGS changes a fundamental scheduler path; support depends on both hardware and the installed WDDM driver.", "Benchmark required", true),
            Recommendation("gpu-preference", "Per-app high-performance GPU", "Per game", isHybrid ? "Bind each game to the discrete GPU through Windows Graphics settings when needed." : "Leave automatic selection unless an application chooses the wrong adapter.", "Per-app routing is safer than forcing one global GPU path on a hybrid notebook.", "Low risk", false),
            Recommendation("reflex", "NVIDIA Reflex", "Per supported game", "Prefer in-game Reflex. Use Boost only when its small latency gain justifies higher clocks, temperature, and power.", "Reflex coordinates the game engine and render queue and overrides driver Ultra Low Latency behavior.", "Thermal review", true),
            Recommendation("low-latency", "Driver Low Latency Mode", "Per game", "Leave Off for Reflex games; test On or Ultra only for a compatible non-Reflex game.", "A global Ultra setting is redundant with Reflex and is not a universal DirectX 12/Vulkan latency solution.", "Benchmark required", true),
            Recommendation("sync", "G-SYNC, V-SYNC, and frame limiting", "Per display and game", "Choose either minimum-latency tearing or a validated tear-free VRR policy; do not force one global combination.", "The correct V-SYNC path differs for windowed mode and Microsoft Hybrid notebooks, and Reflex can manage the cap below refresh.", "Compatibility review", true),
            Recommendation("power", "Power management mode", "Per game", "Keep normal/driver-managed power globally; use Prefer maximum performance only for a game that downclocks incorrectly and passes thermal validation.", "Prefer maximum performance can increase power use and temperature while the application profile is active; review notebook thermals.", "Thermal review", true),
            Recommendation("shader", "Shader cache", "Driver managed", "Keep the supported driver default and clear it only while diagnosing corruption or a driver transition problem.", "Routine cache deletion can cause recompilation stutter; it is not a general latency optimization.", "Low risk", false),
            Recommendation("mpo-msi", "MPO and MSI mode", "Diagnostic only", "Do not change globally. Test only against a repeatable symptom with an exact per-device backup and restore.", "MPO is part of the Windows presentation path and MSI support is a per-device capability, not a universal NVIDIA tweak.", "Advanced", true),
            Recommendation("oc-uv", "Overclocking and undervolting", "Manual advanced lab", "Keep outside automatic optimization and require temperature, effective-clock, error, memory-stability, and repeatable benchmark evidence.", "Offsets and voltage curves are silicon-, VBIOS-, cooling-, and workload-specific.", "High risk", true)
        };
        if (!hasNvidia)
        {
            recommendations.RemoveAll(static item => item.Id is "reflex" or "low-latency" or "sync" or "power");
        }
        return recommendations;
    }

    /// <summary>
    /// The capability value must match "Protected" or "Unprotected" exactly, including case. Null
    /// and any other text give Unknown, and no branch blocks.
    /// </summary>
    private static GpuLabReadinessCheckContract CreateBitLockerCheck(string? value) => value switch
    {
        "Protected" => Readiness("bitlocker", "BitLocker recovery", "The operating-system volume reports active protection.", "Verify that the recovery key is accessible before Safe Mode. Do not store the key in MOLDS.", GpuLabCheckState.Review),
        "Unprotected" => Readiness("bitlocker", "BitLocker recovery", "The operating-system volume reports no active BitLocker protection.", "Keep a normal backup before driver cleanup.", GpuLabCheckState.Ready),
        _ => Readiness("bitlocker", "BitLocker recovery", "BitLocker protection could not be confirmed.", "Check Windows Device encryption/BitLocker and make the recovery key available before Safe Mode.", GpuLabCheckState.Unknown)
    };

    /// <summary>
    /// With no adapters it returns the blocked wording. Otherwise adapter names are joined with " +
    /// ", and null portability gives the "unconfirmed" safeguards phrase.
    /// </summary>
    private static string BuildSummary(IReadOnlyList<GpuAdapterContract> adapters, bool hybrid, bool? portable)
    {
        if (adapters.Count == 0)
        {
            return "GPU Lab is blocked because Windows did not return a trustworthy display-adapter identity.";
        }
        string names = string.Join(" + ", adapters.Select(static item => item.Name));
        string topology = hybrid ? "hybrid graphics" : "single-vendor graphics";
        string device = portable switch
        {
            true => "portable safeguards",
            false => "desktop safeguards",
            _ => "unconfirmed power and topology safeguards"
        };
        return $"Detected {names} · {topology} · {device}. Cleanup remains device-selective and every driver/profile decision is evidence-gated.";
    }

    /// <summary>
    /// The identity flag true always wins. A false identity is accepted only when battery evidence
    /// is also false, since a detected or unknown battery leaves it null. With no identity flag,
    /// only a detected battery gives true. For example, (null, false) gives null.
    /// </summary>
    private static bool? ResolvePortableState(bool? identityPortable, bool? hasBattery)
    {
        if (identityPortable == true)
        {
            return true;
        }

        if (identityPortable == false)
        {
            return hasBattery == false ? false : null;
        }

        return hasBattery == true ? true : null;
    }

    private static string FormatFriendlyNvidiaDriverVersion(string? version, string vendor)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "Driver version unavailable";
        }

        // Version.TryParse reports a missing third or fourth component as -1, so the two checks
        // ensure both parts exist before they are used.
        if (vendor == "NVIDIA"
            && Version.TryParse(version, out var parsed)
            && parsed.Build >= 0
            && parsed.Revision >= 0)
        {
            // The last digit of the build and the revision form the friendly number. For
            // 32.0.15.6094, 5 * 100 + 60 gives 560 and 94 remains, so it prints "NVIDIA 560.94 ·
            // Windows 32.0.15.6094".
            int friendlyBuild = (parsed.Build % 10) * 100 + (parsed.Revision / 100);
            int friendlyRevision = parsed.Revision % 100;
            // Results outside 300 to 999, and all non-NVIDIA versions, fall through to the plain
            // "Driver" prefix.
            if (friendlyBuild is >= 300 and <= 999)
            {
                return $"NVIDIA {friendlyBuild}.{friendlyRevision:00} · Windows {version}";
            }
        }

        return "Driver " + version;
    }

    /// <summary>
    /// Values of 1 GiB or more print in GiB with up to two decimals, for example 4294967296 gives
    /// "4 GiB". Smaller values round to whole MiB, for example 536870912 gives "512 MiB".
    /// </summary>
    private static string FormatBytes(ulong bytes) =>
        bytes >= 1024UL * 1024 * 1024
            ? $"{bytes / 1073741824.0:0.##} GiB WMI-reported VRAM (may be truncated)"
            : $"{bytes / 1048576.0:0} MiB WMI-reported VRAM (may be truncated)";

    /// <summary>
    /// A missing key gives null rather than throwing, and every capability-based check treats null
    /// as unknown.
    /// </summary>
    private static string? GetCapability(SystemProfile profile, string key) =>
        profile.Capabilities.TryGetValue(key, out string? value) ? value : null;

    private static bool? GetCapabilityBoolean(SystemProfile profile, string key) =>
        bool.TryParse(GetCapability(profile, key), out bool parsed) ? parsed : null;

    /// <summary>
    /// Null and whitespace entries are skipped. If all entries are blank the result is an empty
    /// string, which callers check for.
    /// </summary>
    private static string JoinNonEmpty(string separator, params string?[] values) =>
        string.Join(separator, values.Where(static item => !string.IsNullOrWhiteSpace(item)));

    /// <summary>
    /// Checks are non-blocking unless a caller passes blocking: true, and only that flag counts
    /// toward hasBlocking.
    /// </summary>
    private static GpuLabReadinessCheckContract Readiness(string id, string title, string summary, string action, GpuLabCheckState state, bool blocking = false) =>
        new()
        {
            Id = id,
            Title = title,
            Summary = summary,
            Action = action,
            State = state,
            IsBlocking = blocking
        };

    /// <summary>
    /// Restart and external-tool flags default to false, so only the steps that set them explicitly
    /// carry either marker.
    /// </summary>
    private static GpuWorkflowStepContract Step(int number, string id, string title, string description, string status, bool restart = false, bool external = false) =>
        new()
        {
            Number = number,
            Id = id,
            Title = title,
            Description = description,
            StatusLabel = status,
            RequiresRestart = restart,
            IsExternalToolStep = external
        };

    private static GpuOptimizationRecommendationContract Recommendation(string id, string title, string scope, string recommendation, string rationale, string risk, bool benchmark) =>
        new()
        {
            Id = id,
            Title = title,
            ScopeLabel = scope,
            Recommendation = recommendation,
            Rationale = rationale,
            RiskLabel = risk,
            RequiresBenchmark = benchmark
        };
}
