/*
 * Records captured registry key state, including whether each key existed, its value states, and
 * an optional adapter identity and owned applied values.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Recipes;

internal sealed record MoldsDynamicRegistryKeySnapshot(
    string KeyPath,
    bool KeyExisted,
    IReadOnlyList<MoldsRegistryValueState> Values,
    MoldsDynamicNvidiaAdapterIdentity? NvidiaAdapter = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<MoldsRegistryValueState>? OwnedAppliedValues = null);
internal sealed record MoldsDynamicRegistryState(IReadOnlyList<MoldsDynamicRegistryKeySnapshot> Keys);
