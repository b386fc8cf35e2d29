/*
 * Defines the records for one local Fast Startup eligibility observation: authority facts,
 * per-stage issues with an optional native error code, and the observation itself. The observation
 * holds timing, status, registry context and policy snapshots from before and after, and
 * capability data. Its nullable booleans let any fact be left unset.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

internal sealed record LocalFastStartupAuthorityFacts(
    bool? IsWindowsClient,
    bool? ManagementConflict,
    bool? FastStartupAvailable = null,
    bool? PolicyUsesLocalSetting = null,
    WindowsProductRoleObservation? ClientProductRole = null);

internal sealed record LocalFastStartupEligibilityIssue(
    string Stage,
    string ErrorKind,
    int? NativeErrorCode = null);

internal sealed record LocalFastStartupEligibilityObservation
{
    public LocalFastStartupEligibilityObservation()
    {
        // Starts empty so Issues is not null when an initializer omits it, while an initializer
        // that sets Issues replaces this list.
        Issues = [];
    }

    public required LocalFastStartupCandidateScope CandidateScope { get; init; }
    public bool? FastStartupAvailable { get; init; }
    public bool? PolicyUsesLocalSetting { get; init; }
    public bool? ConfiguredPolicyUsesLocalSetting { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset EndedAtUtc { get; init; }
    public required string Status { get; init; }
    public LocalMachineRegistryPreferenceContext? ContextBefore { get; init; }
    public LocalMachineRegistryPreferenceContext? ContextAfter { get; init; }
    public PowerSystemCapabilityObservation? Capabilities { get; init; }
    public RegistryValueSnapshot? PolicyBefore { get; init; }
    public RegistryValueSnapshot? PolicyAfter { get; init; }
    public LocalFastStartupAuthorityFacts? Authority { get; init; }
    public IReadOnlyList<LocalFastStartupEligibilityIssue> Issues { get; init; }
    /// <summary>
    /// Both flags are read-only and always false for every instance, whatever the initializer sets.
    /// </summary>
    public bool NativeQualified => false;
    public bool MutationAuthorized => false;
}
