/*
 * Builds one CleanupTargetViewModel for each entry in CleanupDefinitions.All and drives scanning
 * and cleaning across all of them. Scan all and clean all both stop with an unlock request if any
 * target is tier-locked, and clean all also needs a confirmation step before CleanAllAsync runs.
 * Targets call back into RaiseTotals and into the elevation and lock delegates, so totals, hero
 * text and command states are recomputed from the targets on every read. _scannedCount tracks
 * scan-all progress, and _freedThisSession accumulates the bytes passed to RecordCleaned.
 */
using Molds.Core.Cleanup;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Molds.Desktop.ViewModels;

public sealed class CleanupViewModel : ObservableObject
{
    /// <summary>
    /// Grows only through RecordCleaned and is not reset in this class.
    /// </summary>
    private long _freedThisSession;
    private bool _isScanningAll;
    private bool _isCleaningAll;
    private bool _isConfirmingCleanAll;
    /// <summary>
    /// Counts the targets finished in the current scan-all. It keeps its value after the pass so
    /// the hero text can tell "scanned and empty" from "never scanned"; per-target scans do not
    /// change it.
    /// </summary>
    private int _scannedCount;

    public ObservableCollection<CleanupTargetViewModel> Targets { get; } = new();

    public CleanupViewModel(Func<bool> isElevated)
    {
        // Checked here because IsElevated invokes the delegate without a null check.
        IsElevatedProvider = isElevated ?? throw new ArgumentNullException(nameof(isElevated));
        // Targets read IsLocked and RequestUnlock from this owner each time they need them, which
        // matters because those init-only callbacks are assigned after the constructor returns.
        foreach (var definition in CleanupDefinitions.All)
        {
            Targets.Add(new CleanupTargetViewModel(definition, this));
        }

        ScanAllCommand = new RelayCommand(_ =>
        {
            // A single locked target blocks the whole bulk action instead of letting the unlocked
            // ones run.
            if (Targets.Any(target => target.IsTierLocked))
            {
                RequestUnlock?.Invoke("Scan all");
                return;
            }

            _ = ScanAllAsync();
        }, _ => !IsScanningAll && !IsCleaningAll);
        CleanAllCommand = new RelayCommand(_ =>
        {
            if (Targets.Any(target => target.IsTierLocked))
            {
                RequestUnlock?.Invoke("Clean all");
                return;
            }

            IsConfirmingCleanAll = true;
        }, _ => CanCleanAll);
        // CanCleanAll is checked again because a target may have become busy or empty while the
        // confirmation was open.
        ConfirmCleanAllCommand = new RelayCommand(_ => _ = CleanAllAsync(), _ => IsConfirmingCleanAll && CanCleanAll);
        CancelCleanAllCommand = new RelayCommand(_ => IsConfirmingCleanAll = false, _ => IsConfirmingCleanAll);
    }

    public ICommand CleanAllCommand { get; }

    public ICommand ConfirmCleanAllCommand { get; }

    public ICommand CancelCleanAllCommand { get; }

    public bool IsScanningAll
    {
        get => _isScanningAll;
        // Each phase flag refreshes the totals, which also re-queries the bulk commands.
        private set { if (SetProperty(ref _isScanningAll, value)) RaiseTotals(); }
    }

    public bool IsCleaningAll
    {
        get => _isCleaningAll;
        private set { if (SetProperty(ref _isCleaningAll, value)) RaiseTotals(); }
    }

    public bool IsConfirmingCleanAll
    {
        get => _isConfirmingCleanAll;
        private set { if (SetProperty(ref _isConfirmingCleanAll, value)) RaiseTotals(); }
    }

    public long TotalBytes => Targets.Sum(target => target.EstimatedBytes);

    /// <summary>
    /// Needs at least one target that has files and is not in the middle of its own operation.
    /// </summary>
    public bool CanCleanAll => !IsScanningAll && !IsCleaningAll
        && Targets.Any(target => target.HasCleanableFiles && !target.IsBusy);

    /// <summary>
    /// Shows a dash before any scan-all and "0 B" once a scan-all has found nothing.
    /// </summary>
    public string HeroSizeLabel => TotalBytes > 0
        ? CleanupDefinitions.FormatBytes(TotalBytes)
        : _scannedCount > 0 ? "0 B" : "—";

    /// <summary>
    /// The position shown is one past the finished count, capped at Targets.Count: with 8 targets
    /// and 3 finished it reads "Scanning 4 of 8", and after the eighth finishes it stays at 8 of 8.
    /// </summary>
    public string HeroCaption => IsCleaningAll ? "Cleaning…"
        : IsScanningAll ? $"Scanning {Math.Min(_scannedCount + 1, Targets.Count)} of {Targets.Count} locations…"
        : TotalBytes > 0 ? "ready to clean"
        : _scannedCount > 0 ? "Nothing to clean right now"
        : "Scan to see how much space can be freed";

    /// <summary>
    /// While scanning, this is the fraction finished (3 of 8 gives 0.375); otherwise it is the
    /// share of targets with files. Math.Max and the zero check prevent division by zero.
    /// </summary>
    public double HeroProgress => IsScanningAll ? (double)_scannedCount / Math.Max(1, Targets.Count)
        : Targets.Count == 0 ? 0 : (double)Targets.Count(target => target.HasCleanableFiles) / Targets.Count;

