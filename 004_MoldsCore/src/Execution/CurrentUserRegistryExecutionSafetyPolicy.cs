/*
 * Blocks an elevated current-user write only when the process is elevated and the approval mode
 * equals AdministratorProtectionMode; a null mode never blocks.
 */
namespace Molds.Core.Execution;

public static class CurrentUserRegistryExecutionSafetyPolicy
{
    public const int AdministratorProtectionMode = 2;

    public static bool ShouldBlockElevatedCurrentUserWrite(
        bool isElevated,
        int? typeOfAdminApprovalMode) =>
        isElevated && typeOfAdminApprovalMode == AdministratorProtectionMode;
}
