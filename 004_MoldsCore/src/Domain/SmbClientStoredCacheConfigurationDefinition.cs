/*
 * Constants for the SMB client stored-cache tweak: its id, confirmation revision, one registry key
 * holding three cache-limit value names, a reference link and the pending-qualification reason.
 */
namespace Molds.Core.Domain;

public static class SmbClientStoredCacheConfigurationDefinition
{
    public const string Id = "network.smb-client-stored-cache-capacity";
    public const string ConfirmationRevision = "smb-stored-cache-capacity-confirmation-v1";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
    /// <summary>
    /// All three value names belong under the single KeyPath, unlike the QoS definition, which
    /// spreads its mappings across subkeys.
    /// </summary>
    public const string FileInfoValueName = "FileInfoCacheEntriesMax";
    public const string DirectoryValueName = "DirectoryCacheEntriesMax";
    public const string FileNotFoundValueName = "FileNotFoundCacheEntriesMax";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows-server/administration/performance-tuning/role/file-server/";
    public const string QualificationPendingReason =
        "SMB stored cache configuration requires target-Windows context, exact mutation/recovery and activation qualification. No value will be changed.";
}
