/*
 * Turns an NVIDIA plan resolution into an immutable compiled plan, or into a failure result
 * carrying a status and a message. Compile runs an ordered chain of checks on the resolution, its
 * selected plan identity and its capabilities, and stops at the first one that fails. If all pass,
 * it looks up the approved content definition and checks it against the typed setting catalog. It
 * then copies the settings in SettingId order and hashes a canonical text form of the definition
 * with SHA-256. The hash depends only on the definition, never on plan identity, tier or device
 * class.
 */
using Molds.Core.Gpu;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaProfileCompiledSetting(
    uint SettingId,
    string KnownName,
    NvidiaDrsSettingValueType ValueType,
    NvidiaProfileDwordSettingValue DwordValue,
    string VerifiedMeaning)
{
    /// <summary>
    /// Formats the ID as eight uppercase hex digits with a 0x prefix, for example 255 becomes
    /// "0x000000FF" and 0x00198FFF stays "0x00198FFF"; this is the same form used for ids in the
    /// canonical fingerprint content.
    /// </summary>
    public string CanonicalSettingId => "0x" + SettingId.ToString("X8", CultureInfo.InvariantCulture);
}

/// <summary>Derived from a verified typed Base Profile contribution.</summary>
internal sealed class NvidiaProfileCompiledPlan
{
    /// <summary>
    /// Holds a snapshot taken in the constructor, so later changes to the caller's settings
    /// sequence do not reach the plan.
    /// </summary>
    private readonly ReadOnlyCollection<NvidiaProfileCompiledSetting> _settings;

    public NvidiaProfileCompiledPlan(
        NvidiaProfilePlanId planId, NvidiaProfileRequestedTier requestedTier, NvidiaProfileDeviceClass deviceClass,
        NvidiaProfilePlanDefinition sourceDefinition, IEnumerable<NvidiaProfileCompiledSetting> settings,
        string contentFingerprintSha256, NvidiaProfilePlanCompilationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(sourceDefinition);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentFingerprintSha256);
        ArgumentNullException.ThrowIfNull(policy);
        PlanId = planId;
        CanonicalPlanId = planId.ToCanonicalId();
        RequestedTier = requestedTier;
        DeviceClass = deviceClass;
        SourceDefinition = sourceDefinition;
        // ToArray copies the sequence before wrapping it, which keeps Settings and SettingCount
        // fixed for the life of the plan.
        _settings = settings.ToArray().AsReadOnly();
        ContentFingerprintSha256 = contentFingerprintSha256;
        Policy = policy;
    }

    public NvidiaProfilePlanId PlanId { get; }
    public string CanonicalPlanId { get; }
    public NvidiaProfileRequestedTier RequestedTier { get; }
    public NvidiaProfileDeviceClass DeviceClass { get; }
    public NvidiaProfilePlanDefinition SourceDefinition { get; }
    /// <summary>
    /// These three properties read the source definition on each access instead of storing copies.
    /// </summary>
    public string DefinitionId => SourceDefinition.DefinitionId;
    public int SchemaVersion => SourceDefinition.SchemaVersion;
    public NvidiaProfilePlanCompilationMode CompilationMode => SourceDefinition.CompilationMode;
    public IReadOnlyList<NvidiaProfileCompiledSetting> Settings => _settings;
    public int SettingCount => _settings.Count;
    public string ContentFingerprintSha256 { get; }
    public NvidiaProfilePlanCompilationPolicy Policy { get; }
    /// <summary>
    /// Always true; the tier and device-class flags below come from the compilation policy instead.
    /// </summary>
    public bool SharedContent => true;
    public bool DistinctTierContent => Policy.DistinctSmartMaximumSupported;
    public bool DistinctDeviceClassContent => Policy.DistinctDesktopLaptopSupported;
    public bool MaximumCustomerTierReady => Policy.MaximumCustomerTierReady;
    public bool HasMutationAuthority => Policy.HasMutationAuthority;
    public bool ProductionReady => Policy.ProductionReady;
    public bool CustomerApplyAuthorized => Policy.CustomerApplyAuthorized;
}

