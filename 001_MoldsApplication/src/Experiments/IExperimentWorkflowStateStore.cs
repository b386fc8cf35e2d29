/*
 * Saves, loads and deletes experiment workflow state by workflow id, and can load all active
 * workflows; loading one by id may return null.
 */
namespace Molds.Application.Experiments;

/// <summary>
/// Durable store for experiment workflow state.
/// </summary>
public interface IExperimentWorkflowStateStore
{
    ValueTask SaveAsync(ExperimentWorkflowState state, CancellationToken cancellationToken);
    ValueTask<ExperimentWorkflowState?> LoadAsync(Guid workflowId, CancellationToken cancellationToken);
    ValueTask<IReadOnlyList<ExperimentWorkflowState>> LoadActiveAsync(CancellationToken cancellationToken);
    ValueTask DeleteAsync(Guid workflowId, CancellationToken cancellationToken);
}
