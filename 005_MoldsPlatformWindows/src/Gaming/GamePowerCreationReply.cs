/*
 * Pairs before and after observations of a scheme duplication with its call outcome, and carries
 * diagnostic details that are kept out of JSON.
 */
namespace Molds.Platform.Windows.Gaming;

internal sealed record GamePowerCreationReply
(
    GamePowerCreationObservation Before,
    GamePowerCreationObservation After,
    bool SetterEntered,
    uint? Status,
    bool CreatedNew,
    string ErrorType
)
{
    /// <summary>
    /// JsonIgnore leaves the raw duplicate-call result out of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal WindowsGamePowerPolicyController
        .PowerDuplicateSchemeCallResult
        RawDuplicateEvidence
    { get; init; }

    /// <summary>
    /// Also ignored in JSON, so an exception object is never serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal System.Exception
        DuplicateObservationFailure
    { get; init; }
}