internal sealed record NvidiaProfilePlanCompilationResult(
    NvidiaProfilePlanCompilationStatus Status, NvidiaProfileCompiledPlan? Plan, string? Detail)
{
    /// <summary>
    /// Both conditions are needed: failure results built by Failure carry a null plan, and only the
    /// success path uses the Compiled status.
    /// </summary>
    public bool Succeeded => Status == NvidiaProfilePlanCompilationStatus.Compiled && Plan is not null;
}

/// <summary>
/// Compiles an internally authorized Base Profile contribution; MAXIMUM plans are not compiled.
/// </summary>
internal static class NvidiaProfilePlanCompiler
{
    public const string ContentFingerprintSchema = "molds.nvidia.profile-plan-content/v1";
    public const string ContentFingerprintSpecification =
        "UTF-8 without BOM; LF-separated lines with no trailing LF. Include fingerprint schema, definition ID, definition schema version, " +
        "compilation mode, setting count, and settings ordered by SettingID with canonical 0xXXXXXXXX ID, ValueType, and invariant DWORD value. " +
        "Exclude plan identity, tier, device class, machine, environment, time, path, driver and runtime facts.";
    /// <summary>
    /// Every warning flag the compiler accepts; any bit outside this mask makes a resolution
    /// invalid.
    /// </summary>
    private const NvidiaProfilePlanWarning KnownWarningMask =
        NvidiaProfilePlanWarning.MultipleGpuVendorFamiliesDetected |
        NvidiaProfilePlanWarning.SmartLaptopOnBattery |
        NvidiaProfilePlanWarning.SmartLaptopPowerStateUnknown |
        NvidiaProfilePlanWarning.MaximumLaptopPowerThermalBatteryImpact |
        NvidiaProfilePlanWarning.PortableBatteryNotDetected |
        NvidiaProfilePlanWarning.PortableBatteryStateUnknown |
        NvidiaProfilePlanWarning.SystemDiskFreeSpaceUnknown |
        NvidiaProfilePlanWarning.NvidiaDriverVersionUnknown;
    /// <summary>
    /// A catalog entry must carry both the Laptop and the Desktop bit; for example, an entry marked
    /// only Desktop fails the check.
    /// </summary>
    private const NvidiaDrsSettingCompatibility RequiredCompatibility =
        NvidiaDrsSettingCompatibility.Laptop | NvidiaDrsSettingCompatibility.Desktop;
    /// <summary>
    /// A catalog entry carrying even one of these bits is rejected.
    /// </summary>
    private const NvidiaDrsSettingCompatibility ForbiddenCompatibility =
        NvidiaDrsSettingCompatibility.DisplayDependent | NvidiaDrsSettingCompatibility.ApiDependent |
        NvidiaDrsSettingCompatibility.ReflexDependent | NvidiaDrsSettingCompatibility.VrrDependent |
        NvidiaDrsSettingCompatibility.GameDependent | NvidiaDrsSettingCompatibility.BenchmarkRequired;

