/*
 * Turns three raw text fields into a preview of stored QoS Network Control mappings. The factory
 * parses two DSCP values in 0–63 and a layer 2 priority in 0–7, and builds a request only when all
 * three parse. It then hands the request and the per-field errors to the preview. The preview
 * holds either a complete request or errors, never both, and renders the summary text for
 * whichever it holds.
 */
using Molds.Core.Domain;

namespace Molds.Application.Networking;

public sealed record QosNetworkControlStoredMappingsRequestPreview
{
    private readonly QosNetworkControlStoredMappingsRequest? _request;
    private readonly string? _conformingError;
    private readonly string? _nonConformingError;
    private readonly string? _priorityError;

    /// <summary>
    /// Runs the request's own Validate first, then throws InvalidDataException if a request comes
    /// with any non-empty field error. A null request with no errors is accepted and simply reads
    /// as not valid.
    /// </summary>
    internal QosNetworkControlStoredMappingsRequestPreview(
        QosNetworkControlStoredMappingsRequest? request,
        string? conformingError,
        string? nonConformingError,
        string? priorityError)
    {
        request?.Validate();
        if (request is not null && (!string.IsNullOrEmpty(conformingError)
            || !string.IsNullOrEmpty(nonConformingError)
            || !string.IsNullOrEmpty(priorityError)))
        {
            throw new InvalidDataException("A complete QoS request cannot contain field errors.");
        }
        _request = request;
        _conformingError = conformingError;
        _nonConformingError = nonConformingError;
        _priorityError = priorityError;
    }

    public QosNetworkControlStoredMappingsRequest? Request => _request;
    public string? ConformingError => _conformingError;
    public string? NonConformingError => _nonConformingError;
    public string? PriorityError => _priorityError;

    public bool IsValid => Request is not null && string.IsNullOrEmpty(ConformingError)
        && string.IsNullOrEmpty(NonConformingError) && string.IsNullOrEmpty(PriorityError);

    /// <summary>
    /// Returns false whatever the request holds, so even a valid preview cannot be applied through
    /// this type.
    /// </summary>
    public bool CanApply => false;

    /// <summary>
    /// Example: inputs "46", "0" and "6" yield conforming DSCP 46, nonconforming DSCP 0 and layer 2
    /// priority 6. Invariant formatting keeps the numbers independent of culture.
    /// </summary>
    public string RequestedValuesSummary => IsValid && Request is { } request
        ? FormattableString.Invariant($"Requested stored Network Control mappings: conforming DSCP {request.ConformingDscp}; nonconforming DSCP {request.NonConformingDscp}; layer 2 priority {request.Layer2Priority}. These are not observed or applied packet markings.")
        : "No complete request selected. Enter all three mappings explicitly; nothing has been observed or applied.";
}

public static class QosNetworkControlStoredMappingsRequestFactory
{
    public static QosNetworkControlStoredMappingsRequestPreview Create(
        string? conforming,
        string? nonConforming,
        string? priority)
    {
        string? conformingError = ExplicitStoredConfigurationNumberParser.Parse(
            conforming, 0, 63, out var conformingValue);
        string? nonConformingError = ExplicitStoredConfigurationNumberParser.Parse(
            nonConforming, 0, 63, out var nonConformingValue);
        string? priorityError = ExplicitStoredConfigurationNumberParser.Parse(
            priority, 0, 7, out var priorityValue);

        QosNetworkControlStoredMappingsRequest? request = null;
        // A single bad field leaves the request null, so the preview carries only errors. For
        // example, priority "8" gives "Enter a value from 0 to 7."
        if (conformingError is null && nonConformingError is null && priorityError is null)
        {
            request = new(conformingValue, nonConformingValue, priorityValue);
            request.Validate();
        }

        return new(request, conformingError, nonConformingError, priorityError);
    }
}
