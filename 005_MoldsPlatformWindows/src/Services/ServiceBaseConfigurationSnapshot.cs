using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Services;

/// <summary>The complete base configuration of one service as the Service Control Manager reported it.</summary>
internal sealed record ServiceBaseConfigurationSnapshot(
    ServiceConfigurationScalars Scalars,
    uint TagId,
    ServiceConfigurationText BinaryPath,
    ServiceConfigurationText LoadOrderGroup,
    ServiceConfigurationText Dependencies,
    ServiceConfigurationText ServiceStartName,
    ServiceConfigurationText DisplayName);
