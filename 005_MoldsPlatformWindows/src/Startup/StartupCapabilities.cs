/*
 * Captures, deletes, restores and compares one startup Registry value named by a validated
 * definition, and declares the records that carry a backup pair and a redacted audit report. Each
 * store method opens the base key for the definition's hive and view afresh, so no key handle is
 * kept between calls. A snapshot from Capture is what Restore and Matches take back; IsDisabled
 * looks only at whether the value exists.
 */
using Molds.Core.Startup;
using Microsoft.Win32;
using RegistryKey = Microsoft.Win32.RegistryKey;

namespace Molds.Platform.Windows.Startup;

/// <summary>
/// Keeps a captured snapshot together with the definition it was taken from.
/// </summary>
public sealed record StartupRegistryEntryBackup(
    StartupRegistryEntryDefinition Definition,
    Registry.RegistryValueSnapshot Snapshot);

/// <summary>Redacted enriched startup candidate projection.</summary>
public sealed record StartupAuditEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Scope { get; init; }
    public required string Source { get; init; }
    public required StartupOptimizationRecommendation Recommendation { get; init; }
    public required string Assessment { get; init; }
    public required bool Actionable { get; init; }
    public required bool IncludedInRecommendedSelection { get; init; }
}

/// <summary>Redacted enriched startup audit projection.</summary>
public sealed record StartupAuditReport
{
    public required string Status { get; init; }
    /// <summary>
    /// Unlike the required counts, entries default to an empty list when not set.
    /// </summary>
    public IReadOnlyList<StartupAuditEntry> Entries { get; init; } = [];
    public required int ActionableCount { get; init; }
    public required int RecommendedCount { get; init; }
    public required bool WindowsConfigurationChangesMade { get; init; }
}

internal sealed class StartupRegistryEntryStore
{
    private readonly StartupRegistryEntryDefinition _definition;

    public StartupRegistryEntryStore(StartupRegistryEntryDefinition definition)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // Validation runs once here; the other methods use the hive, view, key path and value name
        // without checking them again.
        _definition.Validate();
    }

    public Registry.RegistryValueSnapshot Capture()
    {
        using var root = RegistryKey.OpenBaseKey(_definition.Hive, _definition.View);
        using var key = root.OpenSubKey(_definition.KeyPath, writable: false);
        // A missing key is recorded as a value that did not exist, not as an error.
        return key is null
            ? new Registry.RegistryValueSnapshot(false, null, null)
            : Registry.ExactRegistryValueStore.Capture(key, _definition.ValueName);
    }

    public void Disable()
    {
        using var root = RegistryKey.OpenBaseKey(_definition.Hive, _definition.View);
        using var key = root.OpenSubKey(_definition.KeyPath, writable: true)
            ?? throw new InvalidOperationException("The startup Registry key is unavailable.");
        // Deleting a value that is already absent does nothing, so Disable can run again; only a
        // missing key throws.
        key.DeleteValue(_definition.ValueName, throwOnMissingValue: false);
    }

    public bool IsDisabled()
    {
        return !Capture().Existed;
    }

    public void Restore(Registry.RegistryValueSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var root = RegistryKey.OpenBaseKey(_definition.Hive, _definition.View);
        // A snapshot of an existing value creates the key if needed; a snapshot of an absent value
        // only opens it, and a missing key then leaves nothing to remove.
        using var key = snapshot.Existed
            ? root.CreateSubKey(_definition.KeyPath, writable: true)
            : root.OpenSubKey(_definition.KeyPath, writable: true);
        if (key is null)
        {
            if (snapshot.Existed)
            {
                throw new InvalidOperationException("The startup Registry key could not be created.");
            }

            return;
        }

        Registry.ExactRegistryValueStore.Restore(key, _definition.ValueName, snapshot);
    }

    public bool Matches(Registry.RegistryValueSnapshot snapshot)
    {
        using var root = RegistryKey.OpenBaseKey(_definition.Hive, _definition.View);
        using var key = root.OpenSubKey(_definition.KeyPath, writable: false);
        // With the key absent, the current state matches only a snapshot that recorded no value.
        return key is null ? !snapshot.Existed : Registry.ExactRegistryValueStore.Matches(key, _definition.ValueName, snapshot);
    }
}
