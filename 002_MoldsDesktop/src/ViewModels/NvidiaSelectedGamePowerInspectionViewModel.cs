/*
 * Drives a user-triggered read of the stored driver power preference for the executable chosen
 * elsewhere, and turns the reader's observation into a presentation contract through the factory.
 * SetScope replaces the selection, bumps a generation counter and cancels any running read.
 * InspectAsync captures the generation when it starts and drops its result if the counter has
 * moved, so a late answer for an old executable never overwrites the current one. _isBusy blocks
 * overlapping reads, and every state change is followed by property notifications and a
 * re-evaluation of the command.
 */
using System.Linq;
using Molds.Application.Gpu;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;

#nullable enable

namespace Molds.Desktop.ViewModels;

public sealed class NvidiaSelectedGamePowerInspectionViewModel : ObservableObject
{
    private readonly INvidiaSelectedGamePowerReader? _reader;
    private readonly NvidiaSelectedGamePowerInspectionFactory _factory;
    private readonly System.Func<bool> _canInspect;
    /// <summary>
    /// Linked source of the read in flight; SetScope cancels it, and the finally block clears it
    /// before the using block disposes it, so a later Cancel never targets a disposed source.
    /// </summary>
    private System.Threading.CancellationTokenSource? _activeRead;
    /// <summary>
    /// Bumped on every SetScope; each read compares its captured copy with this value to detect a
    /// stale result.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Generation the running read started under; while busy, a mismatch with _generation means the
    /// selection changed mid-read.
    /// </summary>
    private long _activeGeneration;
    private bool _isBusy;
    private bool _scopeVisible;
    private string? _executablePath;
    private string? _executableName;
    private string? _statusOverride;
    private NvidiaSelectedGamePowerInspectionContract _inspection;

    public NvidiaSelectedGamePowerInspectionViewModel(INvidiaSelectedGamePowerReader? reader, NvidiaSelectedGamePowerInspectionFactory factory, System.Func<bool>? canInspect = null)
    {
        _reader = reader;
        _factory = factory ?? throw new System.ArgumentNullException(nameof(factory));
        // Without an external gate, inspection depends only on this view model's own conditions.
        _canInspect = canInspect ?? (() => true);
        _inspection = _factory.Create(null);
        // The command starts InspectAsync without awaiting it; InspectAsync catches its own read
        // failures and re-raises CanExecuteChanged itself.
        InspectCommand = new RelayCommand(_ => InspectAsync(), _ => CanInspect);
    }

    public RelayCommand InspectCommand { get; }
    public bool IsBusy => _isBusy;
    public bool IsQualificationPending => _reader?.QualificationPendingReason is not null;
    public NvidiaSelectedGamePowerInspectionContract Inspection => _inspection;
    public bool CanInspect => !_isBusy && _scopeVisible && _reader is not null && !IsQualificationPending && !string.IsNullOrWhiteSpace(_executablePath) && _canInspect();
    public string SelectedExecutableLabel => _executableName ?? (string.IsNullOrWhiteSpace(_executablePath) ? "No game selected" : "Selected executable");
    /// <summary>
    /// Example: the scope changes during a read, so _generation is 5 and _activeGeneration is 4,
    /// giving "Finishing previous inspection…" until the finally block clears _isBusy.
    /// </summary>
    public string StatusLabel => _isBusy ? _activeGeneration != _generation ? "Finishing previous inspection…" : "Inspecting selected game…" : _statusOverride ?? _inspection.StatusLabel;
    public string SelectionSummary => IsQualificationPending ? "Native selected-game inspection is awaiting qualification; no driver profile read is available." : string.IsNullOrWhiteSpace(_executablePath) ? "Select a game in Game Optimization, then return here to inspect its stored driver preference." : _reader is null ? "The read-only inspection provider is unavailable in this session." : "Uses the executable selected in Game Optimization. Inspect performs a new read; opening these details does not read driver profiles.";

    public void SetScope(string? executablePath, string? executableName, bool isVisible)
    {
        _generation++;
        _scopeVisible = isVisible;
        _executablePath = executablePath;
        _executableName = SafeExecutableName(executableName);
        _statusOverride = null;
        _inspection = EmptyInspection();
        NotifyInspection();
        // Cancel can raise an AggregateException of callback failures; it is swallowed because the
        // bumped generation already makes the old result be discarded.
        try { _activeRead?.Cancel(); }
        catch (System.AggregateException) { }
        RefreshAvailability();
    }

    public void RefreshAvailability()
    {
        OnPropertyChanged(nameof(IsQualificationPending));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanInspect));
        InspectCommand.RaiseCanExecuteChanged();
    }

    public async System.Threading.Tasks.Task InspectAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // Covers busy, hidden scope, missing reader, pending qualification and blank path, so the
        // null-forgiving uses below hold.
        if (!CanInspect) return;
        var generation = _generation;
        // Captured so the read targets the path chosen at start, even if SetScope changes it
        // meanwhile.
        var selected = _executablePath!;
        using var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _activeRead = cancellation;
        _activeGeneration = generation;
        _statusOverride = null;
        _inspection = _factory.Create(null);
        _isBusy = true;
        OnPropertyChanged(nameof(IsBusy));
        NotifyInspection();
        RefreshAvailability();
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            var observation = await _reader!.ReadAsync(selected, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // A return here still runs finally, so busy is cleared even when the result is
            // discarded.
            if (generation != _generation) return;
            _inspection = _factory.Create(observation);
            _statusOverride = null;
            NotifyInspection();
        }
        catch (System.OperationCanceledException)
        {
            // A SetScope cancel always bumps the generation first, so the cancelled status appears
            // only for the caller's token or a cancellation raised by the reader.
            if (generation != _generation) return;
            _inspection = EmptyInspection();
            _statusOverride = "Inspection cancelled";
            NotifyInspection();
        }
        catch (System.Exception)
        {
            if (generation != _generation) return;
            // Any reader failure is shown as an Unavailable observation with an empty id instead
            // of propagating.
            _inspection = _factory.Create(new(System.Guid.Empty, default, default, NvidiaSelectedGamePowerReadStatus.Unavailable, null, null, null));
            _statusOverride = null;
            NotifyInspection();
        }
        finally
        {
            if (ReferenceEquals(_activeRead, cancellation)) _activeRead = null;
            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            NotifyInspection();
            RefreshAvailability();
        }
    }

    /// <summary>
    /// Blank path reports SelectionRequired; otherwise the factory's neutral state.
    /// </summary>
    private NvidiaSelectedGamePowerInspectionContract EmptyInspection() => string.IsNullOrWhiteSpace(_executablePath) ? _factory.Create(new(System.Guid.Empty, default, default, NvidiaSelectedGamePowerReadStatus.SelectionRequired, null, null, null)) : _factory.Create(null);

    private void NotifyInspection()
    {
        OnPropertyChanged(nameof(Inspection));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(SelectedExecutableLabel));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>
    /// Returns null, so the label falls back to generic text, for names that are blank, longer than
    /// 260 characters, or hold control characters, a backslash, a slash or a colon, e.g.
    /// "bin/game.exe".
    /// </summary>
    private static string? SafeExecutableName(string? name)
        => string.IsNullOrWhiteSpace(name) || name.Length > 260 || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || name.Any(char.IsControl) ? null : name;
}
