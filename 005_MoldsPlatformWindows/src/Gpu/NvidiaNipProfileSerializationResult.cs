/*
 * Immutable result of serializing a compiled profile plan to .nip bytes, created only through
 * Success or Failure. The byte array is copied on construction and on every GetBytes call, so
 * neither the caller's array nor a returned copy can change the stored bytes. Success takes the
 * plan's identity and fingerprint and fixes the profile name and encoding; Failure leaves every
 * field empty or zero except status and detail.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal sealed class NvidiaNipProfileSerializationResult
{
    /// <summary>
    /// Null for failures; GetBytes then returns an empty array.
    /// </summary>
    private readonly byte[]? _bytes;

    private NvidiaNipProfileSerializationResult(
        NvidiaNipProfileSerializationStatus status,
        NvidiaProfilePlanId? planId,
        string canonicalPlanId,
        string definitionId,
        string profileName,
        int settingCount,
        string contentFingerprintSha256,
        int nipByteLength,
        string nipSha256,
        string encodingName,
        bool sharedBytes,
        byte[]? bytes,
        string detail)
    {
        Status = status;
        PlanId = planId;
        CanonicalPlanId = canonicalPlanId;
        DefinitionId = definitionId;
        ProfileName = profileName;
        SettingCount = settingCount;
        ContentFingerprintSha256 = contentFingerprintSha256;
        NipByteLength = nipByteLength;
        NipSha256 = nipSha256;
        EncodingName = encodingName;
        SharedBytes = sharedBytes;
        _bytes = bytes is null ? null : (byte[])bytes.Clone();
        Detail = detail;
    }

    public NvidiaNipProfileSerializationStatus Status { get; }
    /// <summary>
    /// Requires both Serialized status and at least one byte, so Success with a zero-length array
    /// reports Serialized without Succeeded.
    /// </summary>
    public bool Succeeded =>
        Status == NvidiaNipProfileSerializationStatus.Serialized &&
        _bytes is { Length: > 0 };
    public NvidiaProfilePlanId? PlanId { get; }
    public string CanonicalPlanId { get; }
    public string DefinitionId { get; }
    public string ProfileName { get; }
    public int SettingCount { get; }
    public string ContentFingerprintSha256 { get; }
    public int NipByteLength { get; }
    public string NipSha256 { get; }
    public string EncodingName { get; }
    public bool SharedBytes { get; }
    // These authority flags are deliberately always false.
    public bool MaximumCustomerTierReady => false;
    public bool HasMutationAuthority => false;
    public bool ProductionReady => false;
    public bool CustomerApplyAuthorized => false;
    public string Detail { get; }

    /// <summary>
    /// Each call returns a new copy.
    /// </summary>
    public byte[] GetBytes() =>
        _bytes is null ? Array.Empty<byte>() : (byte[])_bytes.Clone();

    /// <summary>
    /// The SHA-256 is supplied by the caller, not computed here; NipByteLength is taken from the
    /// array given.
    /// </summary>
    internal static NvidiaNipProfileSerializationResult Success(
        NvidiaProfileCompiledPlan compiledPlan,
        byte[] bytes,
        string nipSha256)
    {
        return new NvidiaNipProfileSerializationResult(
            NvidiaNipProfileSerializationStatus.Serialized,
            compiledPlan.PlanId,
            compiledPlan.CanonicalPlanId,
            compiledPlan.DefinitionId,
            "Base Profile",
            compiledPlan.SettingCount,
            compiledPlan.ContentFingerprintSha256,
            bytes.Length,
            nipSha256,
            "utf-8",
            sharedBytes: true,
            bytes,
            string.Empty);
    }

    /// <summary>
    /// PlanId is null and SettingCount zero, so no plan details survive a failure.
    /// </summary>
    internal static NvidiaNipProfileSerializationResult Failure(
        NvidiaNipProfileSerializationStatus status,
        string detail)
    {
        return new NvidiaNipProfileSerializationResult(
            status,
            null,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            string.Empty,
            0,
            string.Empty,
            string.Empty,
            sharedBytes: false,
            null,
            detail);
    }
}
