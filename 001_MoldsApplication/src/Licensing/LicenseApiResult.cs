namespace Molds.Application.Licensing;

/// <summary>
/// The outcome of a license API call: either the payload (<see cref="Success"/>) or an error
/// <see cref="ErrorCode"/> + <see cref="Message"/>.
/// </summary>
public sealed record LicenseApiResult<T>(bool Success, int StatusCode, string? ErrorCode, string? Message, T? Value)
    where T : class
{
    /// <summary>
    /// Ok always reports status 200 with message "OK" and no error code, regardless of the actual
    /// HTTP status returned.
    /// </summary>
    public static LicenseApiResult<T> Ok(T value) => new(true, 200, null, "OK", value);
    /// <summary>
    /// Fail always leaves Value null, so callers must check Success before reading Value.
    /// </summary>
    public static LicenseApiResult<T> Fail(int status, string code, string message) => new(false, status, code, message, null);
}
