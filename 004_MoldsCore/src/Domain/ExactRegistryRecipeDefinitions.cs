namespace Molds.Core.Domain;

/// <summary>
/// The curated exact registry recipes: each names its values, scope, catalog level and evidence.
/// Recipes that pair with an existing catalog tweak carry that tweak's id, so the recipe upgrades
/// it instead of adding a second row.
/// </summary>
public static class ExactRegistryRecipeDefinitions
{
    private const string ChromePolicies = @"SOFTWARE\Policies\Google\Chrome";
    private const string EdgePolicies = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string BravePolicies = @"SOFTWARE\Policies\BraveSoftware\Brave";
    private const string FirefoxPolicies = @"SOFTWARE\Policies\Mozilla\Firefox";
    private const string GpuPreferences = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string ObsPerfOptions = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\obs64.exe\PerfOptions";
    private const string MemoryManagement = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string Kernel = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string ConsentStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private const string BrowserRestart = " Takes effect after the browser restarts; Restore returns the saved original.";
    private const string ChromeEvidence = "https://chromeenterprise.google/policies/#";
    private const string EdgeEvidence = "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies#";
    private const string FirefoxEvidence = "https://mozilla.github.io/policy-templates/#";
    private const string GpuPreferenceEvidence =
        "Windows Settings > System > Display > Graphics stores each per-app choice as a UserGpuPreferences value named by the program path: GpuPreference=1; is Power saving, GpuPreference=2; is High performance.";

    /// <summary>
    /// The edition difference shown before a machine policy that Windows Home does not apply; null
    /// on editions that apply it.
    /// </summary>
    public static string? ProPolicyNote(WindowsEditionClass edition) => edition switch
    {
        WindowsEditionClass.Home =>
            "Windows Home does not apply this Group Policy setting; the value is stored but may have no effect.",
        WindowsEditionClass.Unknown =>
            "The Windows edition could not be read; on Windows Home this policy may have no effect.",
        _ => null,
    };

    public static readonly ExactRegistryRecipe ChromeShoppingList = Browser("apps.chrome.disable-shopping-list-policy",
        "Disable Chrome shopping list (policy only)", "Requests no Chrome shopping list and price tracking.",
        ChromePolicies, "ShoppingListEnabled", 0, "Chrome", ChromeEvidence + "ShoppingListEnabled");

    public static readonly ExactRegistryRecipe ChromeMediaRecommendations = Browser("apps.chrome.disable-media-recommendations-policy",
        "Disable Chrome media recommendations (policy only)", "Requests no media recommendations on the Chrome new tab page.",
        ChromePolicies, "MediaRecommendationsEnabled", 0, "Chrome", ChromeEvidence + "MediaRecommendationsEnabled");

    public static readonly ExactRegistryRecipe EdgeSidebar = Browser("apps.edge.disable-sidebar-policy",
        "Disable Edge sidebar (policy only)", "Requests no Microsoft Edge sidebar.",
        EdgePolicies, "HubsSidebarEnabled", 0, "Edge", EdgeEvidence + "hubssidebarenabled");

    public static readonly ExactRegistryRecipe EdgeShoppingAssistant = Browser("apps.edge.disable-shopping-assistant-policy",
        "Disable Edge shopping assistant (policy only)", "Requests no shopping features in Microsoft Edge.",
        EdgePolicies, "EdgeShoppingAssistantEnabled", 0, "Edge", EdgeEvidence + "edgeshoppingassistantenabled");

    public static readonly ExactRegistryRecipe EdgePersonalizationReporting = Browser("apps.edge.disable-personalization-reporting-policy",
        "Disable Edge personalization reporting (policy only)", "Requests that Microsoft Edge does not send browsing history for personalization.",
        EdgePolicies, "PersonalizationReportingEnabled", 0, "Edge", EdgeEvidence + "personalizationreportingenabled");

    public static readonly ExactRegistryRecipe EdgeRecommendations = Browser("apps.edge.disable-recommendations-policy",
        "Disable Edge recommendations (policy only)", "Requests no recommendations and promotional notifications from Microsoft Edge.",
        EdgePolicies, "ShowRecommendationsEnabled", 0, "Edge", EdgeEvidence + "showrecommendationsenabled");

    public static readonly ExactRegistryRecipe EdgeUserFeedback = Browser("apps.edge.disable-user-feedback-policy",
        "Disable Edge feedback (policy only)", "Requests that the Microsoft Edge feedback feature is unavailable.",
        EdgePolicies, "UserFeedbackAllowed", 0, "Edge", EdgeEvidence + "userfeedbackallowed");

