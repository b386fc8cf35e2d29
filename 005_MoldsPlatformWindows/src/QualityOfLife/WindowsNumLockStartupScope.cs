/*
 * Holds a NumLock startup backup as a list of per-target hive, key path, key-existed flag and
 * value snapshot.
 */
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.QualityOfLife;

internal sealed record NumLockRegistryTargetState(
    string Hive,
    string KeyPath,
    bool KeyExisted,
    RegistryValueSnapshot Value);

internal sealed record NumLockStartupBackupState(
    IReadOnlyList<NumLockRegistryTargetState> Targets);
