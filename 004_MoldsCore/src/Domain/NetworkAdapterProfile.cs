/*
 * Immutable record of one network adapter; IsPhysical is nullable, so unknown stays distinct from
 * false.
 */
namespace Molds.Core.Domain;

public sealed record NetworkAdapterProfile(
    string Id,
    string Name,
    string Vendor,
    string DriverVersion,
    string InterfaceType,
    string OperationalStatus,
    long SpeedBitsPerSecond,
    bool? IsPhysical,
    bool IsTweakCandidate);