    public string HeroDetail
    {
        get
        {
            var session = _freedThisSession > 0
                ? " · " + CleanupDefinitions.FormatBytes(_freedThisSession) + " freed this session" : string.Empty;
            if (IsScanningAll || IsCleaningAll)
            {
                return "Nothing is deleted until you confirm." + session;
            }

            // "Never scanned" here requires both no scan-all progress and no estimate from
            // single-target scans.
            if (_scannedCount == 0 && TotalBytes == 0)
            {
                return $"{Targets.Count} locations · each is scanned and sized first" + session;
            }

            return $"{Targets.Count(target => target.HasCleanableFiles)} of {Targets.Count} locations have files to clean" + session;
        }
    }

    public string CleanAllLabel => TotalBytes > 0
        ? "Clean all (" + CleanupDefinitions.FormatBytes(TotalBytes) + ")"
        : "Clean all";

    public string CleanAllConfirmText
    {
        get
        {
            // Materialized once so the file count, the byte total and the location count all
            // describe the same set.
            var cleanable = Targets.Where(target => target.HasCleanableFiles).ToArray();
            var files = cleanable.Sum(target => target.CleanableFileCount);
            return $"This permanently deletes {files:N0} file(s) ({CleanupDefinitions.FormatBytes(cleanable.Sum(target => target.EstimatedBytes))}) " +
                   $"from {cleanable.Length} location(s). Deleted files can't be restored by MOLDS.";
        }
    }

    /// <summary>
    /// Cleans, one at a time, each target that had files when the loop started, through
    /// CleanConfirmedAsync so no per-target confirmation appears. The ToArray snapshot keeps the
    /// loop stable while the targets' results change.
    /// </summary>
    private async Task CleanAllAsync()
    {
        if (!CanCleanAll)
        {
            return;
        }

        IsConfirmingCleanAll = false;
        IsCleaningAll = true;
        try
        {
            foreach (var target in Targets.Where(target => target.HasCleanableFiles).ToArray())
            {
                await target.CleanConfirmedAsync();
            }
        }
        finally
        {
            // Cleared in finally so the bulk commands re-enable even if a target's clean throws.
            IsCleaningAll = false;
        }
    }

    private Func<bool> IsElevatedProvider { get; }

    /// <summary>Answers whether a target is locked by the active licence tier.</summary>
    public Func<string, bool>? IsLocked { get; init; }

    /// <summary>Asks for a valid licence before an action the active tier doesn't permit.</summary>
    public Action<string>? RequestUnlock { get; init; }

    public Func<string, string, Task<bool>>? ConfirmLicence { get; init; }

    /// <summary>Re-reads each target's lock after a licence change.</summary>
    internal void RaiseTierState()
    {
        foreach (var target in Targets)
        {
            target.RaiseTierState();
        }
    }

    /// <summary>
    /// Invokes the provider on every read, so the elevation state is never cached.
    /// </summary>
    public bool IsElevated => IsElevatedProvider();

    public ICommand ScanAllCommand { get; }

    public string TotalLabel
    {
        get
        {
            var total = Targets.Sum(target => target.EstimatedBytes);
            var freed = _freedThisSession > 0 ? " · " + CleanupDefinitions.FormatBytes(_freedThisSession) + " freed this session" : string.Empty;
            // Appends the session tally in both branches, so the freed amount stays visible after
            // the estimates drop to zero.
            return total != 0 ? CleanupDefinitions.FormatBytes(total) + " can be freed" + freed : "Scan to see how much space can be freed." + freed;
        }
    }

    /// <summary>
    /// Awaits each target in order, then bumps _scannedCount and refreshes the totals so progress
    /// advances once per location. Admin-only targets that return early without elevation still
    /// count as scanned.
    /// </summary>
    private async Task ScanAllAsync()
    {
        if (IsScanningAll || IsCleaningAll)
        {
            return;
        }

        IsConfirmingCleanAll = false;
        _scannedCount = 0;
        IsScanningAll = true;
        try
        {
            foreach (var target in Targets)
            {
                await target.ScanAsync();
                _scannedCount++;
                RaiseTotals();
            }
        }
        finally
        {
            IsScanningAll = false;
        }
    }

    /// <summary>
    /// Adds to the session tally shown by HeroDetail and TotalLabel, then refreshes them.
    /// </summary>
    internal void RecordCleaned(long bytes)
    {
        _freedThisSession += bytes;
        RaiseTotals();
    }

    /// <summary>
    /// Every aggregate is computed when read, so this only raises change notifications and
    /// re-queries the four bulk commands.
    /// </summary>
    internal void RaiseTotals()
    {
        OnPropertyChanged(nameof(TotalLabel));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(HeroSizeLabel));
        OnPropertyChanged(nameof(HeroCaption));
        OnPropertyChanged(nameof(HeroDetail));
        OnPropertyChanged(nameof(HeroProgress));
        OnPropertyChanged(nameof(CleanAllLabel));
        OnPropertyChanged(nameof(CanCleanAll));
        OnPropertyChanged(nameof(CleanAllConfirmText));
        (ScanAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CleanAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmCleanAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (CancelCleanAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
