/*
 * What recovery does with a stored profile transaction.
 */
namespace Molds.Core.Gpu;

public enum NvidiaProfileRecoveryDecision
{
    ContinueActive,
    CompleteApplyingAsActive,
    CompleteRestoringAsRestored,
    ArchivePreparingWithoutMutation,
    BlockForRecovery
}
