/*
 * Offers the uniquely identified network adapters of a detected profile as choices, and reads the
 * stored interrupt-moderation configuration of the chosen one on a background task. The result is
 * exposed as a contract built by the factory. SetScope supplies the adapters and the visibility.
 * Expansion, selection, scope, reader qualification and the injected predicate together decide
 * whether InspectCommand is enabled. A generation counter ties each read to the state it started
 * in: a selection, expansion or scope change, or a cancellation, increments it, resets the
 * inspection and cancels the running read, so a late result is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Devices;
using Molds.Core.Domain;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Pairs an interface GUID with a display label. The GUID is internal, so views bind only to the
/// label, which ToString also returns for controls that show items as text.
/// </summary>
public sealed class InterruptModerationAdapterOption
{
    internal InterruptModerationAdapterOption(Guid interfaceId, string label)
    {
        InterfaceId = interfaceId;
        Label = label;
    }

    internal Guid InterfaceId { get; }

    public string Label { get; }

    public override string ToString() => Label;
}

public sealed class InterruptModerationConfigurationInspectionViewModel : ObservableObject
{
    /// <summary>
    /// May be null. In that case ScopeAvailable is false and SelectionSummary reports that the
    /// provider is unavailable.
    /// </summary>
    private readonly IInterruptModerationConfigurationObservationReader? _reader;
    private readonly InterruptModerationConfigurationInspectionFactory _factory;
    private readonly Func<bool> _canInspect;
    private CancellationTokenSource? _activeRead;
    /// <summary>
    /// Invalidate increments _generation. _activeGeneration records the generation a running read
    /// started under, so StatusLabel can tell a current read from one that has been superseded.
    /// </summary>
    private long _generation;
    private long _activeGeneration;
    private bool _isBusy;
    private bool _scopeVisible;
    private bool _isExpanded;
    /// <summary>
    /// When set, this text replaces the inspection's own status label, for the cancelled,
    /// unavailable and out-of-scope states.
    /// </summary>
    private string? _statusOverride;
    private InterruptModerationAdapterOption? _selectedAdapter;
    private IReadOnlyList<InterruptModerationAdapterOption> _adapters =
        Array.Empty<InterruptModerationAdapterOption>();
    private InterruptModerationConfigurationInspectionContract _inspection;

    public InterruptModerationConfigurationInspectionViewModel(
        IInterruptModerationConfigurationObservationReader? reader,
        InterruptModerationConfigurationInspectionFactory factory,
        Func<bool>? canInspect = null)
    {
        _reader = reader;
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        // A null predicate adds no extra gate.
        _canInspect = canInspect ?? (() => true);
        // Create(null) gives the empty inspection that is shown whenever no report applies.
        _inspection = _factory.Create(null);
        InspectCommand = new RelayCommand(
            _ => _ = InspectAsync(),
            _ => CanInspect);
        CancelInspectionCommand = new RelayCommand(
            _ => CancelInspection(),
            _ => IsBusy);
    }

    public IReadOnlyList<InterruptModerationAdapterOption> Adapters => _adapters;

    public InterruptModerationAdapterOption? SelectedAdapter
    {
        get => _selectedAdapter;
        set
        {
            // Only option instances from the current list are accepted, matched by reference. An
            // equal-looking object built elsewhere is ignored without notice.
            if (value != null && !_adapters.Any(option => ReferenceEquals(option, value)))
            {
                return;
            }

            if (ReferenceEquals(_selectedAdapter, value))
            {
                return;
            }

            _selectedAdapter = value;
            OnPropertyChanged(nameof(SelectedAdapter));
            // A new selection discards any shown or running result for the previous adapter.
            Invalidate();
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Expanding or collapsing invalidates the current inspection only when SetProperty
            // reports a change.
            if (SetProperty(ref _isExpanded, value))
            {
                Invalidate();
            }
        }
    }

    public RelayCommand InspectCommand { get; }

    public RelayCommand CancelInspectionCommand { get; }

    public bool IsBusy => _isBusy;

    public bool IsQualificationPending => Pending();

    public InterruptModerationConfigurationInspectionContract Inspection => _inspection;

    public bool CanInspect => !_isBusy && ScopeAvailable();

    /// <summary>
    /// While busy, the two counters differ once Invalidate has run after the read started, so the
    /// label says the earlier read is finishing. When idle, a status override takes precedence over
    /// the inspection's label.
    /// </summary>
    public string StatusLabel => _isBusy
        ? (_activeGeneration == _generation
            ? "Inspecting selected adapter…"
            : "Finishing previous inspection…")
        : _statusOverride ?? _inspection.StatusLabel;

    public string SelectionSummary => IsQualificationPending
        ? "Native selected-adapter inspection is awaiting qualification. No configuration read is available."
        : _reader == null
            ? "The read-only inspection provider is unavailable in this session."
            : _adapters.Count == 0
                ? "No uniquely identified adapter is available in the current detected profile. Rescanning is separate."
                : "Choose an adapter from the current detected profile, then inspect its stored configuration. Opening this panel does not read Windows settings.";

    public void SetScope(IReadOnlyList<NetworkAdapterProfile> adapters, bool isVisible)
    {
        // The option objects are rebuilt, so the selection is carried across by GUID. If the GUID
        // is gone, the selection becomes null. Options keeps the IDs unique, so SingleOrDefault
        // cannot throw here.
        Guid? selectedId = _selectedAdapter?.InterfaceId;
        _adapters = Options(adapters);
        _selectedAdapter = selectedId is Guid id
            ? _adapters.SingleOrDefault(option => option.InterfaceId == id)
            : null;
        _scopeVisible = isVisible;
        // Hiding the scope also collapses the panel, and either one makes ScopeAvailable false.
        if (!isVisible && _isExpanded)
        {
            _isExpanded = false;
            OnPropertyChanged(nameof(IsExpanded));
        }

        OnPropertyChanged(nameof(Adapters));
        OnPropertyChanged(nameof(SelectedAdapter));
        // The generation is incremented on every call, even when nothing changed, so a read
        // started under the old scope is discarded.
        Invalidate();
    }

    /// <summary>
    /// Reader qualification and the injected predicate raise no notifications of their own, so
    /// callers run this when either may have changed.
    /// </summary>
    public void RefreshAvailability()
    {
        OnPropertyChanged(nameof(IsQualificationPending));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanInspect));
        InspectCommand.RaiseCanExecuteChanged();
        CancelInspectionCommand.RaiseCanExecuteChanged();
    }

    public void CancelInspection() => Invalidate("Inspection cancelled");

    public async Task InspectAsync(CancellationToken cancellationToken = default)
    {
        if (!CanInspect)
        {
            return;
        }

        // The generation, option reference and GUID are captured so that the checks after the
        // await can detect any change made while the read ran.
        long generation = _generation;
        var option = _selectedAdapter!;
        Guid interfaceId = option.InterfaceId;
        // Linked so that either the caller's token or Invalidate, through _activeRead, can cancel
        // the read. The using disposes it when the method ends.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _activeRead = cancellation;
        _activeGeneration = generation;
        _statusOverride = null;
        _inspection = _factory.Create(null);
        _isBusy = true;
        OnPropertyChanged(nameof(IsBusy));
        Notify();
        RefreshAvailability();
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            InterruptModerationConfigurationReadReport report = await Task.Run(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Qualification is checked again on the worker because it may have changed since
                // CanInspect. The exception is caught below and shown as awaiting qualification.
                if (Pending())
                {
                    throw new InvalidOperationException("Selected-adapter inspection is awaiting qualification.");
                }

                return _reader!.ReadSelected(interfaceId, cancellation.Token);
            }, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // The report is dropped if Invalidate ran or the selection changed, because the newer
            // state has already reset the inspection.
            if (generation != _generation ||
                !ReferenceEquals(_selectedAdapter, option))
            {
                return;
            }

            // Qualification or the injected predicate can change without an invalidation, so the
            // report is dropped and the reason is shown instead.
            if (!ScopeAvailable())
            {
                _statusOverride = "Inspection is no longer available in this workspace";
                Notify();
                return;
            }

            _inspection = _factory.Create(report);
            _statusOverride = null;
            Notify();
        }
        catch (OperationCanceledException)
        {
            // A cancellation from Invalidate has already incremented the generation and set its
            // own status. This branch handles cancellation through the caller's token only.
            if (generation != _generation)
            {
                return;
            }

            _inspection = _factory.Create(null);
            _statusOverride = "Inspection cancelled";
            Notify();
        }
        catch (Exception)
        {
            if (generation != _generation)
            {
                return;
            }

            _inspection = _factory.Create(null);
            _statusOverride = Pending()
                ? "Inspection awaiting qualification"
                : "Inspection unavailable";
            Notify();
        }
        finally
        {
            // Only the reference this call set is cleared.
            if (ReferenceEquals(_activeRead, cancellation))
            {
                _activeRead = null;
            }

            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            Notify();
            RefreshAvailability();
        }
    }

    private bool ScopeAvailable()
    {
        // The cheap field checks run first, and the reader and predicate calls run last.
        if (!_scopeVisible || !_isExpanded || _reader == null || _selectedAdapter == null ||
            Pending())
        {
            return false;
        }

        try
        {
            // A predicate that throws counts as unavailable instead of failing the binding.
            return _canInspect();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool Pending()
    {
        try
        {
            // A reader that throws here counts as pending, which disables inspection instead of
            // raising into bindings.
            return _reader?.QualificationPendingReason != null;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private void Invalidate(string? status = null)
    {
        // The generation is incremented before the read is cancelled, so the read's handlers
        // already see it as superseded.
        _generation++;
        _statusOverride = status;
        _inspection = _factory.Create(null);
        Notify();
        try
        {
            // Cancel can throw AggregateException from registered callbacks. It is swallowed so
            // that the availability refresh still runs.
            _activeRead?.Cancel();
        }
        catch (AggregateException)
        {
        }

        RefreshAvailability();
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(Inspection));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    private static IReadOnlyList<InterruptModerationAdapterOption> Options(
        IReadOnlyList<NetworkAdapterProfile>? source)
    {
        // A list with more than 1024 entries yields no options at all.
        const int maxSource = 1024;
        if (source == null || source.Count > maxSource)
        {
            return Array.Empty<InterruptModerationAdapterOption>();
        }

        var parsed = new List<(Guid Id, string Name)>();
        int inspected = 0;
        foreach (var adapter in source)
        {
            // Counting during enumeration, together with the check below, rejects a list whose
            // enumerator yields more or fewer items than Count reports.
            if (++inspected > maxSource)
            {
                return Array.Empty<InterruptModerationAdapterOption>();
            }

            // Entries whose Id is not a non-empty GUID are skipped.
            if (adapter != null && Guid.TryParse(adapter.Id, out Guid id) && id != Guid.Empty)
            {
                parsed.Add((id, adapter.Name));
            }
        }

        if (inspected != source.Count)
        {
            return Array.Empty<InterruptModerationAdapterOption>();
        }
        // An ID that appears more than once is dropped entirely. For example, entries A, B, A give
        // only B. Fallback names are numbered by position among the kept rows, so an unnamed B at
        // index 0 becomes "Network adapter 1".
        return Array.AsReadOnly(parsed
            .GroupBy(row => row.Id)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .ToArray()
            .Select((row, index) => new InterruptModerationAdapterOption(
                row.Id,
                SafeName(row.Name) ?? $"Network adapter {index + 1}"))
            .ToArray());
    }

    private static string? SafeName(string? value)
    {
        // Names that are blank, longer than 128 characters, contain a backslash, slash, colon or
        // control character, or parse as a GUID get the numbered fallback label instead.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            value.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || value.Any(char.IsControl) ||
            Guid.TryParse(value, out _))
        {
            return null;
        }

        try
        {
            // An encoder that throws on invalid input rejects names holding unpaired surrogates.
            _ = new System.Text.UTF8Encoding(false, true).GetByteCount(value);
            return value;
        }
        catch (System.Text.EncoderFallbackException)
        {
            return null;
        }
    }
}
