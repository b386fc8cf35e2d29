namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Outcome of opening the storport.inf document under the system directory.
/// </summary>
public sealed record StoragePortInfDocumentOpen
{
    /// <summary>
    /// The constructor accepts any combination of values; for example OpenAttempted can be false
    /// while NativeError is set, so readers should not infer one field from another.
    /// </summary>
    public StoragePortInfDocumentOpen(
        bool OpenAttempted,
        int? NativeError,
        string? FailureStage,
        string? ValidationError,
        string? ExceptionType,
        bool NominalPathMatched)
    {
        // FailureStage, ValidationError and ExceptionType are independent nullable slots; more
        // than one may be set at once, and all may be null even when the open did not succeed.
        this.OpenAttempted = OpenAttempted;
        this.NativeError = NativeError;
        this.FailureStage = FailureStage;
        this.ValidationError = ValidationError;
        this.ExceptionType = ExceptionType;
        this.NominalPathMatched = NominalPathMatched;
    }

    /// <summary>Whether the open was attempted.</summary>
    public bool OpenAttempted { get; init; }

    /// <summary>Native error of a failed open, when available.</summary>
    public int? NativeError { get; init; }

    /// <summary>Machine-readable failure stage, when applicable.</summary>
    public string? FailureStage { get; init; }

    /// <summary>Path validation error, when applicable.</summary>
    public string? ValidationError { get; init; }

    /// <summary>CLR exception type, when applicable.</summary>
    public string? ExceptionType { get; init; }

    /// <summary>Whether the nominal path matched.</summary>
    public bool NominalPathMatched { get; init; }

    /// <summary>Deconstructs the outcome into its constructor values.</summary>
    public void Deconstruct(
        out bool OpenAttempted,
        out int? NativeError,
        out string? FailureStage,
        out string? ValidationError,
        out string? ExceptionType,
        out bool NominalPathMatched)
    {
        // Positional order matches the constructor so that deconstruction round-trips with
        // construction; reorder both together.
        OpenAttempted = this.OpenAttempted;
        NativeError = this.NativeError;
        FailureStage = this.FailureStage;
        ValidationError = this.ValidationError;
        ExceptionType = this.ExceptionType;
        NominalPathMatched = this.NominalPathMatched;
    }
}
