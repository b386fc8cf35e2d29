/*
 * Records proof that the temporary power plan changes of one session were reversed. There is one
 * optional step per stage: creation, edits and selection. A step pairs the stage's original backup
 * reference with a successful restore report and is checked against the session's backup for that
 * stage and a fixed tweak id. CoversRecordedOriginals tells whether every stage the session backed
 * up has a persisted report. Null steps are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Gaming;

/// <summary>Non-secret reversal observation for one power phase and its recipe lifetime.</summary>
/// <param name="Original">Actual original captured before the first effective write.</param>
/// <param name="Report">Saved report for this exact recovery attempt.</param>
/// <param name="ReportPersisted">Whether the report is durably saved in recipe state.</param>
public sealed record GameModePowerRecipeRecoveryStep(
	Molds.Core.Domain.BackupReference Original,
	Molds.Core.Domain.TweakRestoreReport Report,
	bool ReportPersisted)
{
	internal void Validate(Molds.Core.Domain.BackupReference expected, string expectedTweakId)
	{
		ArgumentNullException.ThrowIfNull(Original);
		ArgumentNullException.ThrowIfNull(Report);
		// The original is checked against its own rules before it is compared with the session's
		// backup.
		GameModeProcessPolicyBackups.Validate(Original, true, expectedTweakId);
		// A null expected backup fails here, so a step recorded for a stage the session never
		// backed up is invalid. The report must succeed, have its own nonzero transaction id,
		// reverse this exact original and have ordered, set timestamps.
		if(expected is null || Original != expected
			|| Report.Status != Molds.Core.Domain.RestoreStatus.Succeeded
			|| Report.RestoreTransactionId == Guid.Empty
			|| Report.RestoreTransactionId == Report.SourceTransactionId
			|| Report.SourceTransactionId != Original.TransactionId
			|| Report.TweakId != expectedTweakId
			|| Report.StartedAtUtc == default || Report.FinishedAtUtc == default
			|| Report.FinishedAtUtc < Report.StartedAtUtc
			|| string.IsNullOrWhiteSpace(Report.Message))
			throw new InvalidDataException("The power recovery observation does not match its actual original and successful report.");
	}
}

/// <summary>Non-secret per-stage power reversal observations for one bound session.</summary>
public sealed record GameModePowerRecipeRecovery(
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] GameModePowerRecipeRecoveryStep? Creation = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] GameModePowerRecipeRecoveryStep? Edits = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] GameModePowerRecipeRecoveryStep? Selection = null)
{
	/// <summary>
	/// Unknown stage values throw, so a null result only ever means that the stage has no
	/// observation.
	/// </summary>
	public GameModePowerRecipeRecoveryStep? Get(GameModePowerRecipeStage stage) => stage switch {
		GameModePowerRecipeStage.Creation => Creation,
		GameModePowerRecipeStage.Edits => Edits,
		GameModePowerRecipeStage.Selection => Selection,
		_ => throw new InvalidDataException("The power recovery stage is unsupported.")
	};

	public void Validate(GameModeProcessSession session)
	{
		ArgumentNullException.ThrowIfNull(session);
		// At least one stage must be observed; an all-null recovery is rejected even when a
		// checkpoint exists.
		if(!session.HasPowerCheckpoint || (Creation is null && Edits is null && Selection is null))
			throw new InvalidDataException("Power recipe recovery requires an actual prepared checkpoint and a phase observation.");
		// The null-forgiving backup is passed straight on, and a null backup makes the step's
		// Validate throw rather than pass.
		Creation?.Validate(session.PowerCreationBackup!, "game.power.temporary-plan-creation");
		Edits?.Validate(session.PowerEditsBackup!, "game.power.temporary-plan-edits");
		Selection?.Validate(session.PowerSelectionBackup!, "game.power.temporary-plan-selection");
	}

	/// <summary>
	/// A stage without a backup counts as covered. With only a creation backup, a persisted
	/// Creation step alone gives true even when Edits and Selection are null.
	/// </summary>
	internal bool CoversRecordedOriginals(GameModeProcessSession session)
		=> (session.PowerCreationBackup is null || Creation?.ReportPersisted == true)
			&& (session.PowerEditsBackup is null || Edits?.ReportPersisted == true)
			&& (session.PowerSelectionBackup is null || Selection?.ReportPersisted == true);
}
