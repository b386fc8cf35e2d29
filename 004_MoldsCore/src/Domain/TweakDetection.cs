/*
 * Records the outcome of checking a tweak: its applicability, a message and an optional state
 * fingerprint, built through one factory per applicability value. NotApplicable and Blocked never
 * take a fingerprint.
 */
using System.Text.Json.Serialization;
using Molds.Core.Bios.Nvram;

namespace Molds.Core.Domain;

public sealed record TweakDetection(Applicability Applicability, string Message, string? StateFingerprint = null)
{
    public static TweakDetection Applicable(string message, string? fingerprint = null) => new(Applicability.Applicable, message, fingerprint);

    public static TweakDetection AlreadyCompliant(string message, string? fingerprint = null) => new(Applicability.AlreadyCompliant, message, fingerprint);

    public static TweakDetection NotApplicable(string message) => new(Applicability.NotApplicable, message);

    public static TweakDetection Blocked(string message) => new(Applicability.Blocked, message);

    /// <summary>
    /// False unless set in an initializer; no factory sets it.
    /// </summary>
    public bool IsDefaultState { get; init; }

    /// <summary>
    /// System.Text.Json omits these two properties from output while they are null.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BiosBindingMode? FirmwareBindingMode { get; init; }

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasDocumentedFirmwareAlternative { get; init; }
}
