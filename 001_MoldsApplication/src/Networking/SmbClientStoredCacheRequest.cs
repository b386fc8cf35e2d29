/*
 * Turns three raw text fields into a preview of stored SMB client cache capacities. The factory
 * parses each field through the shared parser with a minimum of 1 and a per-field maximum. It
 * builds a request only when all three succeed, then passes the request and field errors to the
 * preview. The preview holds one or the other and renders a summary.
 */
using Molds.Core.Domain;

namespace Molds.Application.Networking;

public sealed record SmbClientStoredCacheRequestPreview
{
    private readonly SmbClientStoredCacheRequest? _request;
    private readonly string? _fileInfoError;
    private readonly string? _directoryError;
    private readonly string? _fileNotFoundError;

    internal SmbClientStoredCacheRequestPreview(
        SmbClientStoredCacheRequest? request,
        string? fileInfoError,
        string? directoryError,
        string? fileNotFoundError)
    {
        // Follows the same rule as the QoS preview: Validate runs first, and a request paired with
        // any non-empty error throws InvalidDataException.
        request?.Validate();
        if (request is not null && (!string.IsNullOrEmpty(fileInfoError)
            || !string.IsNullOrEmpty(directoryError)
            || !string.IsNullOrEmpty(fileNotFoundError)))
        {
            throw new InvalidDataException("A complete SMB request cannot contain field errors.");
        }
        _request = request;
        _fileInfoError = fileInfoError;
        _directoryError = directoryError;
        _fileNotFoundError = fileNotFoundError;
    }

    public SmbClientStoredCacheRequest? Request => _request;
    public string? FileInfoError => _fileInfoError;
    public string? DirectoryError => _directoryError;
    public string? FileNotFoundError => _fileNotFoundError;

    public bool IsValid => Request is not null && string.IsNullOrEmpty(FileInfoError)
        && string.IsNullOrEmpty(DirectoryError) && string.IsNullOrEmpty(FileNotFoundError);

    /// <summary>
    /// Returns false regardless of the request, so even a valid preview cannot be applied through
    /// this type.
    /// </summary>
    public bool CanApply => false;

    public string RequestedValuesSummary => IsValid && Request is { } request
        ? FormattableString.Invariant($"Requested stored capacities: file information {request.FileInfoCacheEntriesMax}; directory {request.DirectoryCacheEntriesMax}; file-not-found {request.FileNotFoundCacheEntriesMax}. These values are not observed or applied.")
        : "No complete request selected. Enter all three capacities; nothing has been observed or applied.";
}

public static class SmbClientStoredCacheRequestFactory
{
    public static SmbClientStoredCacheRequestPreview Create(
        string? fileInfo, string? directory, string? fileNotFound)
    {
        // File information and file-not-found accept 1 to 65,536, and directory accepts 1 to
        // 4,096. For example, "4097" for directory yields "Enter a value from 1 to 4096." and
        // leaves the request null.
        string? fileError = Parse(fileInfo, 65_536, out var fileValue);
        string? directoryError = Parse(directory, 4_096, out var directoryValue);
        string? notFoundError = Parse(fileNotFound, 65_536, out var notFoundValue);

        SmbClientStoredCacheRequest? request = null;
        if (fileError is null && directoryError is null && notFoundError is null)
        {
            request = new(fileValue, directoryValue, notFoundValue);
            request.Validate();
        }

        return new(request, fileError, directoryError, notFoundError);
    }

    /// <summary>
    /// Fixes the minimum at 1, so "0" is rejected here, unlike the QoS fields, which accept 0.
    /// </summary>
    private static string? Parse(string? text, uint maximum, out uint value)
        => ExplicitStoredConfigurationNumberParser.Parse(text, 1, maximum, out value);
}
