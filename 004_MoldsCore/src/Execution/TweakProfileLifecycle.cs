/*
 * Builds a profile cycle plan by resolving the profile against the catalog and copying the
 * immediate-cycle decision into the plan, together with the profile and its resolved tweaks.
 */
using Molds.Core.Contracts;
using Molds.Core.Profiles;

namespace Molds.Core.Execution;

public sealed record ProfileCyclePlan
{
    public ProfileCyclePlan()
    {
        BlockingTweakIds = [];
        Message = string.Empty;
    }

    public required TweakProfileDefinition Profile { get; init; }
    public required IReadOnlyList<ITweak> Tweaks { get; init; }
    public required bool Allowed { get; init; }
    public IReadOnlyList<string> BlockingTweakIds { get; init; }
    public string Message { get; init; }
}

public static class ProfileCyclePlanner
{
    public static ProfileCyclePlan Create(TweakProfileDefinition profile, IReadOnlyCollection<ITweak> catalog)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(catalog);

        // The policy is evaluated on the resolved list. The plan keeps those tweaks even when
        // Allowed is false, with the blocking ids and message taken unchanged from the policy
        // result.
        var tweaks = TweakProfileResolver.Resolve(profile, catalog);
        var policy = ImmediateCyclePolicy.Evaluate(tweaks);
        return new ProfileCyclePlan
        {
            Profile = profile,
            Tweaks = tweaks,
            Allowed = policy.Allowed,
            BlockingTweakIds = policy.BlockingTweakIds,
            Message = policy.Message
        };
    }
}