    public static readonly ExactRegistryRecipe EdgeSpotlight = Browser("apps.edge.disable-spotlight-recommendations-policy",
        "Disable Edge Spotlight recommendations (policy only)", "Requests no Spotlight experiences and recommendations in Microsoft Edge.",
        EdgePolicies, "SpotlightExperiencesAndRecommendationsEnabled", 0, "Edge", EdgeEvidence + "spotlightexperiencesandrecommendationsenabled");

    public static readonly ExactRegistryRecipe FirefoxStudies = Browser("apps.firefox.disable-studies-policy",
        "Disable Firefox studies (policy only)", "Requests that Firefox does not run Shield studies.",
        FirefoxPolicies, "DisableFirefoxStudies", 1, "Firefox", FirefoxEvidence + "disablefirefoxstudies");

    public static readonly ExactRegistryRecipe ObsHighPerformanceGpu = GpuPreference("apps.obs.high-performance-gpu",
        "Run OBS Studio on the high-performance GPU", "Stores the Windows graphics preference High performance for OBS Studio (obs64.exe).",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio", "bin", "64bit", "obs64.exe"), 2,
        "OBS Studio");

    public static readonly ExactRegistryRecipe StreamlabsHighPerformanceGpu = GpuPreference("apps.streamlabs.high-performance-gpu",
        "Run Streamlabs on the high-performance GPU", "Stores the Windows graphics preference High performance for Streamlabs Desktop.",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Streamlabs OBS", "Streamlabs OBS.exe"), 2,
        "Streamlabs Desktop");

