namespace Molds.Platform.Windows.Registry;

/// <summary>
/// The data of one captured registry value, in the one field its kind uses (string and expandable
/// string, DWORD, QWORD, multi-string, or binary as Base64); the other fields stay null. Equality
/// of multi-strings is decided by the stores' own ordinal comparison.
/// </summary>
public sealed record RegistryCapturedValue(
    string? StringValue,
    int? DWordValue,
    long? QWordValue,
    string[]? MultiStringValue,
    string? BinaryBase64);
