/*
 * Immutable value record describing one network adapter's identity and state.
 */
namespace Molds.Platform.Windows.Networking;

internal sealed record NetworkAdapterBindingObservation(string InstanceId, string AdapterName, string Description, bool Physical, bool Enabled);
