using Molds.Core.Tools;

namespace Molds.Desktop.ViewModels;

// Observable state of one Useful Program "Run" button: idle -> download/verify/extract progress ->
// launching -> demoted to "Launch" once a local copy exists.
public sealed class UsefulProgramCardState : ObservableObject
{
    public const string DownloadAndLaunchLabel = "Download & Launch";
    public const string LaunchLabel = "Launch";

    private bool _isBusy;
    private bool _hasLocalCopy;
    private UsefulProgramStage _stage;
    private int? _percent;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Raise runs only when IsBusy actually flips, because ActionLabel and IsIndeterminate
            // both read _isBusy and would otherwise show stale text.
            if (SetProperty(ref _isBusy, value))
            {
                Raise();
            }
        }
    }

    // False until this program is known to be in the local cache, so a program already on disk doesn't open
    // as "Download & Launch".
    public bool HasLocalCopy
    {
        get => _hasLocalCopy;
        set
        {
            if (SetProperty(ref _hasLocalCopy, value))
            {
                Raise();
            }
        }
    }

    public UsefulProgramStage Stage => _stage;

    public double ProgressValue => _percent ?? 0;

    // Indeterminate while busy without a known percentage: a full-width pulse.
    public bool IsIndeterminate => _isBusy && _percent is null;

    public string ActionLabel => _isBusy
        ? _stage switch
        {
            UsefulProgramStage.Downloading => "Downloading...",
            UsefulProgramStage.DownloadProgress => _percent is int pct ? $"Downloading... ({pct}%)" : "Downloading...",
            UsefulProgramStage.Verifying => "Verifying...",
            UsefulProgramStage.Extracting => "Extracting...",
            _ => "Launching...",
        }
        : _hasLocalCopy ? LaunchLabel : DownloadAndLaunchLabel;

    public void Begin()
    {
        // Stage and percent are set before IsBusy so the change notifications raised by the setter
        // already see the Downloading stage with no percentage.
        _stage = UsefulProgramStage.Downloading;
        _percent = null;
        IsBusy = true;
        Raise();
    }

    public void Report(UsefulProgramProgress progress)
    {
        _stage = progress.Stage;
        // A percentage is kept only for DownloadProgress. Any other stage clears it, which
        // switches the bar back to an indeterminate pulse.
        _percent = progress.Stage == UsefulProgramStage.DownloadProgress ? progress.Percent : null;
        Raise();
    }

    public void End(bool hasLocalCopy)
    {
        _percent = null;
        // The field is written directly rather than through HasLocalCopy, so a single Raise after
        // IsBusy covers the label change without a second round of notifications.
        _hasLocalCopy = hasLocalCopy;
        IsBusy = false;
        Raise();
    }

    /// <summary>
    /// Every derived property is raised on each change because the label, bar and stage all depend
    /// on the same few fields, so a partial list would leave bindings stale.
    /// </summary>
    private void Raise()
    {
        OnPropertyChanged(nameof(Stage));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(IsIndeterminate));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(HasLocalCopy));
    }
}
