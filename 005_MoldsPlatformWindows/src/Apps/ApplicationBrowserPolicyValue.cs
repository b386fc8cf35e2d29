using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// One read of a selected policy value under its context. Container is the complete observation
/// of the holding key, present only when the session retains that key's identity.
/// </summary>
internal sealed record ApplicationBrowserPolicyValueRead(
    LocalMachineRegistryPreferenceContext Context,
    RegistryValueSnapshot Value)
{
    public ApplicationBrowserPolicyContainerRead? Container { get; init; }
}

/// <summary>
/// Reads before and after one value write. Completed means the setter returned; ErrorType and
/// ErrorHResult describe the first failure from dispatch onward.
/// </summary>
internal sealed record ApplicationBrowserPolicyValueUpdate(
    ApplicationBrowserPolicyValueRead? Before,
    ApplicationBrowserPolicyValueRead? After,
    bool Entered,
    bool Completed,
    string? ErrorType,
    int? ErrorHResult)
{
    public string? ReadbackErrorType { get; init; }
    public int? ReadbackErrorHResult { get; init; }
    public string? CleanupErrorType { get; init; }
    public int? CleanupErrorHResult { get; init; }
}

/// <summary>
/// A container this recipe created, as acquired right after creation, with the value names the
/// selection may place in it.
/// </summary>
internal sealed record ApplicationBrowserPolicyValueContainerBinding(
    ApplicationBrowserPolicyContainerRead CreatedContainer,
    IReadOnlyList<string> SelectedValueNames);
