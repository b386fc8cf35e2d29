/*
 * Screens a candidate for the two Function Discovery services before any startup change.
 * GetCandidateRejection returns null when the candidate qualifies, or the first failing reason. It
 * checks in order that the id pairs with its exact service name, that the key exists with a Win32
 * process type, and that Start is already 2 to 4.
 */
namespace Molds.Core.Domain;

public static class FunctionDiscoveryStartupDefinitions
{
    public const string ProviderId = "molds.services.function-discovery-provider";
    public const string PublicationId = "molds.services.function-discovery-publication";
    public const string ProviderServiceName = "fdPHost";
    public const string PublicationServiceName = "FDResPub";
    public const string ProviderKeyPath = @"SYSTEM\CurrentControlSet\Services\fdPHost";
    public const string PublicationKeyPath = @"SYSTEM\CurrentControlSet\Services\FDResPub";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services";
    public const string QualificationPendingReason = "Function Discovery startup requires current client-edition/build, service identity, dependencies, owned restore and functional qualification. No service or network setting will be changed.";

    public static string? GetCandidateRejection(
        string id,
        string name,
        bool keyExisted,
        uint? type,
        uint? start)
    {
        // Comparison is ordinal and case-sensitive, so PublicationId with the name "fdPHost", or
        // with "fdres pub", is rejected.
        var expectedName = id == ProviderId ? ProviderServiceName
            : id == PublicationId ? PublicationServiceName
            : null;
        if (expectedName is null || name != expectedName)
        {
            return "Only the exact declared Function Discovery service name is selected.";
        }

        // 0x10 and 0x20 are the own-process and share-process Win32 types; a null type also fails
        // here.
        if (
            !keyExisted
            || type is not (0x00000010 or 0x00000020)
        )
        {
            return "An existing named Win32 service configuration is required; driver, user-instance and unknown types are not eligible.";
        }

        // Start 2, 3 or 4 (automatic, demand, disabled) passes, so start = 4 returns null; a null
        // value, or 0 or 1, is rejected.
        return start is >= 2u and <= 4u
            ? null
            : "An existing Win32 Start DWORD2..4 must be acquired; no absent value or default is created.";
    }
}
