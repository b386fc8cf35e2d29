/*
 * Describes NVIDIA driver releases and the component choices for a clean install, where keeping
 * ShadowPlay is normalized to imply keeping the NVIDIA App.
 */
namespace Molds.Core.Gpu;

/// <summary>
/// Immutable selection policy for the two NVIDIA development-driver branches.
/// </summary>
public sealed record NvidiaDriverRelease(
    NvidiaDriverBranch Branch,
    string Version,
    string Name,
    string SizeLabel,
    Uri DownloadUri,
    string ReleaseDate)
{
    /// <summary>
    /// Nullable and init-only, so a release can be built with its WHQL status left unset.
    /// </summary>
    public bool? IsWhql { get; init; }
}

public sealed record NvidiaCleanInstallChoices(
    bool KeepHdAudio, bool KeepPhysX, bool KeepNvidiaApp, bool KeepShadowPlay)
{
    public static NvidiaCleanInstallChoices Default { get; } =
        new(KeepHdAudio: true, KeepPhysX: false, KeepNvidiaApp: false, KeepShadowPlay: false);

    /// <summary>
    /// Example: Default keeps both ShadowPlay and the NVIDIA App off and is returned as is, while
    /// (true, false, false, true) becomes (true, false, true, true).
    /// </summary>
    public NvidiaCleanInstallChoices Normalized() =>
        KeepShadowPlay && !KeepNvidiaApp ? this with { KeepNvidiaApp = true } : this;
}

public sealed record NvidiaCleanComponent(string Label, IReadOnlyList<string> Folders);
