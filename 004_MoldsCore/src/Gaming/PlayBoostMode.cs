/*
 * Boost preset choice: one of two fixed modes or a custom selection.
 */
namespace Molds.Core.Gaming;

public enum PlayBoostMode
{
    Competitive,
    Balanced,
    Custom
}
