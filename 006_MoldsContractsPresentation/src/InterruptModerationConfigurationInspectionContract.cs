/*
 * Describes a read-only inspection of the interrupt moderation setting: whether a value was
 * observed, two labels with "not inspected" and "not read" defaults, and evidence lines that
 * default to empty. Every capability property is fixed at false, so no instance can report apply,
 * restore or qualification authority.
 */
namespace Molds.Contracts.Presentation;

public sealed record InterruptModerationConfigurationInspectionContract
{
    public bool IsObserved { get; init; }

    public string StatusLabel { get; init; } = "Not inspected";

    public string ValueLabel { get; init; } = "Not read";

    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();

    /// <summary>Inspection never implies a mutation capability.</summary>
    public bool IsReadOnly => true;

    public bool CanApply => false;

    public bool CanRestore => false;

    public bool MutationAuthority => false;

    public bool NativeQualified => false;

    public bool RuntimeStateVerified => false;

    public bool BackupQualified => false;
}
