/*
 * Lists the three action surfaces a unified card can present.
 */
namespace Molds.Application.Presentation;

public enum UnifiedCardActionSurface
{
    ConnectedAction,
    Optimized,
    ReadOnly
}
