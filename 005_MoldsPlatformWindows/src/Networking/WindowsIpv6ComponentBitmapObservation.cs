/*
 * Classifies an already captured registry snapshot of the IPv6 component bitmap and never touches
 * the registry itself. It returns at the first matching case: missing snapshot, absent value,
 * incomplete snapshot, wrong type, stray captured fields, then bits above the low byte. Only a
 * clean in-range DWORD yields Configured with flags.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

// Observation-only classification of the persistent IPv6 component bitmap.
internal sealed record Ipv6ComponentBitmapObservation(
    Ipv6ComponentBitmapState State,
    uint? RequestedScalar,
    Ipv6DisabledComponentFlags? RequestedFlags)
{
    /// <summary>
    /// All three flags are constant false, whatever state was interpreted.
    /// </summary>
    public bool EffectiveStateKnown => false;
    public bool MutationAuthorized => false;
    public bool BackupQualified => false;
}

internal static class WindowsIpv6ComponentBitmapObservation
{
    internal static Ipv6ComponentBitmapObservation Interpret(
        RegistryValueSnapshot? snapshot)
    {
        if (snapshot is null)
            return new(Ipv6ComponentBitmapState.NotAcquired, null, null);
        // An absent value must carry neither kind nor data; leftover data is reported as a
        // contradiction.
        if (!snapshot.Existed)
            return new(
                snapshot.Kind is null && snapshot.Value is null
                    ? Ipv6ComponentBitmapState.NotConfigured
                    : Ipv6ComponentBitmapState.ObservationContradiction,
                null,
                null);
        if (snapshot.Kind is null || snapshot.Value is null)
            return new(Ipv6ComponentBitmapState.InvalidSnapshot, null, null);
        if (snapshot.Kind != RegistryValueKind.DWord)
            return new(Ipv6ComponentBitmapState.UnexpectedType, null, null);

        var captured = snapshot.Value;
        // Only the DWORD slot may be filled; any other populated representation marks the snapshot
        // invalid.
        if (captured.DWordValue is not { } raw ||
            captured.StringValue is not null ||
            captured.QWordValue is not null ||
            captured.MultiStringValue is not null ||
            captured.BinaryBase64 is not null)
        {
            return new(Ipv6ComponentBitmapState.InvalidSnapshot, null, null);
        }

        var bits = (uint)raw;
        // For example, 0x100 keeps bit 8 after masking and returns UnsupportedBits with the scalar
        // but no flags, while 0xFF passes.
        if ((bits & ~0xFFu) != 0)
            return new(Ipv6ComponentBitmapState.UnsupportedBits, bits, null);

        var flags = (Ipv6DisabledComponentFlags)bits;
        return new(Ipv6ComponentBitmapState.Configured, bits, flags);
    }
}
