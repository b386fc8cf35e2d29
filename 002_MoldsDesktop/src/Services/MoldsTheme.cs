/*
 * Two colour themes; IceCyan, as value zero, is the default.
 */
namespace Molds.Desktop.Services;

public enum MoldsTheme
{
    IceCyan,
    OledPitchBlack
}
