/*
 * Defines a fixed catalog of NVIDIA profile plan definitions. Each definition is an immutable
 * bundle of an identity, a schema version, a compilation mode, fingerprints and a list of DWORD
 * setting values. A policy record holds capability flags. The static catalog builds one definition
 * during type initialization. It exposes that definition directly, through All, and through
 * TryGet, which maps both SMART plan ids to it and rejects every other id. The constructor
 * validates its inputs and snapshots the settings sequence, so later changes to the caller's
 * collection never reach the definition. Policy marks only the shared base as supported and sets
 * every readiness and authorization flag to false.
 */
using System.Collections.ObjectModel;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal readonly record struct NvidiaProfileDwordSettingValue(
    uint Value);

internal sealed record NvidiaProfilePlanSettingDefinition(
    uint SettingId,
    string KnownName,
    NvidiaDrsSettingValueType ValueType,
    NvidiaProfileDwordSettingValue DwordValue,
    string VerifiedMeaning);

internal sealed class NvidiaProfilePlanDefinition
{
    /// <summary>
    /// This wraps the materialized array as read-only, so Settings lets callers read the entries
    /// but not add, remove or replace them.
    /// </summary>
    private readonly ReadOnlyCollection<NvidiaProfilePlanSettingDefinition> _settings;

    public NvidiaProfilePlanDefinition(
        string definitionId,
        int schemaVersion,
        NvidiaProfilePlanCompilationMode compilationMode,
        IEnumerable<NvidiaProfilePlanSettingDefinition> settings,
        string closureFingerprint,
        string planMembershipFingerprint,
        string globalExclusionFingerprint,
        string description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionId);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(closureFingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(planMembershipFingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(globalExclusionFingerprint);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        // Materializing once means a lazy or single-pass sequence is enumerated exactly once. The
        // null check and the stored list therefore see the same elements. An empty sequence passes
        // and yields a definition with no settings.
        var materialized = settings.ToArray();
        // A null entry fails the whole construction instead of being skipped, so every element of
        // Settings is non-null.
        if (materialized.Any(setting => setting is null))
        {
            throw new ArgumentException(
                "An NVIDIA profile plan definition cannot contain a null setting.",
                nameof(settings));
        }

        DefinitionId = definitionId;
        // schemaVersion and compilationMode are stored as given with no range check, so a zero or
        // negative version is accepted.
        SchemaVersion = schemaVersion;
        CompilationMode = compilationMode;
        _settings = Array.AsReadOnly(materialized);
        ClosureFingerprint = closureFingerprint;
        PlanMembershipFingerprint = planMembershipFingerprint;
        GlobalExclusionFingerprint = globalExclusionFingerprint;
        Description = description;
    }

    public string DefinitionId { get; }

    public int SchemaVersion { get; }

    public NvidiaProfilePlanCompilationMode CompilationMode { get; }

    public IReadOnlyList<NvidiaProfilePlanSettingDefinition> Settings => _settings;

    public string ClosureFingerprint { get; }

    public string PlanMembershipFingerprint { get; }

    public string GlobalExclusionFingerprint { get; }

    public string Description { get; }
}

internal sealed record NvidiaProfilePlanCompilationPolicy(
    NvidiaProfilePlanCompilationMode CompilationMode,
    bool SharedGlobalBaseSupported,
    bool DistinctSmartMaximumSupported,
    bool DistinctDesktopLaptopSupported,
    bool MaximumCustomerTierReady,
    bool ProductionReady,
    bool CustomerApplyAuthorized,
    bool HasMutationAuthority);

internal static class NvidiaProfilePlanDefinitions
{
    public const string SharedGlobalBaseDefinitionId = "molds-nvidia-shared-global-base-v1";
    public const int SharedGlobalBaseSchemaVersion = 1;
    public const string ClosureFingerprint =
        "0B36BD56B5CF0936A63DB24E3657BF1B27C947706D1A0021902FB5435560B637";
    public const string PlanMembershipFingerprint =
        "C641EC34BD5D27ADE36629616A3415A8F1B7847A6031683E005B707D21C66655";
    public const string GlobalExclusionFingerprint =
        "64F56BB180383697A9053C75AD314B44B05E943E2734568D468563A26BE6092A";

    /// <summary>
    /// This is built during static initialization from compile-time constants, so field order does
    /// not affect the values it receives. If any constructor check failed here, first use of the
    /// class would throw a TypeInitializationException.
    /// </summary>
    private static readonly NvidiaProfilePlanDefinition SharedGlobalBaseDefinition = new(
        SharedGlobalBaseDefinitionId,
        SharedGlobalBaseSchemaVersion,
        NvidiaProfilePlanCompilationMode.SharedBaseOnly,
        [
            new NvidiaProfilePlanSettingDefinition(
                1675263u,
                "Shader Cache - Enabled",
                NvidiaDrsSettingValueType.Dword,
                new NvidiaProfileDwordSettingValue(1u),
                "Shader Cache On")
        ],
        ClosureFingerprint,
        PlanMembershipFingerprint,
        GlobalExclusionFingerprint,
        "The Stage 5 shared NVIDIA global configuration base. It describes configuration content and makes no performance claim.");

    /// <summary>
    /// Holds exactly one entry, so All returns a single-element list that cannot be changed through
    /// the collection.
    /// </summary>
    private static readonly ReadOnlyCollection<NvidiaProfilePlanDefinition> Definitions =
        Array.AsReadOnly([SharedGlobalBaseDefinition]);

    public static NvidiaProfilePlanCompilationPolicy Policy { get; } = new(
        NvidiaProfilePlanCompilationMode.SharedBaseOnly,
        SharedGlobalBaseSupported: true,
        DistinctSmartMaximumSupported: false,
        DistinctDesktopLaptopSupported: false,
        MaximumCustomerTierReady: false,
        ProductionReady: false,
        CustomerApplyAuthorized: false,
        HasMutationAuthority: false);

    public static NvidiaProfilePlanDefinition SharedGlobalBase =>
        SharedGlobalBaseDefinition;

    public static IReadOnlyList<NvidiaProfilePlanDefinition> All => Definitions;

    /// <summary>
    /// Returns true with the shared base for SmartDesktop and SmartLaptop, because the desktop
    /// label falls through to the laptop case. Any other value, including an undefined enum number,
    /// yields false with a null definition.
    /// </summary>
    public static bool TryGet(
        NvidiaProfilePlanId planId,
        out NvidiaProfilePlanDefinition? definition)
    {
        switch (planId)
        {
            case NvidiaProfilePlanId.SmartDesktop:
            // The laptop SMART plan has no definition of its own and resolves to the shared base,
            // matching the policy's SharedBaseOnly mode and DistinctDesktopLaptopSupported being
            // false.
            case NvidiaProfilePlanId.SmartLaptop:
                definition = SharedGlobalBaseDefinition;
                return true;
            default:
                definition = null;
                return false;
        }
    }
}
