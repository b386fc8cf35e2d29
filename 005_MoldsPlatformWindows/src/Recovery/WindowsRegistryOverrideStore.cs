/*
 * Captures, deletes, restores and compares chosen registry values under HKEY_LOCAL_MACHINE in the
 * 64-bit registry view. Capture yields one snapshot entry per target in input order, and a missing
 * key is recorded as a value that does not exist. Remove and Restore group entries by path
 * case-insensitively, so each key is opened once and flushed after its values change. Matches
 * recaptures the targets named by a snapshot and compares the two entry by entry.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// Analyzers flag calls from code that is not guarded for Windows 10.0.19041 or later.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsRegistryOverrideStore
{
    public RegistryOverrideSnapshot Capture(
        IReadOnlyCollection<RegistryOverrideTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Opening the 64-bit view explicitly makes 32-bit and 64-bit processes read the same keys.
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        var entries = new List<RegistryOverrideBackupEntry>();
        foreach (var target in targets)
        {
            using var key = hklm.OpenSubKey(target.Path, writable: false);
            // A missing key is recorded as Existed false with null kind and value, so
            // HasNoOverrides and Matches treat it as an absent value.
            var snapshot = key is null
                ? new RegistryValueSnapshot(false, null, null)
                : ExactRegistryValueStore.Capture(key, target.ValueName);
            // One entry per target, duplicates included, in input order. Matches relies on this
            // order when zipping.
            entries.Add(new RegistryOverrideBackupEntry(
                target.Path,
                target.ValueName,
                snapshot));
        }
        return new RegistryOverrideSnapshot(entries);
    }

    public void Remove(IReadOnlyCollection<RegistryOverrideTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        // OrdinalIgnoreCase merges paths that differ only in case. For example, targets A\B:X and
        // a\b:Y form one group that deletes both X and Y.
        foreach (var group in targets
            .GroupBy(static target => target.Path, StringComparer.OrdinalIgnoreCase))
        {
            using var key = hklm.OpenSubKey(group.Key, writable: true);
            if (key is null)
            {
                // A missing key already holds none of the values, so it is skipped rather than
                // created.
                continue;
            }
            foreach (var target in group)
            {
                // A missing value is ignored, so repeating Remove is a no-op.
                key.DeleteValue(target.ValueName, throwOnMissingValue: false);
            }
            key.Flush();
        }
    }

    public void Restore(RegistryOverrideSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        foreach (var group in snapshot.Entries
            .GroupBy(static entry => entry.Path, StringComparer.OrdinalIgnoreCase))
        {
            // The key is created only if at least one captured value existed. A group recorded as
            // entirely absent never creates a missing key.
            using var key = group.Any(static entry => entry.Snapshot.Existed)
                ? hklm.CreateSubKey(group.Key, writable: true)
                : hklm.OpenSubKey(group.Key, writable: true);
            if (key is null)
            {
                continue;
            }
            foreach (var entry in group)
            {
                ExactRegistryValueStore.Restore(
                    key,
                    entry.ValueName,
                    entry.Snapshot);
            }
            key.Flush();
        }
    }

    public bool HasNoOverrides(IReadOnlyCollection<RegistryOverrideTarget> targets)
    {
        // Missing keys count as having no override. An empty target list returns true, because All
        // over an empty sequence is true.
        return Capture(targets).Entries.All(static entry =>
            !entry.Snapshot.Existed);
    }

    public bool Matches(RegistryOverrideSnapshot expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Targets are rebuilt in the snapshot's order, so the fresh capture lines up one-to-one
        // with it.
        var targets = expected.Entries
            .Select(static entry => new RegistryOverrideTarget(
                entry.Path,
                entry.ValueName))
            .ToArray();
        var current = Capture(targets);
        // The count check is needed because Zip stops at the shorter list. Without it, a truncated
        // capture could still pass.
        return current.Entries.Count == expected.Entries.Count &&
            current.Entries.Zip(expected.Entries).All(static pair =>
                pair.First.Path.Equals(
                    pair.Second.Path,
                    StringComparison.OrdinalIgnoreCase) &&
                pair.First.ValueName.Equals(
                    pair.Second.ValueName,
                    StringComparison.OrdinalIgnoreCase) &&
                SnapshotsEqual(pair.First.Snapshot, pair.Second.Snapshot));
    }

    private static bool SnapshotsEqual(
        RegistryValueSnapshot left,
        RegistryValueSnapshot right)
    {
        return left.Existed == right.Existed &&
            left.Kind == right.Kind &&
            CapturedValuesEqual(left.Value, right.Value);
    }

    private static bool CapturedValuesEqual(
        RegistryCapturedValue? left,
        RegistryCapturedValue? right)
    {
        // This also covers the case where both are null, so two absent captured values compare
        // equal.
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null || right is null)
        {
            return false;
        }
        // Strings and base64 binary compare ordinally, so case counts. Multi-string arrays compare
        // element-wise, and a null array equals only another null array.
        return string.Equals(
                left.StringValue,
                right.StringValue,
                StringComparison.Ordinal) &&
            left.DWordValue == right.DWordValue &&
            left.QWordValue == right.QWordValue &&
            string.Equals(
                left.BinaryBase64,
                right.BinaryBase64,
                StringComparison.Ordinal) &&
            ((left.MultiStringValue is null && right.MultiStringValue is null) ||
                (left.MultiStringValue is not null &&
                    right.MultiStringValue is not null &&
                    left.MultiStringValue.AsSpan().SequenceEqual(
                        right.MultiStringValue.AsSpan(),
                        StringComparer.Ordinal)));
    }
}
