/*
 * Collects three mapping inputs as text and re-validates them through the factory after each edit.
 * A separate reviewed snapshot exists only after an explicit Review, and any edit clears it, so
 * TryGetReviewedRequest only hands out a request that matches the current inputs. Applying is
 * never offered here: CanApply is always false.
 */
using Molds.Application.Networking;
using Molds.Core.Domain;

#nullable enable

namespace Molds.Desktop.ViewModels;

public sealed class QosNetworkControlStoredMappingsRequestEditorViewModel : ObservableObject
{
    private QosNetworkControlStoredMappingsRequestPreview _validation;
    private QosNetworkControlStoredMappingsRequestPreview? _reviewed;
    private string _conforming = string.Empty;
    private string _nonConforming = string.Empty;
    private string _priority = string.Empty;

    public QosNetworkControlStoredMappingsRequestEditorViewModel()
    {
        // Seeds the validation from empty inputs, so the error properties and the command
        // predicate have a value before any edit.
        _validation = QosNetworkControlStoredMappingsRequestFactory.Create(string.Empty, string.Empty, string.Empty);
        ReviewCommand = new RelayCommand(_ => Review(), _ => _validation.IsValid);
    }

    public RelayCommand ReviewCommand { get; }
    /// <summary>
    /// Null is stored as empty text; an assignment that leaves the text unchanged skips
    /// re-validation.
    /// </summary>
    public string ConformingInput { get => _conforming; set { if (SetProperty(ref _conforming, value ?? string.Empty)) Invalidate(); } }
    public string NonConformingInput { get => _nonConforming; set { if (SetProperty(ref _nonConforming, value ?? string.Empty)) Invalidate(); } }
    public string PriorityInput { get => _priority; set { if (SetProperty(ref _priority, value ?? string.Empty)) Invalidate(); } }
    public string ConformingError => _validation.ConformingError ?? string.Empty;
    public string NonConformingError => _validation.NonConformingError ?? string.Empty;
    public string PriorityError => _validation.PriorityError ?? string.Empty;
    public bool HasReviewedRequest => _reviewed?.IsValid == true;

    public bool CanApply => false;

    public string RequestSummary => _reviewed?.RequestedValuesSummary ?? "No request reviewed. Enter all three mappings explicitly.";

    public string AvailabilitySummary => "Network Control traffic is a specific QoS class, not game traffic. Stored configuration does not prove packet marking, activation or performance. Native changes remain unavailable until qualified.";

    /// <summary>Exposes only the last reviewed request.</summary>
    public bool TryGetReviewedRequest(out QosNetworkControlStoredMappingsRequest? request)
    {
        request = _reviewed?.Request;
        // The out value is set even when false is returned; true needs a valid reviewed preview
        // that carries a request.
        return request is not null && HasReviewedRequest;
    }

    private void Invalidate()
    {
        _reviewed = null;
        _validation = QosNetworkControlStoredMappingsRequestFactory.Create(_conforming, _nonConforming, _priority);
        NotifyReview();
    }

    private void Review()
    {
        // An invalid validation leaves no reviewed request, rather than keeping the previous one.
        _reviewed = _validation.IsValid ? _validation : null;
        NotifyReview();
    }

    private void NotifyReview()
    {
        OnPropertyChanged(nameof(ConformingError));
        OnPropertyChanged(nameof(NonConformingError));
        OnPropertyChanged(nameof(PriorityError));
        OnPropertyChanged(nameof(HasReviewedRequest));
        OnPropertyChanged(nameof(RequestSummary));
        // The validation may have changed, so the command's predicate must be re-queried.
        ReviewCommand.RaiseCanExecuteChanged();
    }
}
