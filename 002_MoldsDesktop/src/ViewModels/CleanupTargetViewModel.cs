/*
 * Holds the state of one cleanup location. It runs a preview scan on a worker thread, keeps the
 * latest result, and derives the labels, counts and confirmation text the UI binds to. Cleaning
 * takes two steps: RequestCleanCommand either asks the owner for an unlock when the tier locks
 * this target, or sets IsConfirming, and only then can ConfirmCleanCommand start CleanAsync.
 * Changes to IsBusy or IsConfirming re-query all four commands, and RaiseEstimate pushes every
 * preview-derived property and then the owner's totals after each scan.
 */
using Molds.Core.Cleanup;
using Molds.Platform.Windows.Cleanup;
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Molds.Desktop.ViewModels;

public sealed partial class CleanupTargetViewModel : ObservableObject
{
    /// <summary>
    /// Shared parent that supplies the elevation, lock and unlock callbacks, and is told to refresh
    /// its totals after each scan.
    /// </summary>
    private readonly CleanupViewModel _owner;
    /// <summary>
    /// Result of the last scan, or null before any scan or after a read failure; every estimate
    /// property and the clean commands' CanExecute read it.
    /// </summary>
    private CleanupScan? _preview;
    private bool _isBusy;
    private bool _isConfirming;
    private string _status = "Not scanned yet";

    public CleanupTargetViewModel(CleanupTargetDefinition definition, CleanupViewModel owner)
    {
        Definition = definition;
        _owner = owner;
        // The returned task is discarded, so the command only starts the scan; it stays disabled
        // while IsBusy.
        ScanCommand = new RelayCommand(_ => _ = ScanAsync(), _ => !IsBusy);
        RequestCleanCommand = new RelayCommand(_ =>
        {
            // A locked tier sends the target's name to the owner's unlock request instead of
            // opening the confirmation; with no RequestUnlock set, nothing happens.
            if (IsTierLocked)
            {
                _owner.RequestUnlock?.Invoke(Name);
                return;
            }

            IsConfirming = true;
        }, _ => !IsBusy && _preview is { FileCount: > 0 });
        // Confirm needs both the confirmation step and a non-empty preview, so a rescan that finds
        // no files disables it.
        ConfirmCleanCommand = new RelayCommand(_ => _ = CleanAsync(), _ => !IsBusy && IsConfirming && _preview is { FileCount: > 0 });
        CancelCleanCommand = new RelayCommand(_ => IsConfirming = false, _ => IsConfirming);
    }

    public CleanupTargetDefinition Definition { get; }

    public string Name => Definition.Name;

    public string Description => Definition.Description;

    public string Consequence => Definition.Consequence;

    public string AdminLabel => Definition.RequiresAdministrator ? "Needs administrator rights" : "This user";

    /// <summary>
    /// True when the active licence tier locks this target.
    /// </summary>
    public bool IsTierLocked => _owner.IsLocked?.Invoke(Definition.Id) ?? false;

    /// <summary>Re-reads the lock after a licence change.</summary>
    internal void RaiseTierState() => OnPropertyChanged(nameof(IsTierLocked));

    /// <summary>
    /// Any id not listed falls back to the last glyph, and the two vendor shader caches share one
    /// glyph.
    /// </summary>
    public string IconGlyph => Definition.Id switch
    {
        "cleanup.user-temp" => "\uE8B7",
        "cleanup.windows-temp" => "\uE770",
        "cleanup.directx-shader-cache" => "\uE7FC",
        "cleanup.nvidia-shader-cache" or "cleanup.amd-shader-cache" => "\uE950",
        "cleanup.windows-update-cache" => "\uE895",
        "cleanup.delivery-optimization-cache" => "\uE896",
        "cleanup.error-reports" => "\uE783",
        _ => "\uE74D"
    };

    public bool HasCleanableFiles => _preview is { FileCount: > 0 };

    public long CleanableFileCount => _preview?.FileCount ?? 0;

    public ICommand ScanCommand { get; }

    public ICommand RequestCleanCommand { get; }

    public ICommand ConfirmCleanCommand { get; }

