namespace Molds.Core.Bios.Nvram;

/// <summary>
/// What a live NVRAM read says about one tweak. State is a short key ("Enabled", "Disabled",
/// "Unmapped", "Unreadable", "StoredTarget", ...), Detail the sentence shown with it, and
/// StoredHex the stored scalar when it lies outside every known option.
/// </summary>
public sealed record NvramLiveEvaluation(string State, string Detail, string? StoredHex = null);
