using Molds.Core.Bios.Nvram;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// The owner-reviewed NVRAM offset bindings this build ships. A binding is review evidence for one
/// exact firmware context (board, BIOS version and variable layout); none has been reviewed for
/// this build, so the list is empty and every live row falls back to the read map or stays
/// unmapped. Each binding added here is validated when the list is built.
/// </summary>
public static class WindowsNvramBindings
{
    public static IReadOnlyList<NvramOffsetBinding> Reviewed { get; } = Validated([]);

    private static IReadOnlyList<NvramOffsetBinding> Validated(NvramOffsetBinding[] bindings)
    {
        foreach (var binding in bindings)
        {
            NvramOffsetPolicy.ValidateBinding(binding);
        }

        return Array.AsReadOnly(bindings);
    }
}
