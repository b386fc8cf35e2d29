namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Names one native query step without retaining caller-controlled buffers or token text.
/// </summary>
/// <param name="Operation">The native operation.</param>
/// <param name="LineIndex">The zero-based line index.</param>
/// <param name="FieldIndex">The one-based field index.</param>
/// <param name="Capacity">The supplied character capacity.</param>
/// <param name="NativeBoolean">The boolean reported by the native call.</param>
/// <param name="Scalar">A numeric count or line index.</param>
/// <param name="RequiredCharacters">The required character capacity without null terminator.</param>
/// <param name="NativeError">The captured Windows error code.</param>
/// <param name="ErrorLine">The zero-based file line reported by a syntax error.</param>
/// <param name="ExceptionType">The terminal managed exception type.</param>
/// <param name="ExceptionHResult">The terminal managed exception HRESULT.</param>
/// <param name="BufferIntact">Whether the operation preserved the fixed passive buffer contract.</param>
public sealed record StoragePortInfSectionQueryStep(
    string Operation,
    uint? LineIndex = null,
    uint? FieldIndex = null,
    uint? Capacity = null,
    bool? NativeBoolean = null,
    long? Scalar = null,
    uint? RequiredCharacters = null,
    int? NativeError = null,
    uint? ErrorLine = null,
    string? ExceptionType = null,
    int? ExceptionHResult = null,
    bool? BufferIntact = null);

/// <summary>
/// Contains a category-only terminal code and source position without file contents.
/// </summary>
/// <param name="Operation">The operation being reported.</param>
/// <param name="Code">The category-only terminal code.</param>
/// <param name="LineIndex">The zero-based line index.</param>
/// <param name="FieldIndex">The one-based field index.</param>
/// <param name="NativeError">The captured Windows error code.</param>
/// <param name="ExceptionType">The terminal managed exception type.</param>
/// <param name="ExceptionHResult">The terminal managed exception HRESULT.</param>
public sealed record StoragePortInfSectionQueryIssue(
    string Operation,
    string Code,
    uint? LineIndex,
    uint? FieldIndex,
    int? NativeError = null,
    string? ExceptionType = null,
    int? ExceptionHResult = null);

/// <summary>
/// Contains one redacted acquisition result for a transient query diagnostic report.
/// </summary>
/// <param name="Index">The one-based field index.</param>
/// <param name="Acquired">Whether the field was acquired from the fixed buffer.</param>
/// <param name="Characters">The number of characters acquired, excluding the null terminator.</param>
/// <param name="Sha256">The SHA-256 digest of acquired content.</param>
/// <param name="SafeToken">A bounded printable ASCII token, when safe to retain.</param>
/// <param name="FailureCode">The category-only acquisition failure code.</param>
public sealed record StoragePortInfSectionFieldReport(
    uint Index,
    bool Acquired,
    uint? Characters,
    string Sha256,
    string? SafeToken,
    string? FailureCode);
