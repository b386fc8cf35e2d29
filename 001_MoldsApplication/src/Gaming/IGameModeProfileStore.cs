/*
 * Persists several kinds of game mode state, each through its own calls. Profile and policy
 * documents always load as values. Single records such as the draft, process session, recovery
 * journal and active benchmark workflow can be loaded, saved and deleted, and their loads may
 * return null. Saving a report returns a string, and only the latest report of each kind can be
 * loaded back.
 */
using Molds.Core.Gaming;

namespace Molds.Application.Gaming;

public interface IGameModeProfileStore
{
    /// <summary>
    /// Unlike the single records below, the profile and policy loads are not nullable.
    /// </summary>
    ValueTask<GameModeProfileDocument> LoadProfilesAsync(CancellationToken cancellationToken);

    ValueTask SaveProfilesAsync(GameModeProfileDocument document, CancellationToken cancellationToken);

    ValueTask<GameModeProfilePolicyDocument> LoadProfilePoliciesAsync(CancellationToken cancellationToken);

    ValueTask SaveProfilePoliciesAsync(GameModeProfilePolicyDocument document, CancellationToken cancellationToken);

    /// <summary>
    /// The draft, process session, recovery journal and active workflow each come as a load, save
    /// and delete trio, and their loads may return null.
    /// </summary>
    ValueTask<GameModeSessionDraft?> LoadSessionDraftAsync(CancellationToken cancellationToken);

    ValueTask SaveSessionDraftAsync(
        GameModeSessionDraft draft,
        CancellationToken cancellationToken);

    ValueTask DeleteSessionDraftAsync(CancellationToken cancellationToken);

    ValueTask<GameModeProcessSession?> LoadProcessSessionAsync(CancellationToken cancellationToken);

    ValueTask SaveProcessSessionAsync(
        GameModeProcessSession session,
        CancellationToken cancellationToken);

    ValueTask DeleteProcessSessionAsync(CancellationToken cancellationToken);

    ValueTask<GameModeRecoveryJournal?> LoadRecoveryJournalAsync(CancellationToken cancellationToken);

    ValueTask SaveRecoveryJournalAsync(
        GameModeRecoveryJournal journal,
        CancellationToken cancellationToken);

    ValueTask DeleteRecoveryJournalAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Each report save returns a string, while loading gives back only the latest report of that
    /// kind.
    /// </summary>
    ValueTask<GameModeSessionEvidenceReport?> LoadLatestSessionEvidenceReportAsync(
        CancellationToken cancellationToken);

    ValueTask<string> SaveSessionEvidenceReportAsync(
        GameModeSessionEvidenceReport report,
        CancellationToken cancellationToken);

    ValueTask<GameModeFrameTelemetryCaptureReport?> LoadLatestFrameTelemetryReportAsync(
        CancellationToken cancellationToken);

    ValueTask<string> SaveFrameTelemetryReportAsync(
        GameModeFrameTelemetryCaptureReport report,
        CancellationToken cancellationToken);

    ValueTask<GameModePresetBenchmarkWorkflow?> LoadActivePresetBenchmarkWorkflowAsync(
        CancellationToken cancellationToken);

    ValueTask SaveActivePresetBenchmarkWorkflowAsync(
        GameModePresetBenchmarkWorkflow workflow,
        CancellationToken cancellationToken);

    ValueTask DeleteActivePresetBenchmarkWorkflowAsync(CancellationToken cancellationToken);

    ValueTask<GameModePresetBenchmarkResult?> LoadLatestPresetBenchmarkResultAsync(
        CancellationToken cancellationToken);

    ValueTask<string> SavePresetBenchmarkResultAsync(
        GameModePresetBenchmarkResult result,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other reports, the latest compatibility report is looked up for one given
    /// profile.
    /// </summary>
    ValueTask<GameModeCompatibilityCheckReport?> LoadLatestCompatibilityReportAsync(
        GameModeProfile profile,
        CancellationToken cancellationToken);

    ValueTask<string> SaveCompatibilityReportAsync(
        GameModeCompatibilityCheckReport report,
        CancellationToken cancellationToken);
}
