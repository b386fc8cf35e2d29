/*
 * Signs and verifies machine-bound licence certificates. Sign serialises a LicensePayload to UTF-8
 * JSON, signs those exact bytes with ECDSA over SHA-256 in fixed-width r‖s form, and wraps both as
 * Base64url in an envelope; ToJson and FromJson move envelopes to and from text. Verify runs its
 * checks in a fixed order: envelope shape, trust-anchor lookup by key id, decoding, key import,
 * signature, payload content, machine, key hash, key tier, then expiry. The first failing check
 * decides the status.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Contracts;

namespace Molds.Application.Licensing;

/// <summary>
/// One licence certificate: canonical JSON <c>Payload</c> and an ECDSA <c>Signature</c> (P-256, IEEE-P1363 r‖s), both
/// Base64url. Self-describing: verifying needs <see cref="LicenseTrustAnchor"/>, not the signer secret.
/// </summary>
public sealed record LicenseCertificateEnvelope(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("keyId")] string KeyId,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature)
{
    /// <summary>
    /// Verify rejects any envelope whose Format or Version differs from these constants, so
    /// changing either makes every existing certificate Malformed.
    /// </summary>
    public const string FormatName = "molds-license-certificate";
    public const int CurrentVersion = 1;
}

/// <summary>
/// The signed licence fields. <c>issuedAt</c> and <c>expiresAt</c> are JSON time fields; <c>expiresAt</c> may be null
/// (lifetime). Schema v1 has no Free tier (<see cref="Molds.Contracts.MoldsTiers.IsLicensable"/>).
/// </summary>
public sealed record LicensePayload
{
    public const string SchemaName = "molds-license/1";

    [JsonPropertyName("schema")] public string Schema { get; init; } = SchemaName;
    [JsonPropertyName("licenseId")] public required string LicenseId { get; init; }
    [JsonPropertyName("email")] public required string Email { get; init; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
    [JsonPropertyName("tier")] public required string Tier { get; init; }
    [JsonPropertyName("plan")] public required string Plan { get; init; }
    [JsonPropertyName("activatedOn")] public DateOnly? ActivatedOn { get; init; }
    [JsonPropertyName("issuedAt")] public required DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("expiresAt")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("licenseKeySha256")] public required string LicenseKeySha256 { get; init; }
    [JsonPropertyName("orderIdSha256")] public string? OrderIdSha256 { get; init; }
    [JsonPropertyName("hwid")] public required string Hwid { get; init; }
    /// <summary>
    /// Verify reads neither Slots nor Environment, so these defaults are carried in the signed data
    /// but not enforced here.
    /// </summary>
    [JsonPropertyName("slots")] public int Slots { get; init; } = 1;
    [JsonPropertyName("environment")] public string Environment { get; init; } = "production";
}

/// <summary>Verification result; <see cref="Payload"/> is null for malformed, untrusted or tampered certificates.</summary>
public sealed record LicenseCertificateCheck(
    LicenseCertificateStatus Status,
    LicensePayload? Payload,
    string Message)
{
    public bool IsValid => Status == LicenseCertificateStatus.Valid;

    /// <summary>The verified tier, or <see cref="MoldsTier.Free"/> when not valid.</summary>
    public MoldsTier Tier => IsValid && MoldsTiers.Parse(Payload?.Tier) is { } tier ? tier : MoldsTier.Free;
}

/// <summary>Canonicalise, sign and verify licence certificates.</summary>
public static class LicenseCertificateCodec
{
    /// <summary>
    /// Web defaults make reading property names case-insensitive. WhenWritingNull leaves null
    /// optional fields such as ExpiresAt out of the signed JSON, and a missing key reads back as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static byte[] SerializePayload(LicensePayload payload)
    {
        // These bytes are what gets signed and embedded. Verify checks the signature against the
        // decoded bytes, never a re-serialisation, so changing these options alters new
        // certificates but leaves old ones verifiable.
        return JsonSerializer.SerializeToUtf8Bytes(payload, Json);
    }

    /// <summary>Sign with <paramref name="privateKey"/>.</summary>
    public static LicenseCertificateEnvelope Sign(LicensePayload payload, ECDsa privateKey, string keyId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);

        var payloadBytes = SerializePayload(payload);
        // Verify accepts only 64-byte signatures, which matches P-256 in this format, so a key on
        // another curve produces certificates that fail as BadSignature.
        var signature = privateKey.SignData(payloadBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new LicenseCertificateEnvelope(
            LicenseCertificateEnvelope.FormatName,
            LicenseCertificateEnvelope.CurrentVersion,
            keyId,
            Base64Url.Encode(payloadBytes),
            Base64Url.Encode(signature));
    }

    public static string ToJson(LicenseCertificateEnvelope envelope) => JsonSerializer.Serialize(envelope, Json);

    public static LicenseCertificateEnvelope? FromJson(string json)
    {
        // A blank string gives null rather than an exception, and Verify reports null as
        // Malformed.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Malformed JSON becomes null; a JSON literal null also deserialises to null.
            return JsonSerializer.Deserialize<LicenseCertificateEnvelope>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verify a certificate. Every check needs its own validity marker — never infer success from an exception.
    /// </summary>
    public static LicenseCertificateCheck Verify(
        LicenseCertificateEnvelope? envelope,
        IEnumerable<LicenseTrustAnchor> anchors,
        string? currentHwid,
        string? fullLicenseKey,
        DateTimeOffset now)
    {
        if (envelope is null
            || envelope.Format != LicenseCertificateEnvelope.FormatName
            || envelope.Version != LicenseCertificateEnvelope.CurrentVersion
            || string.IsNullOrWhiteSpace(envelope.Payload)
            || string.IsNullOrWhiteSpace(envelope.Signature))
        {
            return new(LicenseCertificateStatus.Malformed, null, "The licence certificate is missing or damaged.");
        }

        // Key ids are compared ordinally and case-sensitively. If two anchors share an id, the
        // first one is used, and the anchor's Environment is not compared.
        var anchor = anchors.FirstOrDefault(candidate => string.Equals(candidate.KeyId, envelope.KeyId, StringComparison.Ordinal));
        if (anchor is null)
        {
            return new(LicenseCertificateStatus.UnknownSigningKey, null, "The licence was signed by a key this MOLDS build does not trust.");
        }

        byte[] payloadBytes, signatureBytes;
        try
        {
            payloadBytes = Base64Url.Decode(envelope.Payload);
            signatureBytes = Base64Url.Decode(envelope.Signature);
        }
        catch (FormatException)
        {
            // A Base64url decoding failure is reported as Malformed, not as BadSignature.
            return new(LicenseCertificateStatus.Malformed, null, "The licence certificate is damaged.");
        }

        using var verifier = ECDsa.Create();
        try
        {
            // The anchor key uses standard Base64, unlike the envelope fields, which use
            // Base64url.
            verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(anchor.PublicKeySpki), out _);
        }
        catch (CryptographicException)
        {
            return new(LicenseCertificateStatus.UnknownSigningKey, null, "The trusted licence key of this build is invalid.");
        }

        // IEEE-P1363 P-256 signatures are exactly 64 bytes (r||s).
        if (signatureBytes.Length != 64
            || !verifier.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            return new(LicenseCertificateStatus.BadSignature, null, "The licence signature does not match; the licence data was changed.");
        }

        LicensePayload? payload;
        try
        {
            // The payload is parsed only after its bytes have passed the signature check. A JSON
            // failure here falls through to the Malformed branch below.
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, Json);
        }
        catch (JsonException)
        {
            payload = null;
        }

        // The tier pattern variable set here is reused by the key-tier check further down.
        if (payload is null
            || payload.Schema != LicensePayload.SchemaName
            || string.IsNullOrWhiteSpace(payload.Hwid)
            || string.IsNullOrWhiteSpace(payload.LicenseKeySha256)
            || MoldsTiers.Parse(payload.Tier) is not { } tier
            || !MoldsTiers.IsLicensable(tier))
        {
            return new(LicenseCertificateStatus.Malformed, null, "The licence content is not a MOLDS licence.");
        }

        // When currentHwid is null, the machine check is skipped. Otherwise the comparison ignores
        // case, so "ABC" matches "abc". From here on, failures still return the payload because
        // its signature is authentic.
        if (currentHwid is not null && !string.Equals(payload.Hwid, currentHwid, StringComparison.OrdinalIgnoreCase))
        {
            return new(LicenseCertificateStatus.WrongMachine, payload, "The licence is bound to another PC.");
        }

        // The certificate stores only a SHA-256 digest of the key. The supplied full key is hashed
        // and compared case-insensitively, so hex case differences do not matter.
        if (fullLicenseKey is not null
            && !string.Equals(payload.LicenseKeySha256, LicenseKeyFormat.Sha256(fullLicenseKey), StringComparison.OrdinalIgnoreCase))
        {
            return new(LicenseCertificateStatus.WrongKey, payload, "The licence key does not match the certificate.");
        }

        // Even when the key hash matches, the plan encoded in the key must equal the signed tier.
        // A null fullLicenseKey skips both key checks.
        if (fullLicenseKey is not null && LicenseKeyFormat.TierOf(fullLicenseKey) != tier)
        {
            return new(LicenseCertificateStatus.WrongTier, payload, "The licence key's plan does not match the certificate.");
        }

        // The boundary counts as expired. With ExpiresAt at 12:00 and now at 12:00, the result is
        // Expired, while a null ExpiresAt never expires.
        if (payload.ExpiresAt is { } expiresAt && expiresAt <= now)
        {
            return new(LicenseCertificateStatus.Expired, payload, "The licence period has ended; renew it on the MOLDS website.");
        }

        // Valid is reached only when every earlier check has passed or been skipped.
        return new(LicenseCertificateStatus.Valid, payload, "Licence verified.");
    }
}

/// <summary>One trusted public key (Base64 SubjectPublicKeyInfo), identified by its key id.</summary>
public sealed record LicenseTrustAnchor(string KeyId, string PublicKeySpki, string Environment);
