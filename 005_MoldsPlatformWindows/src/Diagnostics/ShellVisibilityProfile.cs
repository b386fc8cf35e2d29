/*
 * Records one shell visibility query with timings, source, status, requested mask, returned flag
 * bits and error kind.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record ShellVisibilityProfile(
    DateTimeOffset StartedUtc, DateTimeOffset CompletedUtc,
    string Source, string Status, uint RequestedMask,
    uint? SelectedFlagBits, bool? GetterReturned, bool? ContextMatchesAtChecks,
    string? ContextFingerprint, string? ErrorKind)
{
    /// <summary>
    /// Bit 0 maps to hidden items and bit 1 to extensions; bits 3 gives true for both, and null
    /// bits give null.
    /// </summary>
    public bool? ShowHiddenItems => SelectedFlagBits is { } f ? (f & 1) != 0 : null;
    public bool? ShowFileExtensions => SelectedFlagBits is { } f ? (f & 2) != 0 : null;
    /// <summary>
    /// These claims are fixed false whatever the query returned.
    /// </summary>
    public bool ApiProvidesCompletionStatus => false;
    public bool ParticularWindowVisibilityVerified => false;
    public bool CanAuthorizeMutationOrRestore => false;
}
