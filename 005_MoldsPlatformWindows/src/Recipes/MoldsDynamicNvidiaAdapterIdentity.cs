/*
 * Holds string identity fields for an adapter, which can be attached to registry key snapshots.
 */
namespace Molds.Platform.Windows.Recipes;

internal sealed record MoldsDynamicNvidiaAdapterIdentity(
    string AdapterFingerprint,
    string DisplayName,
    string DriverVersion,
    string DriverInf,
    string VendorStatus);