    public ICommand CancelCleanCommand { get; }

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public long EstimatedBytes => _preview?.TotalBytes ?? 0;

    /// <summary>
    /// The dash separates a target that was never scanned from one whose scan found nothing.
    /// </summary>
    public string EstimateLabel => _preview is null ? "—" : CleanupDefinitions.FormatBytes(_preview.TotalBytes);

    public string CleanLabel => _preview is { FileCount: > 0 } scan
        ? $"Clean {CleanupDefinitions.FormatBytes(scan.TotalBytes)}"
        : "Clean";

    public string ConfirmText => _preview is { } scan
        ? $"This permanently deletes {scan.FileCount:N0} file(s) ({CleanupDefinitions.FormatBytes(scan.TotalBytes)}). Deleted files can't be restored by MOLDS. {Consequence}"
        : string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only on an actual change, so commands are re-queried only
            // when the value changes.
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommands();
            }
        }
    }

    public bool IsConfirming
    {
        get => _isConfirming;
        private set
        {
            if (SetProperty(ref _isConfirming, value))
            {
                RaiseCommands();
            }
        }
    }

    /// <summary>
    /// Called both by ScanCommand and, one target after another, by the owner's ScanAllAsync. For
    /// an admin-only target without elevation it only updates Status and keeps the previous
    /// preview.
    /// </summary>
    internal async Task ScanAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (Definition.RequiresAdministrator && !_owner.IsElevated)
        {
            Status = "Run MOLDS as administrator to read this location.";
            return;
        }

        IsBusy = true;
        // Starting a scan drops any pending confirmation, because the preview it described is
        // about to be replaced.
        IsConfirming = false;
        Status = "Scanning…";

        try
        {
            // Copied to a local so the background lambda captures the definition value.
            var definition = Definition;
            // Runs the scan on the thread pool with no cancellation; the await resumes on the
            // captured context before the property setters below run.
            var preview = await Task.Run(() => WindowsCleanupEngine.Scan(definition, CancellationToken.None));
            _preview = preview;
            // No roots means the location is missing; otherwise the file count decides. For
            // example, 1200 files with 5 skipped entries and no truncation give the count, the
            // size and a kept-items suffix, but no truncation suffix.
            Status = preview.Roots.Count == 0
                ? "Nothing to clean: the location does not exist on this PC."
                : preview.FileCount == 0
                    ? "Nothing to clean."
                    : $"{preview.FileCount:N0} file(s) · {CleanupDefinitions.FormatBytes(preview.TotalBytes)} can be removed" +
                      (preview.SkippedEntries > 0 ? $" · {preview.SkippedEntries:N0} recent or protected item(s) kept" : string.Empty) +
                      (preview.Truncated ? " · preview limited to the first 400,000 files" : string.Empty);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Only these three read errors are caught; clearing the preview drops the stale
            // estimate, so the clean commands disable.
            _preview = null;
            Status = "The location could not be read (" + exception.GetType().Name + ").";
        }
        finally
        {
            // Runs after success or a caught failure, so the busy state and the estimates are
            // refreshed either way.
            IsBusy = false;
            RaiseEstimate();
        }
    }

    /// <summary>
    /// Entry point for the owner's clean-all, which skips this target's own confirmation step.
    /// </summary>
    internal Task CleanConfirmedAsync() => CleanAsync();

    /// <summary>
    /// Notifies every property derived from _preview, then the commands, then the owner so its sums
    /// and hero text are recomputed.
    /// </summary>
    private void RaiseEstimate()
    {
        OnPropertyChanged(nameof(HasCleanableFiles));
        OnPropertyChanged(nameof(CleanableFileCount));
        OnPropertyChanged(nameof(EstimatedBytes));
        OnPropertyChanged(nameof(EstimateLabel));
        OnPropertyChanged(nameof(CleanLabel));
        OnPropertyChanged(nameof(ConfirmText));
        RaiseCommands();
        _owner.RaiseTotals();
    }

    private void RaiseCommands()
    {
        (ScanCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RequestCleanCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmCleanCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelCleanCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
