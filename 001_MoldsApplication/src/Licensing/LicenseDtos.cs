/*
 * Records that carry the JSON bodies for license activation, verification and deactivation. Each
 * property is pinned to a camelCase wire name, so the JSON does not depend on serializer naming
 * options. Activation sends an email, a key and the machine, and gets back a certificate envelope
 * and slot counts. Verification and deactivation send that certificate back with the machine.
 */
using System.Text.Json.Serialization;

namespace Molds.Application.Licensing;

public sealed record LicenseActivationRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("machine")] LicenseMachine Machine);

public sealed record LicenseActivationResponse(
    [property: JsonPropertyName("certificate")] LicenseCertificateEnvelope Certificate,
    [property: JsonPropertyName("orderId")] string OrderId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("slotsUsed")] int SlotsUsed,
    [property: JsonPropertyName("slotsTotal")] int SlotsTotal);

public sealed record LicenseVerificationRequest(
    [property: JsonPropertyName("certificate")] LicenseCertificateEnvelope Certificate,
    [property: JsonPropertyName("machine")] LicenseMachine Machine);

/// <summary>
/// Only Status is required here; the certificate, message and tier may be absent. Tier defaults to
/// null when the constructor is called without it.
/// </summary>
public sealed record LicenseVerificationResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("certificate")] LicenseCertificateEnvelope? Certificate,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("tier")] string? Tier = null)
{
    /// <summary>
    /// Account tier parsed from the wire tier. Null when the server omits it or sends an unknown value.
    /// </summary>
    public MoldsTier? AccountTier => MoldsTiers.Parse(Tier);
}

public sealed record LicenseDeactivationRequest(
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("certificate")] LicenseCertificateEnvelope Certificate,
    [property: JsonPropertyName("machine")] LicenseMachine Machine);

public sealed record LicenseDeactivationResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("slotsUsed")] int SlotsUsed,
    [property: JsonPropertyName("slotsTotal")] int SlotsTotal);
