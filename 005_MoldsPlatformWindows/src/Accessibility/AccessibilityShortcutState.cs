/*
 * Holds three keyboard features' flag words with filter timing values, and derives copies that
 * clear or restore hotkey bits only on features whose enabled bit is off.
 */
namespace Molds.Platform.Windows.Accessibility;

internal sealed record AccessibilityShortcutState(
    uint StickyKeysFlags,
    uint ToggleKeysFlags,
    uint FilterKeysFlags,
    uint FilterKeysWaitMilliseconds,
    uint FilterKeysDelayMilliseconds,
    uint FilterKeysRepeatMilliseconds,
    uint FilterKeysBounceMilliseconds)
{
    private const uint FeatureEnabled = 0x00000001;
    private const uint HotkeyMask = 0x0000000C;

    /// <summary>
    /// True only when each feature is enabled or has both hotkey bits clear, the state
    /// SuppressShortcuts yields.
    /// </summary>
    public bool ShortcutsSuppressed =>
        IsEnabledOrSuppressed(StickyKeysFlags)
        && IsEnabledOrSuppressed(ToggleKeysFlags)
        && IsEnabledOrSuppressed(FilterKeysFlags);

    /// <summary>
    /// Example: disabled flags 0x0E become 0x0E &amp; ~0x0C = 0x02, while enabled flags pass
    /// through unchanged.
    /// </summary>
    public AccessibilityShortcutState SuppressShortcuts()
        => this with
        {
            StickyKeysFlags = SuppressIfDisabled(StickyKeysFlags),
            ToggleKeysFlags = SuppressIfDisabled(ToggleKeysFlags),
            FilterKeysFlags = SuppressIfDisabled(FilterKeysFlags),
        };

    /// <summary>
    /// A disabled feature's whole flag word is replaced by the given constant, not just its hotkey
    /// bits; timing values are kept.
    /// </summary>
    public AccessibilityShortcutState WindowsDefaultShortcuts()
        => this with
        {
            StickyKeysFlags = DefaultIfDisabled(StickyKeysFlags, 510u),
            ToggleKeysFlags = DefaultIfDisabled(ToggleKeysFlags, 62u),
            FilterKeysFlags = DefaultIfDisabled(FilterKeysFlags, 126u),
        };

    private static uint DefaultIfDisabled(uint flags, uint defaults)
        => (flags & FeatureEnabled) == 0
            ? defaults
            : flags;

    private static bool IsEnabledOrSuppressed(uint flags)
        => (flags & FeatureEnabled) != 0 || (flags & HotkeyMask) == 0;

    private static uint SuppressIfDisabled(uint flags)
        => (flags & FeatureEnabled) == 0
            ? flags & ~HotkeyMask
            : flags;
}
