/*
 * Defines the per-user variant of the Click to Do policy. It shares KeyPath, ValueName and
 * DesiredDword with ClickToDoPolicyDefinition, while its Id, pending reason and evaluator label
 * differ. The hive is not chosen here, so the code that applies it decides which registry root the
 * key sits under. EvaluateProductScope returns true only when both the edition/build check and
 * consumer availability pass.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class ClickToDoUserPolicyDefinition
{
    public const string Id = "qol.disable-click-to-do-user-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI";
    public const string ValueName = "DisableClickToDo";
    public const int DesiredDword = 1;
    public const int ProductMinimumBuild = 22000;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableclicktodo";
    public const string ManagementUrl = "https://learn.microsoft.com/en-us/windows/client-management/manage-click-to-do";
    public const string QualificationPendingReason = "Click to Do policy requires target-Windows consumer/build, account/SID/session/view and management qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateProductScope(
        string? edition, int build, bool? consumerAvailable)
    {
        // The "Click to Do user" label only changes the evaluator's input text, because its
        // message is replaced on every path below.
        var raw = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, ProductMinimumBuild,
          "Click to Do user");
        if (!raw.IsSupported)
            return new(false, "This system is outside the reviewed MOLDS Click to Do product scope. This does not establish whether the raw policy is enforced. No value will be changed.");
        // The `is not true` pattern rejects both false and null, so unknown availability never
        // counts as present.
        if (consumerAvailable is not true)
            return new(false, "Click to Do availability is absent or unknown. A Windows build or CPU name alone does not establish consumer availability. No value will be changed.");
        return new(true,
          "This edition and build are within the reviewed product scope with consumer availability reported. Native policy/build, management and recovery checks remain required.");
    }
}
