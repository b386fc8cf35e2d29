/*
 * Holds one immutable snapshot of a service registry key's contents, ownership, access-rule
 * details and service-manager status.
 */
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// ScmAbsent and ScmRegistered are separate booleans, so nothing here stops both being true or both
/// false.
/// </summary>
internal sealed record ServiceResidueKeyObservation(
    string Name,
    bool Exists,
    int ValueCount,
    int SubKeyCount,
    RegistryValueSnapshot Start,
    string OwnerSid,
    bool InheritanceProtected,
    int ExplicitRuleCount,
    bool ScmAbsent,
    bool ScmRegistered);
