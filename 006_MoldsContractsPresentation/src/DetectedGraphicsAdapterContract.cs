/*
 * Holds the vendor and name of one detected graphics adapter as an immutable record.
 */
namespace Molds.Contracts.Presentation;

public sealed record DetectedGraphicsAdapterContract(
    string Vendor,
    string Name);