    public static NvidiaProfilePlanCompilationResult Compile(NvidiaProfilePlanResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        // Enum values are checked first so that an undefined value yields InvalidResolution
        // instead of flowing into later comparisons.
        if (!IsDefined(resolution.RequestedTier) || !IsDefined(resolution.DeviceClass) ||
            !IsDefined(resolution.BlockingReason) || HasUnknownWarnings(resolution.Warnings))
            return Failure(NvidiaProfilePlanCompilationStatus.InvalidResolution, "The NVIDIA plan resolution contains an undefined enum value.");
        if (resolution.IsBlocked)
            return Failure(NvidiaProfilePlanCompilationStatus.BlockedResolution, "A blocked NVIDIA plan resolution cannot be compiled.");
        if (!resolution.IsEligible)
            return Failure(NvidiaProfilePlanCompilationStatus.IneligibleResolution, "An ineligible NVIDIA plan resolution cannot be compiled.");
        // An eligible resolution must have BlockingReason None and a null or empty BlockingDetail;
        // a whitespace-only detail also fails.
        if (resolution.BlockingReason != NvidiaProfilePlanBlockingReason.None || !string.IsNullOrEmpty(resolution.BlockingDetail))
            return Failure(NvidiaProfilePlanCompilationStatus.InvalidResolution, "An eligible NVIDIA plan resolution cannot retain blocking state.");
        if (resolution.SelectedPlanId is not { } planId)
            return Failure(NvidiaProfilePlanCompilationStatus.MissingSelectedPlan, "An eligible NVIDIA plan resolution must select a plan identity.");
        // Checked before GetTier and GetDeviceClass, which throw ArgumentOutOfRangeException for
        // values they do not list.
        if (!IsDefined(planId))
            return Failure(NvidiaProfilePlanCompilationStatus.UnsupportedPlanIdentity, "The selected NVIDIA plan identity is not supported.");
        // Rejects every other device class before the plan identity is compared with it.
        if (resolution.DeviceClass is not (NvidiaProfileDeviceClass.Desktop or NvidiaProfileDeviceClass.Laptop))
            return Failure(NvidiaProfilePlanCompilationStatus.InvalidResolution, "Only exact Desktop or Laptop NVIDIA plan resolutions can be compiled.");
        if (GetTier(planId) != resolution.RequestedTier)
            return Failure(NvidiaProfilePlanCompilationStatus.TierPlanMismatch, "The selected NVIDIA plan identity does not match the requested tier.");
        if (GetDeviceClass(planId) != resolution.DeviceClass)
            return Failure(NvidiaProfilePlanCompilationStatus.DeviceClassPlanMismatch, "The selected NVIDIA plan identity does not match the resolved device class.");
        if (!HasConsistentCapabilities(resolution))
            return Failure(NvidiaProfilePlanCompilationStatus.CapabilityMismatch, "The NVIDIA plan capabilities contradict the selected plan identity.");
        if (!NvidiaProfileFirstReleaseAvailability.IsInternalCompilationAuthorized(planId))
            return Failure(
                NvidiaProfilePlanCompilationStatus.MaximumUnavailableForFirstRelease,
                "The NVIDIA MAXIMUM profile is applied setting by setting to the Base Profile, " +
                "so no MAXIMUM NIP plan is compiled.");
        // Reached only after authorization, so plans refused above never look up a definition.
        if (!NvidiaProfilePlanDefinitions.TryGet(planId, out var definition))
            return Failure(NvidiaProfilePlanCompilationStatus.UnsupportedPlanIdentity, "The selected NVIDIA plan identity has no approved content definition.");
        // IsCatalogCompatible requires exactly one setting with a unique ID, so the fingerprint
        // call below cannot hit the empty or duplicate exceptions in CreateCanonicalContent.
        if (!IsCatalogCompatible(definition))
            return Failure(NvidiaProfilePlanCompilationStatus.CatalogMismatch, "The approved NVIDIA content definition no longer matches the typed catalog.");

        // Sorting by SettingId makes Settings follow the same order as the canonical fingerprint
        // text.
        var settings = definition.Settings.OrderBy(static setting => setting.SettingId)
            .Select(static setting => new NvidiaProfileCompiledSetting(
                setting.SettingId, setting.KnownName, setting.ValueType, setting.DwordValue, setting.VerifiedMeaning))
            .ToArray();
        var plan = new NvidiaProfileCompiledPlan(
            planId, resolution.RequestedTier, resolution.DeviceClass, definition, settings,
            ComputeContentFingerprintSha256(definition), NvidiaProfilePlanDefinitions.Policy);
        // Success returns an empty Detail rather than null.
        return new(NvidiaProfilePlanCompilationStatus.Compiled, plan, string.Empty);
    }

    /// <summary>
    /// Builds the text that is hashed. For one setting with ID 0x00198FFF, value type Dword and
    /// value 1, the lines are the schema, definition-id=…, definition-schema-version=…,
    /// compilation-mode=…, setting-count=1, setting[0].id=0x00198FFF, setting[0].value-type=Dword
    /// and setting[0].dword-value=1, joined by a single LF with none at the end.
    /// </summary>
    public static string CreateCanonicalContent(NvidiaProfilePlanDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.Settings.Count == 0)
            throw new ArgumentException("An NVIDIA content fingerprint requires at least one typed setting.", nameof(definition));
        // Sorting first means the same settings in any input order give the same text and hash.
        var settings = definition.Settings.OrderBy(static setting => setting.SettingId).ToArray();
        // Duplicates are detected by comparing the distinct ID count with the array length, so two
        // entries with equal IDs throw.
        if (settings.Select(static setting => setting.SettingId).Distinct().Count() != settings.Length)
            throw new ArgumentException("An NVIDIA content fingerprint cannot contain duplicate SettingIDs.", nameof(definition));

