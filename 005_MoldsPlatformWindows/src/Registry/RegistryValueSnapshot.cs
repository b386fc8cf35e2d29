/*
 * Immutable record of a value's presence, kind and captured data.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Registry;

public sealed record RegistryValueSnapshot(bool Existed, RegistryValueKind? Kind = null, RegistryCapturedValue? Value = null);
