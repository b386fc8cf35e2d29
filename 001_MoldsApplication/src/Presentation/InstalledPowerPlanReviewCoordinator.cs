/*
 * Compares a .pow power-plan file against the installed plans and turns the result into a
 * read-only presentation contract. ReviewAsync checks the path, runs an inspector from the
 * injected factory on a thread-pool task and timestamps the work. Present then maps the
 * inspector's deployment decision and conflict flag to a status, a label and guidance text.
 * Nothing here activates or imports a plan.
 */
namespace Molds.Application.Presentation;

public sealed class InstalledPowerPlanReviewCoordinator
{
    /// <summary>
    /// The factory is called once per review with the source path, so building the inspector
    /// happens inside the background task together with the inspection.
    /// </summary>
    private readonly Func<string, Molds.Core.Power.IPowerPlanDeploymentInspector> _createInspector;

    public InstalledPowerPlanReviewCoordinator(
        Func<string, Molds.Core.Power.IPowerPlanDeploymentInspector> createInspector)
    {
        _createInspector = createInspector ?? throw new ArgumentNullException(nameof(createInspector));
    }

    public async System.Threading.Tasks.Task<Molds.Contracts.Presentation.InstalledPowerPlanReviewContract>
        ReviewAsync(
            string sourcePath,
            System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // The extension check ignores case, so a file ending in .POW passes. A path with no
        // extension is rejected.
        if (!string.Equals(System.IO.Path.GetExtension(sourcePath), ".pow", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Select a .pow power-plan file.", nameof(sourcePath));
        }

        // This check comes before the start time is taken, so an already-cancelled token throws
        // before any inspector is created.
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset started = DateTimeOffset.UtcNow;

        // Both the factory call and Inspect run on a thread-pool thread, so the caller is not
        // blocked. The token only stops the task from starting; it does not interrupt Inspect once
        // it is running.
        Molds.Core.Power.PowerPlanActivationSnapshot snapshot =
            await System.Threading.Tasks.Task.Run(
                () => _createInspector(sourcePath).Inspect(),
                cancellationToken).ConfigureAwait(false);

        // Checking again after inspection means a cancellation that arrives while Inspect runs
        // still discards the result instead of presenting it.
        cancellationToken.ThrowIfCancellationRequested();
        return Present(snapshot, started, DateTimeOffset.UtcNow);
    }

    private static Molds.Contracts.Presentation.InstalledPowerPlanReviewContract Present(
        Molds.Core.Power.PowerPlanActivationSnapshot snapshot,
        DateTimeOffset started,
        DateTimeOffset completed)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The decision is read before the consistency check, but it is only used when the
        // comparison is consistent.
        Molds.Core.Power.PowerPlanDeploymentPlan decision = snapshot.DeploymentPlan;
        // ReviewRequired and the cautious wording are the defaults. They remain whenever the comparison
        // is inconsistent or the decision matches none of the cases below.
        Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus status =
            Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus.ReviewRequired;
        string label = "Comparison requires review";
        string guidance = "A complete, consistent comparison could not be established. No plan was changed.";

        // For example, a consistent snapshot with ImportRequired and ExistingSameNameConflict set
        // gives status ImportRequired, and its guidance ends with the same-name sentence.
        if (snapshot.HasConsistentComparison)
        {
            switch (decision.Decision)
            {
                case Molds.Core.Power.PowerPlanDeploymentDecision.AlreadyActiveEquivalent:
                    status = Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus.AlreadyActive;
                    label = "Matching plan is already active";
                    guidance = "The active plan matches the source name and all explicit source values. No activation is needed.";
                    break;

                case Molds.Core.Power.PowerPlanDeploymentDecision.ActiveValuesEquivalentDifferentName:
                    status =
                        Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus
                            .ActiveValuesEquivalent;
                    label = "Active plan has the same explicit values";
                    guidance = "The name differs. Importing a plan is unnecessary for those values.";
                    break;

                case Molds.Core.Power.PowerPlanDeploymentDecision.ActivateInstalledEquivalent:
                    status =
                        Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus
                            .InstalledEquivalent;
                    label = "Matching installed plan is inactive";
                    guidance = "One installed plan matches the source name and explicit values. Activation remains unavailable; this review does not authorize it.";
                    break;

                case Molds.Core.Power.PowerPlanDeploymentDecision.ImportRequired:
                    status =
                        Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus
                            .ImportRequired;
                    label = "No matching installed plan";
                    guidance = "A separate qualified import would be needed. Existing plans must not be overwritten.";
                    break;
            }

            // The conflict note is added only to a recognised status, so a ReviewRequired result never
            // mentions a same-name conflict.
            if (status != Molds.Contracts.Presentation.InstalledPowerPlanReviewStatus.ReviewRequired &&
                decision.ExistingSameNameConflict)
            {
                guidance += " An installed same-name plan differs from the source.";
            }
        }

        return new Molds.Contracts.Presentation.InstalledPowerPlanReviewContract(
            status,
            started,
            completed,
            label,
            guidance);
    }
}
