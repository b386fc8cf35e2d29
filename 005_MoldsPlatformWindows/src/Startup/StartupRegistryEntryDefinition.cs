/*
 * Describes one Run-key value and checks that it is exactly the current-user Run entry it claims
 * to be; the tweak constructor and backup reading both call Validate before any Registry work.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Startup;

/// <summary>
/// Exact current-user startup Registry value selected from an enumerated item.
/// </summary>
public sealed record StartupRegistryEntryDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required RegistryHive Hive { get; init; }
    public required RegistryView View { get; init; }
    public required string KeyPath { get; init; }
    public required string ValueName { get; init; }
    public required string Scope { get; init; }
    public required string Source { get; init; }

    /// <summary>
    /// Throws on the first rule broken: current-user hive, 32- or 64-bit view, the Run key path in
    /// any letter case, non-blank text fields, then a consistent identity.
    /// </summary>
    public void Validate()
    {
        if (Hive != RegistryHive.CurrentUser)
        {
            throw new InvalidDataException("Only current-user startup entries are transactional in this version.");
        }
        if (View is not (RegistryView.Registry32 or RegistryView.Registry64))
        {
            throw new InvalidDataException("The startup Registry view is unsupported.");
        }
        if (!KeyPath.Equals(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Only the current-user Run key is transactional in this version.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(DisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(ValueName);
        ArgumentException.ThrowIfNullOrWhiteSpace(Scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(Source);
        // The display name must equal the value name exactly, and the scope must be the literal
        // CurrentUser.
        if (!Scope.Equals("CurrentUser", StringComparison.Ordinal) ||
            !DisplayName.Equals(ValueName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup backup does not describe one exact current-user Run value.");
        }
        // Registry64 gives RegistryRun64; after the view check above, the only other case is
        // Registry32, which gives RegistryRun32.
        string expectedSource = View == RegistryView.Registry64 ? "RegistryRun64" : "RegistryRun32";
        // The Id must equal the one the catalog builds from the same view and value name, so an
        // edited Id or name is rejected.
        if (!Source.Equals(expectedSource, StringComparison.Ordinal) ||
            !Id.Equals(WindowsStartupEntryCatalog.BuildTransactionalId(View, ValueName), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The startup backup identity does not match its exact Registry value.");
        }
    }
}
