/*
 * Constants for the page combining tweak: its id, the memory-management feature name, the reason
 * text given while changes are held back, and a reference link.
 */
namespace Molds.Core.Domain;

public static class MemoryPageCombiningDefinition
{
    public const string Id = "memory.disable-page-combining";
    public const string Feature = "PageCombining";
    public const string QualificationPendingReason =
        "Page combining changes are unavailable until current Windows capability, exact configuration recovery and shared ownership are qualified.";
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/powershell/module/mmagent/disable-mmagent";
}
