/*
 * Outcome of a compatibility check. NotChecked is the zero default.
 */
namespace Molds.Core.Gaming;

public enum GameModeCompatibilityState
{
    NotChecked,
    Compatible,
    Limited,
    Unsupported,
    Cancelled,
    Failed
}
