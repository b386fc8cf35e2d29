using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Observes the selected browser policy surface and reads or updates one selected policy value
/// under its acquired Registry context.
/// </summary>
internal interface IApplicationBrowserPolicyResourceTransport
{
    ApplicationBrowserPolicyFileOriginal Observe(ApplicationOptimizationLevel level, CancellationToken token);

    ApplicationBrowserPolicyValueRead ObserveValue(ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context, CancellationToken token,
        ApplicationBrowserPolicyValueContainerBinding? container = null);

    /// <summary>
    /// Replaces <paramref name="expected"/> with <paramref name="replacement"/>.
    /// <paramref name="beforeDispatch"/> runs after the before read and <paramref name="entered"/>
    /// once, right before the setter.
    /// </summary>
    ApplicationBrowserPolicyValueUpdate Update(ApplicationRegistrySnapshot target,
        LocalMachineRegistryPreferenceContext context, RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
        Action beforeDispatch, Action entered, CancellationToken token,
        ApplicationBrowserPolicyValueContainerBinding? container = null);
}

/// <summary>One retained policy value for the whole of one read or write transaction.</summary>
internal interface IApplicationBrowserPolicyValueSession : IDisposable
{
    ApplicationBrowserPolicyValueRead Read();

    void Write(RegistryValueSnapshot expected, RegistryValueSnapshot replacement, Action entered, CancellationToken token);

    /// <summary>Writes a value inside a container this recipe created and still holds.</summary>
    void WriteInContainer(RegistryValueSnapshot expected, RegistryValueSnapshot replacement,
        ApplicationBrowserPolicyValueContainerBinding container, Action entered, CancellationToken token);
}

/// <summary>One retained policy key that may be created new, or removed while still empty.</summary>
internal interface IApplicationBrowserPolicyContainerSession : IDisposable
{
    ApplicationBrowserPolicyContainerRead Read();

    (int Status, uint Disposition) CreateNew(ApplicationBrowserPolicyContainerRead before, Action entered, CancellationToken token);

    int RemoveEmpty(ApplicationBrowserPolicyContainerRead expected, Action entered, CancellationToken token);
}

/// <summary>One opened existing Edge policy key, limited to its reviewed value names.</summary>
internal interface IApplicationBrowserPolicyExistingValueHandle : IDisposable
{
    bool IsUsable { get; }

    /// <summary>The key name the managed handle reports.</summary>
    string ReportedName { get; }

    /// <summary>The key name read from the live native handle.</summary>
    string ReadNativeName(CancellationToken token);

    RegistryValueSnapshot CaptureValue(string name, CancellationToken token);

    void WriteValue(string name, RegistryValueSnapshot replacement, CancellationToken token);

    void Flush(CancellationToken token);

    /// <summary>Observes the key at this handle's path and its parent under the given context.</summary>
    ApplicationBrowserPolicyContainerRead ReadContainer(LocalMachineRegistryPreferenceContext context, CancellationToken token);
}
