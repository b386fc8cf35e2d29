/*
 * Drives a consent-gated repair panel for the DNS client cache: it shows a review contract, takes
 * three user acknowledgements, runs the coordinator's prepare and execute steps, or reads back the
 * saved result of an earlier attempt. Review and Invalidate bump a generation counter, and each
 * async operation captures that counter so a result that arrives after the panel was collapsed,
 * hidden or re-reviewed is dropped instead of replacing the current view. The running operation's
 * linked cancellation source is kept in _active so Invalidate can cancel it. Every result comes
 * from the presentation factory, and each state change ends in RefreshAvailability so bindings and
 * command states stay in step.
 */
using Molds.Application.Networking;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;

namespace Molds.Desktop.ViewModels;

public sealed partial class DnsClientCacheRepairViewModel : ObservableObject
{
    private readonly DnsClientCacheRepairCoordinator _coordinator;
    private readonly DnsClientCacheRepairPresentationFactory _factory;
    private readonly Func<bool> _canExecute;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Linked cancellation source of the running operation, cancelled by Invalidate and cleared in
    /// the finally block of the operation that set it.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Set as soon as PrepareAsync returns a scope, even if that run is later discarded as stale,
    /// so its saved result can still be read back.
    /// </summary>
    private Guid? _lastAttemptId;
    /// <summary>
    /// Bumped by Review and Invalidate; async work compares its captured copy against this to tell
    /// that it has become stale.
    /// </summary>
    private int _generation;
    private bool _visible;
    private bool _isExpanded;
    private bool _isBusy;
    /// <summary>
    /// Set by Review and cleared after each run or readback, so consent can only be given against a
    /// fresh review.
    /// </summary>
    private bool _reviewReady;
    private bool _troubleshootingRequested;
    private bool _cacheLossAccepted;
    private bool _noExactRestoreAccepted;
    private DnsClientCacheRepairContract _result;

    public DnsClientCacheRepairViewModel(
        DnsClientCacheRepairCoordinator coordinator,
        DnsClientCacheRepairPresentationFactory? factory = null,
        Func<bool>? canExecute = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _coordinator = coordinator;
        _factory = factory ?? new DnsClientCacheRepairPresentationFactory();
        _canExecute = canExecute ?? (() => true);
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Starts on the review contract, but _reviewReady stays false until Review runs, so the
        // consent boxes are disabled at first.
        _result = _factory.CreateReview(QualificationPending);
        ReviewCommand = new RelayCommand(_ => Review(), _ => _visible && !IsBusy);
        // Execute and readback are fire-and-forget; their outcome reaches the view only through
        // Result and the property change notifications.
        ExecuteCommand = new RelayCommand(_ => _ = ExecuteAsync(), _ => CanExecute);
        ReadSavedResultCommand = new RelayCommand(_ => _ = ReadSavedResultAsync(), _ => CanReadSavedResult);
    }

    public RelayCommand ReviewCommand { get; }
    public RelayCommand ExecuteCommand { get; }
    public RelayCommand ReadSavedResultCommand { get; }
    public bool CanReadSavedResult => _visible && IsExpanded && !IsBusy && _coordinator is not null && HasSavedAttemptFromThisSession;
    /// <summary>True once an attempt was prepared in this process, so its saved result can be read back.</summary>
    public bool HasSavedAttemptFromThisSession => _lastAttemptId is not null;
    public bool IsBusy => _isBusy;
    public bool CanEditConsent => _visible && IsExpanded && !IsBusy && _reviewReady;
    public bool QualificationPending
    {
        get
        {
            // A null coordinator, or any exception while reading the pending reason, counts as
            // pending, which keeps CanExecute false instead of letting the getter throw into
            // bindings.
            try { return _coordinator is null || _coordinator.QualificationPendingReason is not null; }
            catch { return true; }
        }
    }

    /// <summary>
    /// Needs a fresh review, a visible and expanded panel, no running operation, no pending
    /// qualification, the injected gate, and all three acknowledgements ticked.
    /// </summary>
    public bool CanExecute => CanEditConsent
        && !QualificationPending
        && _canExecute()
        && TroubleshootingRequested && CacheLossAccepted && NoExactRestoreAccepted;

