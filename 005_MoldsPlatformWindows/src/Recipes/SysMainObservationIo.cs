/*
 * Holds the two functions used to read a service's SCM configuration and its status by name, each
 * required to be non-null at construction.
 */
using System;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Recipes;

internal sealed class SysMainObservationIo
{
    internal SysMainObservationIo(
        Func<string, ServiceConfigurationObservation> configuration,
        Func<string, ServiceStatusObservation> status)
    {
        Configuration = configuration
            ?? throw new ArgumentNullException(nameof(configuration));
        Status = status ?? throw new ArgumentNullException(nameof(status));
    }

    internal Func<string, ServiceConfigurationObservation> Configuration { get; }

    internal Func<string, ServiceStatusObservation> Status { get; }
}
