/*
 * The four QR Code error-correction levels, numbered in ascending order of recoverable damage from
 * Low to High.
 */
namespace Molds.Core.Bios.Guide;

public enum BiosQrErrorCorrection
{
    Low = 0,
    Medium = 1,
    Quartile = 2,
    High = 3,
}
