/*
 * Seams for network adapter settings: single advanced keywords, sets of keywords read together,
 * and protocol bindings. Each exposes ReadContext beside its reads. Keyword writes address an
 * adapter by class index and take a registry value snapshot. Restart is a separate call, so a
 * write and any restart it needs are issued independently.
 */
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

internal interface INetworkAdapterKeywordIo
{
    string ReadContext();
    IReadOnlyList<NetworkAdapterKeywordObservation> Read(string keyword);
    void Write(string classIndex, string keyword, RegistryValueSnapshot value);
    void Restart(string classIndex);
}

internal interface INetworkAdapterKeywordSetIo
{
    string ReadContext();
    IReadOnlyList<NetworkAdapterParameterSet> Read(IReadOnlyList<string> keywords);
    void Write(string classIndex, string keyword, RegistryValueSnapshot value);
    void Restart(string classIndex);
}

internal interface INetworkAdapterBindingIo
{
    string ReadContext();
    IReadOnlyList<NetworkAdapterBindingObservation> Read(string componentId);
    void SetEnabled(string instanceId, string componentId, bool enabled);
}