        var lines = new List<string>
        {
            ContentFingerprintSchema,
            "definition-id=" + definition.DefinitionId,
            "definition-schema-version=" + definition.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            $"compilation-mode={definition.CompilationMode}",
            "setting-count=" + settings.Length.ToString(CultureInfo.InvariantCulture)
        };
        for (var index = 0; index < settings.Length; index++)
        {
            var setting = settings[index];
            var prefix = "setting[" + index.ToString(CultureInfo.InvariantCulture) + "]";
            lines.Add(prefix + ".id=0x" + setting.SettingId.ToString("X8", CultureInfo.InvariantCulture));
            lines.Add($"{prefix}.value-type={setting.ValueType}");
            lines.Add(prefix + ".dword-value=" + setting.DwordValue.Value.ToString(CultureInfo.InvariantCulture));
        }
        return string.Join('\n', lines);
    }

    public static string ComputeContentFingerprintSha256(NvidiaProfilePlanDefinition definition)
    {
        var canonical = CreateCanonicalContent(definition);
        // UTF8.GetBytes emits no BOM, and ToHexString returns 64 uppercase hex characters, which
        // is the case the Ordinal comparisons elsewhere need.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool IsCatalogCompatible(NvidiaProfilePlanDefinition definition)
    {
        // The ID, schema version, mode and three fingerprints must match fixed values exactly
        // under ordinal comparison, and there must be exactly one setting.
        if (!definition.DefinitionId.Equals("molds-nvidia-shared-global-base-v1", StringComparison.Ordinal) ||
            definition.SchemaVersion != 1 || definition.CompilationMode != NvidiaProfilePlanCompilationMode.SharedBaseOnly ||
            !definition.ClosureFingerprint.Equals("0B36BD56B5CF0936A63DB24E3657BF1B27C947706D1A0021902FB5435560B637", StringComparison.Ordinal) ||
            !definition.PlanMembershipFingerprint.Equals("C641EC34BD5D27ADE36629616A3415A8F1B7847A6031683E005B707D21C66655", StringComparison.Ordinal) ||
            !definition.GlobalExclusionFingerprint.Equals("64F56BB180383697A9053C75AD314B44B05E943E2734568D468563A26BE6092A", StringComparison.Ordinal) ||
            definition.Settings.Count != 1)
            return false;
        // Together, seen and previous require strictly ascending, unique IDs in the definition's
        // own order.
        var seen = new HashSet<uint>();
        uint? previous = null;
        foreach (var setting in definition.Settings)
        {
            // Each setting needs non-blank names. Its name must match the catalog entry, and both
            // the setting and the catalog entry must be DWORD. The entry must be a recommended
            // global candidate with the required compatibility bits and none of the forbidden
            // ones.
            if (string.IsNullOrWhiteSpace(setting.KnownName) || string.IsNullOrWhiteSpace(setting.VerifiedMeaning) ||
                !seen.Add(setting.SettingId) || previous is { } last && last >= setting.SettingId ||
                !NvidiaDrsSettingCatalog.TryGet(setting.SettingId, out var catalogEntry) ||
                string.IsNullOrWhiteSpace(catalogEntry.KnownName) ||
                !setting.KnownName.Equals(catalogEntry.KnownName, StringComparison.Ordinal) ||
                setting.ValueType != NvidiaDrsSettingValueType.Dword ||
                catalogEntry.ValueType != NvidiaDrsSettingValueType.Dword ||
                catalogEntry.Scope != NvidiaDrsSettingScope.GlobalCandidate ||
                catalogEntry.Classification != NvidiaDrsSettingClassification.Recommended ||
                (catalogEntry.Compatibility & RequiredCompatibility) != RequiredCompatibility ||
                (catalogEntry.Compatibility & ForbiddenCompatibility) != 0)
                return false;
            previous = setting.SettingId;
        }
        // The single setting must also have exactly this ID, value 1 and this verified meaning.
        var displayMode = definition.Settings[0];
        return displayMode.SettingId == 0x00198FFFu &&
               displayMode.DwordValue.Value == 1u &&
               displayMode.VerifiedMeaning.Equals("Shader Cache On", StringComparison.Ordinal);
    }

    private static bool HasConsistentCapabilities(NvidiaProfilePlanResolution resolution)
    {
        var capabilities = resolution.Capabilities;
        // Each Has-known flag must agree with its value. A free space of -1 counts as unknown, so
        // -1 with HasKnownSystemDiskFreeSpace false passes, 0 with it true passes, and -2 always
        // fails.
        if (capabilities is null ||
            !IsDefined(capabilities.TopologyStatus) ||
            capabilities.FreeSystemDiskBytes is < -1 ||
            capabilities.HasKnownExternalPowerState != capabilities.IsOnExternalPower.HasValue ||
            capabilities.HasKnownSystemDiskFreeSpace != (capabilities.FreeSystemDiskBytes is >= 0) ||
            capabilities.HasKnownNvidiaDriverVersion != (capabilities.NvidiaDriverVersion is not null))
            return false;
        // Expected flags by case: Desktop gives neither flag; Laptop with Smart gives portable
        // only; Laptop with Maximum gives portable and external power.
        var expectedPortableClass = resolution.DeviceClass == NvidiaProfileDeviceClass.Laptop;
        var expectedExternalPower = expectedPortableClass && resolution.RequestedTier == NvidiaProfileRequestedTier.Maximum;
        if (capabilities.IsPortableClass != expectedPortableClass ||
            capabilities.RequiresExternalPower != expectedExternalPower)
            return false;
        // A desktop must report Exact topology and both IsPortable and HasBattery as exactly
        // false; null fails.
        if (!expectedPortableClass)
            return capabilities.TopologyStatus == NvidiaProfileTopologyStatus.Exact &&
                   capabilities.IsPortable == false && capabilities.HasBattery == false;

        // A laptop may report Exact topology only when IsPortable is true, or InferredPortable topology
        // only with IsPortable unknown and a battery present.
        var portableTopology = capabilities.TopologyStatus switch
        {
            NvidiaProfileTopologyStatus.Exact => capabilities.IsPortable == true,
            NvidiaProfileTopologyStatus.InferredPortable => capabilities.IsPortable is null && capabilities.HasBattery == true,
            _ => false
        };
        if (!portableTopology)
            return false;
        // Only the Laptop Maximum case reaches this branch, and it needs a known power state that
        // is on external power.
        if (expectedExternalPower)
            return capabilities.HasKnownExternalPowerState && capabilities.IsOnExternalPower == true;
        return true;
    }

    /// <summary>
    /// Maps each listed plan identity to its tier; any other value throws.
    /// </summary>
    private static NvidiaProfileRequestedTier GetTier(NvidiaProfilePlanId planId) => planId switch
    {
        NvidiaProfilePlanId.MaximumDesktop or NvidiaProfilePlanId.MaximumLaptop => NvidiaProfileRequestedTier.Maximum,
        NvidiaProfilePlanId.SmartDesktop or NvidiaProfilePlanId.SmartLaptop => NvidiaProfileRequestedTier.Smart,
        _ => throw new ArgumentOutOfRangeException(nameof(planId), planId, null)
    };

    /// <summary>
    /// Maps each listed plan identity to its device class; any other value throws.
    /// </summary>
    private static NvidiaProfileDeviceClass GetDeviceClass(NvidiaProfilePlanId planId) => planId switch
    {
        NvidiaProfilePlanId.MaximumDesktop or NvidiaProfilePlanId.SmartDesktop => NvidiaProfileDeviceClass.Desktop,
        NvidiaProfilePlanId.MaximumLaptop or NvidiaProfilePlanId.SmartLaptop => NvidiaProfileDeviceClass.Laptop,
        _ => throw new ArgumentOutOfRangeException(nameof(planId), planId, null)
    };

    /// <summary>
    /// For example, zero warnings pass, but any unnamed bit in the value makes the result nonzero
    /// and the resolution invalid.
    /// </summary>
    private static bool HasUnknownWarnings(NvidiaProfilePlanWarning warnings) =>
        (warnings & ~KnownWarningMask) != 0;

    private static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum => Enum.IsDefined(value);

    /// <summary>
    /// Failure results always carry a null plan, which keeps Succeeded false.
    /// </summary>
    private static NvidiaProfilePlanCompilationResult Failure(NvidiaProfilePlanCompilationStatus status, string detail)
        => new(status, null, detail);
}
