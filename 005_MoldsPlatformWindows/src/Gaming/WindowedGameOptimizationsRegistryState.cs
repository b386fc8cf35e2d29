using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// The DirectX user-preference key's existence and the exact DirectXUserGlobalSettings value, as
/// captured before the windowed-game optimization changes it.
/// </summary>
internal sealed record WindowedGameOptimizationsRegistryState(bool KeyExisted, RegistryValueSnapshot Value);
