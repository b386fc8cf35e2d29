namespace Molds.Application.Presentation;

/// <summary>
/// The scope names a saved registry-preference backup records in its "scope" metadata entry; the
/// member names are the exact stored strings.
/// </summary>
internal enum AppOperationScope
{
    LocalMachineRegistryPreferences,
    CurrentUserRegistryPreferences
}
