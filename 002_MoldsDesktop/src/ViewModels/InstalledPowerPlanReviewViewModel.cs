/*
 * Lets the user pick a .pow source through the injected picker, hands the path to the coordinator
 * for a read-only comparison, and publishes the summary, detail and review contract for binding.
 * ReviewFromPickerAsync is the single path: it sets the busy flag, which disables ReviewCommand,
 * shows an interim message, awaits the coordinator, then shows either the result or a fixed
 * cancelled or unavailable message. The busy flag is cleared in finally. Update raises the
 * notifications for Summary, Detail and Review together so bindings see them change as one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed class InstalledPowerPlanReviewViewModel : ObservableObject
{
    private readonly InstalledPowerPlanReviewCoordinator _coordinator;
    private readonly Func<string?> _pickSource;
    private bool _isBusy;
    private InstalledPowerPlanReviewContract? _review;
    private string _summary = "Review an installed power plan";
    private string _detail =
        "Choose a .pow source to compare its explicit values with installed plans. This does not import or activate a plan.";

    public InstalledPowerPlanReviewViewModel(
        InstalledPowerPlanReviewCoordinator coordinator,
        Func<string?> pickSource)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _pickSource = pickSource ?? throw new ArgumentNullException(nameof(pickSource));
        // The returned task is discarded, so every exception has to be handled inside
        // ReviewFromPickerAsync. CanExecute reads IsBusy, which keeps the command disabled while a
        // review runs.
        ReviewCommand = new RelayCommand(_ => _ = ReviewFromPickerAsync(), _ => !IsBusy);
    }

    public RelayCommand ReviewCommand { get; }

    public bool IsBusy => _isBusy;

    public string Summary => _summary;

    public string Detail => _detail;

    public string Scope =>
        "Read-only comparison of explicit source values. Other settings and later changes are not covered. Activation and import remain unavailable until native recovery is qualified.";

    public InstalledPowerPlanReviewContract? Review => _review;

    public async Task ReviewFromPickerAsync(CancellationToken cancellationToken = default)
    {
        // Stops re-entry by direct callers, which the command's CanExecute does not cover.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;
        OnPropertyChanged(nameof(IsBusy));
        ReviewCommand.RaiseCanExecuteChanged();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = _pickSource();
            // A null from the picker means nothing was chosen, so the previous summary, detail and
            // review stay as they were. The finally block still clears the busy flag.
            if (source == null)
            {
                return;
            }

            // The old review is cleared before the interim text, so bindings never show a stale
            // result next to the "Comparing" message.
            _review = null;
            Update(
                "Comparing power-plan values…",
                "Reading the selected source and installed plans. No plan is being changed.");
            _review = await _coordinator.ReviewAsync(source, cancellationToken);
            Update(_review.Summary, _review.Detail);
        }
        catch (OperationCanceledException)
        {
            _review = null;
            Update(
                "Comparison cancelled",
                "No completed comparison is available. No plan was changed.");
        }
        catch (Exception)
        {
            _review = null;
            Update(
                "Comparison unavailable",
                "The selected source or installed plans could not be read completely. Select a valid .pow file and retry; no plan was changed.");
        }
        finally
        {
            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            ReviewCommand.RaiseCanExecuteChanged();
        }
    }

    private void Update(string summary, string detail)
    {
        _summary = summary;
        _detail = detail;
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(Detail));
        // Review is raised here as well because each caller sets _review just before calling
        // Update.
        OnPropertyChanged(nameof(Review));
    }
}
