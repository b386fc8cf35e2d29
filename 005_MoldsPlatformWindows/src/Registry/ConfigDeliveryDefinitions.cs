/*
 * Immutable records pair per-user registry string targets with captured state: whether each key
 * existed beforehand, plus a snapshot of each named value under it.
 */
using System.Collections.Generic;

namespace Molds.Platform.Windows.Registry {
    internal sealed record CurrentUserRegistryStringPreferenceTarget(
        string KeyPath,
        string ValueName,
        string DesiredValue
    );

    internal sealed record CurrentUserRegistryStringValueState(
        string ValueName,
        RegistryValueSnapshot Snapshot
    );

    /// <summary>
    /// Whether the key itself existed is stored apart from its value snapshots, at the level of
    /// each key.
    /// </summary>
    internal sealed record CurrentUserRegistryStringKeyState(
        string KeyPath,
        bool KeyExisted,
        IReadOnlyList<CurrentUserRegistryStringValueState> Values
    );

    internal sealed record CurrentUserRegistryStringPreferenceState(
        IReadOnlyList<CurrentUserRegistryStringKeyState> Keys
    );
}