    public DnsClientCacheRepairContract Result => _result;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetProperty(ref _isExpanded, value)) { return; }

            // Expanding while idle runs Review; collapsing, or expanding while an operation runs,
            // goes to Invalidate, which resets the result and cancels that operation.
            if (value && !IsBusy) { Review(); }
            else { Invalidate(); }
        }
    }

    public bool TroubleshootingRequested
    {
        get => _troubleshootingRequested;
        set
        {
            // Ignored while an operation runs, so the consent captured for execution cannot change
            // mid-run; IsBusy is tested first, so the field is not even written.
            if (IsBusy || !SetProperty(ref _troubleshootingRequested, value)) { return; }

            RefreshAvailability();
        }
    }

    public bool CacheLossAccepted
    {
        get => _cacheLossAccepted;
        set
        {
            if (IsBusy || !SetProperty(ref _cacheLossAccepted, value)) { return; }

            RefreshAvailability();
        }
    }

    public bool NoExactRestoreAccepted
    {
        get => _noExactRestoreAccepted;
        set
        {
            if (IsBusy || !SetProperty(ref _noExactRestoreAccepted, value)) { return; }

            RefreshAvailability();
        }
    }

    public void SetVisible(bool visible)
    {
        if (_visible == visible) { return; }
        _visible = visible;

        if (!visible)
        {
            // Writes the field directly rather than through IsExpanded, so the setter's
            // Review/Invalidate branch does not run; Invalidate is called explicitly below.
            _isExpanded = false;
            OnPropertyChanged(nameof(IsExpanded));
            Invalidate();
        }

        RefreshAvailability();
    }

    public void Review()
    {
        if (!_visible || IsBusy) { return; }
        // A new generation makes any result still in flight from before get discarded, and consent
        // is cleared so it must be given again.
        _generation++;
        ClearConsent();
        _reviewReady = true;
        _result = _factory.CreateReview(QualificationPending);
        OnPropertyChanged(nameof(Result));
        RefreshAvailability();
    }

    public void RefreshAvailability()
    {
        OnPropertyChanged(nameof(QualificationPending));
        OnPropertyChanged(nameof(CanEditConsent));
        OnPropertyChanged(nameof(CanExecute));
        OnPropertyChanged(nameof(HasSavedAttemptFromThisSession));
        OnPropertyChanged(nameof(CanReadSavedResult));
        ReviewCommand.RaiseCanExecuteChanged();
        ExecuteCommand.RaiseCanExecuteChanged();
        ReadSavedResultCommand.RaiseCanExecuteChanged();
    }

    public async Task ExecuteAsync(CancellationToken token = default)
    {
        if (!CanExecute || _coordinator is null) { return; }

        // Captured before any await; after each await it is compared with the current value to
        // detect a reset.
        var generation = _generation;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        _active = cancellation;
        _isBusy = true;
        var coordinatorEntered = false;
        OnPropertyChanged(nameof(IsBusy));
        RefreshAvailability();

        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            var scope = await _coordinator.PrepareAsync(cancellation.Token);
            if (scope is not null) { _lastAttemptId = scope.AttemptId; }
            cancellation.Token.ThrowIfCancellationRequested();
            // The panel was re-reviewed, collapsed or hidden while preparing, so return without
            // touching the result, which Review or Invalidate has already reset.
            if (generation != _generation || !_visible || !IsExpanded) { return; }
            // Qualification and the injected gate are checked again because either may have
            // changed during PrepareAsync.
            if (scope is null || QualificationPending || !_canExecute())
            {
                _result = _factory.CreateUnavailable();
                return;
            }

            var consent = new DnsCacheRepairConsent(
                scope.AttemptId,
                scope.ScopeRevision,
                "dns-cache-loss-v1",
                _utcNow(),
                TroubleshootingRequested,
                CacheLossAccepted,
                NoExactRestoreAccepted);
            // From here on a failure, including cancellation, is reported as unconfirmed because
            // the coordinator call had started; earlier failures report unavailable.
            coordinatorEntered = true;
            var execution = await _coordinator.ExecuteAsync(scope, consent, cancellation.Token);
            if (generation == _generation && _visible && IsExpanded)
            {
                _result = _factory.Create(execution);
            }
        }
        catch
        {
            if (generation == _generation && _visible && IsExpanded)
            {
                _result = coordinatorEntered ? _factory.CreateUnconfirmed() : _factory.CreateUnavailable();
            }
        }
        finally
        {
            // Clears _active only if no later operation has replaced it.
            if (ReferenceEquals(_active, cancellation)) { _active = null; }
            // Review readiness and consent are always cleared, so each run needs a new Review and
            // fresh acknowledgements.
            _reviewReady = false;
            ClearConsent();
            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(Result));
            RefreshAvailability();
        }
    }

    public async Task ReadSavedResultAsync(CancellationToken token = default)
    {
        if (!CanReadSavedResult || _coordinator is null || _lastAttemptId is not { } attemptId) { return; }

        var generation = _generation;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        _active = cancellation;
        _isBusy = true;
        // Clearing consent here means an execute cannot follow a readback without a new review.
        _reviewReady = false;
        ClearConsent();
        OnPropertyChanged(nameof(IsBusy));
        RefreshAvailability();

        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            var readback = await _coordinator.ReadPersistedAttemptAsync(attemptId, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (generation == _generation && _visible && IsExpanded)
            {
                _result = _factory.CreateReadback(readback);
            }
        }
        catch
        {
            if (generation == _generation && _visible && IsExpanded)
            {
                _result = _factory.CreateSavedUnavailable();
            }
        }
        finally
        {
            if (ReferenceEquals(_active, cancellation)) { _active = null; }
            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(Result));
            RefreshAvailability();
        }
    }

    private void Invalidate()
    {
        _generation++;
        _reviewReady = false;
        ClearConsent();
        _result = _factory.CreateReview(QualificationPending);
        OnPropertyChanged(nameof(Result));
        // Cancel can throw AggregateException when registered callbacks throw; it is swallowed so
        // the availability refresh below still runs.
        try { _active?.Cancel(); }
        catch (AggregateException) { }
        RefreshAvailability();
    }

    private void ClearConsent()
    {
        // Writes the backing fields directly, bypassing the setters' IsBusy guard, so consent can
        // be cleared while an operation runs.
        _troubleshootingRequested = _cacheLossAccepted = _noExactRestoreAccepted = false;
        OnPropertyChanged(nameof(TroubleshootingRequested));
        OnPropertyChanged(nameof(CacheLossAccepted));
        OnPropertyChanged(nameof(NoExactRestoreAccepted));
    }
}
