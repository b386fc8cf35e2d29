/*
 * The result of enumerating graphics adapters; Complete is zero, and the other members name gaps,
 * ambiguity or a detection error.
 */
namespace Molds.Core.Domain;

public enum GraphicsAdapterEnumerationStatus
{
    Complete = 0,
    Missing = 1,
    Incomplete = 2,
    Ambiguous = 3,
    DetectionError = 4,
}
