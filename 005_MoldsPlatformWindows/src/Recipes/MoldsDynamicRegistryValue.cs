/*
 * Describes one registry value to set by its name, value kind and desired data.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Recipes;

internal sealed record MoldsDynamicRegistryValue(string ValueName, RegistryValueKind Kind, object DesiredValue);