    /// <summary>The members that app suites add beyond the browser and capture recipes above.</summary>
    public static IReadOnlyList<ExactRegistryRecipe> AppSuiteExpansion { get; } =
    [
        Browser("apps.brave.disable-network-prediction-policy", "Disable Brave network prediction (policy only)",
            "Requests no DNS prefetching or preconnections in Brave.", BravePolicies, "NetworkPredictionOptions", 2, "Brave",
            ChromeEvidence + "NetworkPredictionOptions"),
        Browser("apps.chrome.disable-network-prediction-policy", "Disable Chrome network prediction (policy only)",
            "Requests no DNS prefetching or preconnections in Chrome.", ChromePolicies, "NetworkPredictionOptions", 2, "Chrome",
            ChromeEvidence + "NetworkPredictionOptions"),
        Browser("apps.edge.disable-network-prediction-policy", "Disable Edge network prediction (policy only)",
            "Requests no DNS prefetching or preconnections in Microsoft Edge.", EdgePolicies, "NetworkPredictionOptions", 2, "Edge",
            EdgeEvidence + "networkpredictionoptions"),
        Browser("apps.edge.enable-sleeping-tabs-policy", "Keep Edge sleeping tabs on (policy only)",
            "Requests that Microsoft Edge puts background tabs to sleep.", EdgePolicies, "SleepingTabsEnabled", 1, "Edge",
            EdgeEvidence + "sleepingtabsenabled"),
        Browser("apps.firefox.disable-network-prediction-policy", "Disable Firefox network prediction (policy only)",
            "Requests no DNS prefetching or link prediction in Firefox.", FirefoxPolicies, "NetworkPrediction", 0, "Firefox",
            FirefoxEvidence + "networkprediction"),
        Browser("apps.firefox.disable-feedback-commands-policy", "Disable Firefox feedback commands (policy only)",
            "Requests that the Firefox Help menu offers no feedback commands.", FirefoxPolicies, "DisableFeedbackCommands", 1, "Firefox",
            FirefoxEvidence + "disablefeedbackcommands"),
        GpuPreference("apps.steam.webhelper-power-saving-gpu", "Run the Steam web helper on the power-saving GPU",
            "Stores the Windows graphics preference Power saving for steamwebhelper.exe, which draws the Steam client.",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "bin", "cef", "cef.win7x64", "steamwebhelper.exe"), 1,
            "Steam"),
        GpuPreference("apps.spotify.power-saving-gpu", "Draw Spotify on the power-saving GPU",
            "Stores the Windows graphics preference Power saving for the Spotify desktop app.",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spotify", "Spotify.exe"), 1,
            "Spotify"),
        new("apps.obs.above-normal-priority", "Start OBS Studio at Above normal priority",
            "Stores an Image File Execution Options CPU priority class of Above normal for obs64.exe, so capture keeps up while a game runs.",
            [new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, ObsPerfOptions, "CpuPriorityClass", 6)],
            "This device · obs64.exe PerfOptions CpuPriorityClass only", 'A',
            [
                "Image File Execution Options PerfOptions CpuPriorityClass sets the priority class a program starts with: 1 Idle, 2 Normal, 3 High, 5 Below normal, 6 Above normal.",
                "Takes effect the next time OBS Studio starts; Restore returns the saved original."
            ]),
    ];

    public static readonly ExactRegistryRecipe DiagnosticData = new("molds.privacy.disable-telemetry", "Disable Telemetry",
        "Requests restrictive Windows diagnostic-data configuration. The effect depends on the Windows edition and other policies; effective data collection is not verified.",
        [
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
            Cu(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", 0),
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "MaxTelemetryAllowed", 1),
        ],
        "This device and user · DataCollection AllowTelemetry and MaxTelemetryAllowed only", 'S',
        [
            "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-system#allowtelemetry",
            "AllowTelemetry policy value 0 means Diagnostic data off only on supporting editions; on other editions it has Required-level meaning."
        ])
    {
        KeepsCatalogMetadata = true,
        EditionNote = edition => edition is WindowsEditionClass.EnterpriseOrEducation
            ? null
            : "Only Enterprise and Education editions turn diagnostic data fully off; this edition treats the request as Required.",
    };

    public static readonly ExactRegistryRecipe Ceip = new("molds.privacy.disable-ceip", "Disable Customer Experience Improvement Program",
        "Opts Windows out of the Customer Experience Improvement Program.",
        [
            Lm(@"SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0),
            Lm(@"SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable", 0),
        ],
        "This device · SQMClient CEIPEnable policy and preference only", 'S',
        ["https://learn.microsoft.com/en-us/windows/privacy/manage-connections-from-windows-operating-system-components-to-microsoft-services"])
    {
        KeepsCatalogMetadata = true,
    };

    public static readonly ExactRegistryRecipe UserActivityHistory = new("molds.privacy.disable-activity-history", "Disable User Activity History",
        "Configures the device policies that disallow publishing and uploading Windows User Activities; effective behavior depends on Windows and management policy.",
        [
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0),
            Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0),
        ],
        "This device · System PublishUserActivities and UploadUserActivities policies only", 'S',
        [
            "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#publishuseractivities",
            "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-privacy#uploaduseractivities"
        ])
    {
        KeepsCatalogMetadata = true,
    };

    public static readonly ExactRegistryRecipe OnlineTips = new("molds.privacy.disable-online-tips", "Disable Online Tips",
        "Configures Settings online tips off and hides the security and maintenance health icon.",
        [
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "AllowOnlineTips", 0),
            Lm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "HideSCAHealth", 1),
        ],
        "This device · Explorer AllowOnlineTips and HideSCAHealth only", 'S',
        ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-settings#allowonlinetips"])
    {
        KeepsCatalogMetadata = true,
    };

    public static readonly ExactRegistryRecipe MachineLocation = Consent("molds.privacy.deny-location", "Deny Location Access",
        "Sets the machine location consent to Deny.", "location");

    public static readonly ExactRegistryRecipe MachineAppDiagnostics = Consent("molds.privacy.deny-app-diagnostics", "Deny App Diagnostics Access",
        "Sets the machine app-diagnostics consent to Deny.", "appDiagnostics");

    public static readonly ExactRegistryRecipe MachineNotificationAccess = Consent("molds.privacy.deny-notification-access", "Deny User Notifications Access",
        "Sets the machine notification-listener consent to Deny; notification banners are separate.", "userNotificationListener");

    public static readonly ExactRegistryRecipe RotatingLockScreen = new("molds.privacy.disable-rotating-lock", "Disable Rotating Lock Screen",
        "Stores two user preferences requesting less rotating lock-screen content.",
        [
            Cu(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenEnabled", 0),
            Cu(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenOverlayEnabled", 0),
        ],
        "This user · ContentDeliveryManager rotating lock-screen preferences only", 'S',
        ["Windows creates these ContentDeliveryManager preferences with 1 on a new profile; Settings writes 1 when the rotating content is turned back on."])
    {
        KeepsCatalogMetadata = true,
    };

    public static readonly ExactRegistryRecipe MitigationMarkOfTheWeb = Mitigation("molds.mitigations.motw",
        "Do not preserve zone information in downloads",
        "Sets the attachment policy SaveZoneInformation to 1, so downloaded files no longer carry their internet origin. Existing file tags are not edited.",
        "This user · Attachments SaveZoneInformation policy only",
        ["https://learn.microsoft.com/en-us/troubleshoot/windows-client/networking/information-about-the-attachment-manager"],
        Cu(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Attachments", "SaveZoneInformation", 1));

    public static readonly ExactRegistryRecipe MitigationSmartScreen = Mitigation("molds.mitigations.smartscreen",
        "Turn off SmartScreen for apps and files",
        "Sets the EnableSmartScreen policy to 0 and the Explorer SmartScreenEnabled value to Off, so Windows no longer checks downloaded apps and files.",
        "This device · EnableSmartScreen policy and Explorer SmartScreenEnabled only",
        ["https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-smartscreen"],
        Lm(@"SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen", 0),
        new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled", Text: "Off"));

    public static readonly ExactRegistryRecipe MitigationHvci = Mitigation("molds.mitigations.hvci",
        "Turn off Memory Integrity (HVCI)",
        "Sets the HypervisorEnforcedCodeIntegrity scenario Enabled to 0, so memory integrity is off after a restart.",
        "This device · DeviceGuard HypervisorEnforcedCodeIntegrity scenario only",
        ["https://learn.microsoft.com/en-us/windows/security/hardware-security/enable-virtualization-based-protection-of-code-integrity"],
        Lm(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationVbs = Mitigation("molds.mitigations.vbs",
        "Turn off virtualization-based security",
        "Sets EnableVirtualizationBasedSecurity to 0, so Windows does not enable VBS after a restart (a DeviceGuard policy still takes precedence).",
        "This device · DeviceGuard EnableVirtualizationBasedSecurity only",
        ["https://learn.microsoft.com/en-us/windows/security/hardware-security/enable-virtualization-based-protection-of-code-integrity"],
        Lm(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity", 0)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationCfg = Mitigation("molds.mitigations.cfg",
        "Turn off Control Flow Guard (system)",
        "Sets the Memory Management EnableCfg value to 0. Takes effect after a restart.",
        "This device · Memory Management EnableCfg only",
        ["https://learn.microsoft.com/en-us/windows/win32/secbp/control-flow-guard"],
        Lm(MemoryManagement, "EnableCfg", 0)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationAslr = Mitigation("molds.mitigations.aslr",
        "Turn off image randomization (MoveImages)",
        "Sets the Memory Management MoveImages value to 0, so images load at their preferred base addresses. Takes effect after a restart.",
        "This device · Memory Management MoveImages only",
        ["https://learn.microsoft.com/en-us/windows/security/operating-system-security/device-management/override-mitigation-options-for-app-related-security-policies"],
        Lm(MemoryManagement, "MoveImages", 0)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationSpectreMeltdown = Mitigation("molds.mitigations.spectre-meltdown",
        "Turn off Spectre and Meltdown mitigations",
        "Sets FeatureSettingsOverride and FeatureSettingsOverrideMask to 3, which disables the Spectre variant 2 and Meltdown mitigations after a restart.",
        "This device · Memory Management FeatureSettingsOverride and FeatureSettingsOverrideMask only",
        ["https://support.microsoft.com/help/4073119"],
        Lm(MemoryManagement, "FeatureSettingsOverride", 3),
        Lm(MemoryManagement, "FeatureSettingsOverrideMask", 3)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationFaultTolerantHeap = Mitigation("molds.mitigations.fth",
        "Turn off the Fault Tolerant Heap",
        "Sets the FTH Enabled value to 0, so programs that crash repeatedly no longer receive automatic heap mitigations.",
        "This device · FTH Enabled only",
        ["https://learn.microsoft.com/en-us/windows/win32/win7appqual/fault-tolerant-heap"],
        Lm(@"SOFTWARE\Microsoft\FTH", "Enabled", 0)) with
    {
        RequiresRestart = true,
    };

    public static readonly ExactRegistryRecipe MitigationSehop = Mitigation("molds.mitigations.sehop",
        "Turn off SEHOP",
        "Sets DisableExceptionChainValidation to 1 and KernelSEHOPEnabled to 0, so exception-chain validation is off after a restart.",
        "This device · kernel DisableExceptionChainValidation and KernelSEHOPEnabled only",
        ["https://support.microsoft.com/help/956607"],
        Lm(Kernel, "DisableExceptionChainValidation", 1),
        Lm(Kernel, "KernelSEHOPEnabled", 0)) with
    {
        RequiresRestart = true,
    };

    /// <summary>The security mitigation recipes, in presentation order.</summary>
    public static IReadOnlyList<ExactRegistryRecipe> Mitigations { get; } =
    [
        MitigationMarkOfTheWeb,
        MitigationSmartScreen,
        MitigationHvci,
        MitigationVbs,
        MitigationCfg,
        MitigationAslr,
        MitigationSpectreMeltdown,
        MitigationFaultTolerantHeap,
        MitigationSehop
    ];

    private static IReadOnlyList<ExactRegistryRecipe> Browsers { get; } =
    [
        ChromeShoppingList,
        ChromeMediaRecommendations,
        EdgeSidebar,
        EdgeShoppingAssistant,
        EdgePersonalizationReporting,
        EdgeRecommendations,
        EdgeUserFeedback,
        EdgeSpotlight,
        FirefoxStudies
    ];

    private static IReadOnlyList<ExactRegistryRecipe> Privacy { get; } =
    [
        DiagnosticData,
        Ceip,
        UserActivityHistory,
        OnlineTips,
        MachineLocation,
        MachineAppDiagnostics,
        MachineNotificationAccess,
        RotatingLockScreen
    ];

    /// <summary>
    /// Every recipe; each group is declared above, since static initializers run in textual order.
    /// </summary>
    public static IReadOnlyList<ExactRegistryRecipe> All { get; } =
    [
        .. Browsers,
        ObsHighPerformanceGpu,
        StreamlabsHighPerformanceGpu,
        .. AppSuiteExpansion,
        .. Privacy,
        .. Mitigations
    ];

    /// <summary>
    /// The app recipes whose Windows policy is applied only on some editions (they carry an edition
    /// note on Windows Home); the browser, capture, privacy and mitigation groups have resets of
    /// their own.
    /// </summary>
    public static IReadOnlyList<ExactRegistryRecipe> EditionScopedPolicies { get; } =
    [
        .. All.Where(recipe => recipe.EditionNote(WindowsEditionClass.Home) is not null
            && !Browsers.Contains(recipe) && !Privacy.Contains(recipe) && !Mitigations.Contains(recipe)
            && !AppSuiteExpansion.Contains(recipe)
            && recipe != ObsHighPerformanceGpu && recipe != StreamlabsHighPerformanceGpu)
    ];

    /// <summary>Ids of All, in order.</summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(recipe => recipe.Id)];

    /// <summary>
    /// Matches ignoring case; SingleOrDefault throws if two recipes share an id, so ids stay
    /// unique.
    /// </summary>
    public static ExactRegistryRecipe? Find(string? id) =>
        All.SingleOrDefault(recipe => string.Equals(recipe.Id, id, StringComparison.OrdinalIgnoreCase));

    private static RecipeRegistryValue Lm(string key, string name, int value) => new(RecipeRegistryHive.LocalMachine, key, name, value);

    private static RecipeRegistryValue Cu(string key, string name, int value) => new(RecipeRegistryHive.CurrentUser, key, name, value);

    private static ExactRegistryRecipe Browser(string id, string name, string description, string key, string value,
        int data, string browser, string evidence) =>
        new(id, name, description + BrowserRestart,
            [new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, key, value, data)],
            $"This device · {browser} {value} policy only", 'S', [evidence]);

    private static ExactRegistryRecipe GpuPreference(string id, string name, string description, string program,
        int preference, string application) =>
        new(id, name, description + " Takes effect the next time the program starts.",
            [new RecipeRegistryValue(RecipeRegistryHive.CurrentUser, GpuPreferences, program, Text: $"GpuPreference={preference};")],
            $"This user · {application} graphics preference only", 'S', [GpuPreferenceEvidence]);

    private static ExactRegistryRecipe Consent(string id, string name, string description, string capability) =>
        new(id, name, description + " Effective app access is not verified.",
            [new RecipeRegistryValue(RecipeRegistryHive.LocalMachine, ConsentStore + capability, "Value", Text: "Deny")],
            $"This device · {capability} consent only", 'S',
            ["Windows privacy settings store the device-wide consent as Value \"Allow\" or \"Deny\" under CapabilityAccessManager\\ConsentStore."])
        {
            KeepsCatalogMetadata = true,
        };

    private static ExactRegistryRecipe Mitigation(string id, string name, string description, string scope,
        IReadOnlyList<string> evidence, params RecipeRegistryValue[] values) =>
        new(id, name, description, values, scope, 'X', evidence)
        {
            KeepsCatalogMetadata = true,
        };
}
