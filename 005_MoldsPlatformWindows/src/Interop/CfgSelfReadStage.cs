/*
 * Names the stages of a CfgSelfRead by position: IdentityBefore 0, QueryPolicy 1, IdentityAfter 2,
 * Complete 3.
 */
namespace Molds.Platform.Windows.Interop;

internal enum CfgSelfReadStage
{
    IdentityBefore,
    QueryPolicy,
    IdentityAfter,
    Complete
}
