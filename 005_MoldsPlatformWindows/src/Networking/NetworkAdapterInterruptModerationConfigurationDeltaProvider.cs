/*
 * Immutable records that capture one registry read: the class names, mapping rows, the chosen
 * subkey, driver identity values, the parameter type, its named option entries and the current
 * value, plus start and finish times.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking
{
    /// <summary>
    /// Pairs one option's name with the registry value read for it.
    /// </summary>
    internal sealed record InterruptModerationConfigurationEnumEntry(
        string Name,
        RegistryValueSnapshot Value);

    /// <summary>
    /// The subkey and key names are nullable, so a frame can still record a read where no subkey
    /// was selected.
    /// </summary>
    internal sealed record InterruptModerationConfigurationFrame(
        LocalMachineRegistryPreferenceContext Context,
        string ReportedClassName,
        string NativeClassName,
        IReadOnlyList<InterruptModerationConfigurationMapRow> Mapping,
        string? SelectedSubKeyName,
        string? ReportedKeyName,
        string? NativeKeyName,
        RegistryValueSnapshot DriverDescription,
        RegistryValueSnapshot ProviderName,
        RegistryValueSnapshot DriverVersion,
        RegistryValueSnapshot ParameterType,
        IReadOnlyList<InterruptModerationConfigurationEnumEntry> Enumeration,
        RegistryValueSnapshot Value,
        DateTimeOffset StartedAtUtc,
        DateTimeOffset FinishedAtUtc)
    {
        /// <summary>
        /// Init-only and outside the positional parameters, so it defaults to an empty list unless
        /// an initializer or with-expression sets it.
        /// </summary>
        internal IReadOnlyList<string> EnumerationSubKeys { get; init; } = [];
    }
}
