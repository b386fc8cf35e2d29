/*
 * Describes the machine-wide Click to Do policy value and checks whether a system falls in scope.
 * EvaluateProductScope runs two gates in order: first the shared edition/build evaluator with
 * ProductMinimumBuild, then the caller-reported consumer availability. The first gate that fails
 * decides which fixed rejection message is returned.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

public static class ClickToDoPolicyDefinition
{
    public const string Id = "qol.disable-click-to-do-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI";
    public const string ValueName = "DisableClickToDo";
    public const int DesiredDword = 1;
    public const int ProductMinimumBuild = 22000;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai#disableclicktodo";
    public const string ManagementUrl = "https://learn.microsoft.com/en-us/windows/client-management/manage-click-to-do";
    public const string QualificationPendingReason = "Click to Do policy requires target-Windows consumer/build, machine/view and management qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateProductScope(
        string? edition, int build, bool? consumerAvailable)
    {
        var raw = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(edition, build, ProductMinimumBuild,
          "Click to Do machine");
        // The evaluator's own message is discarded, and an edition or build failure is reported
        // with this fixed text instead.
        if (!raw.IsSupported)
            return new(false, "This system is outside the reviewed MOLDS Click to Do product scope. This does not establish whether the raw policy is enforced. No value will be changed.");
        // Null counts as unavailable. If the evaluator accepts the system but consumerAvailable is
        // null or false, the result is still false with the availability message.
        if (consumerAvailable is not true)
            return new(false, "Click to Do availability is absent or unknown. A Windows build or CPU name alone does not establish consumer availability. No value will be changed.");
        return new(true,
          "This edition and build are within the reviewed product scope with consumer availability reported. Native policy/build, management and recovery checks remain required.");
    }
}
