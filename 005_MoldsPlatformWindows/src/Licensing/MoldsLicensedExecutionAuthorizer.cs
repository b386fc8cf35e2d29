/*
 * Gates tweak execution by license tier. Authorize looks up the tier a control requires. Free or
 * lower always passes. Otherwise CurrentTier reloads the vault, checks that the record is Ok and
 * bound to the current HWID digest, and verifies its certificate against the trust anchors at the
 * current time. Any missing, mismatched or invalid step falls back to Free, so denial is the
 * default outcome for paid controls.
 */
using Molds.Application.Licensing;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Licensing;

/// <summary>
/// The licensed enforcement point for tweak execution: a control whose required tier is above Free
/// runs only when the license vault holds a record bound to this PC's HWID whose certificate verifies
/// against the trust anchors at the required tier or higher.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MoldsLicensedExecutionAuthorizer : ITweakExecutionAuthorizer
{
    private readonly Func<string, MoldsTier> _requiredTierOf;
    private readonly LicenseVaultStore _vault;
    private readonly Func<MoldsHardwareIdentity> _hwid;
    private readonly IReadOnlyList<LicenseTrustAnchor> _anchors;
    private readonly Func<DateTimeOffset> _now;

    public MoldsLicensedExecutionAuthorizer(
        Func<string, MoldsTier> requiredTierOf,
        LicenseVaultStore? vault = null,
        Func<MoldsHardwareIdentity>? hwid = null,
        IReadOnlyList<LicenseTrustAnchor>? anchors = null,
        Func<DateTimeOffset>? now = null)
    {
        _requiredTierOf = requiredTierOf ?? throw new ArgumentNullException(nameof(requiredTierOf));
        _hwid = hwid ?? MoldsHardwareId.ComputeCurrent;
        // The default vault reads the digest through _hwid, so _hwid must be assigned first, as it
        // is on the line above.
        _vault = vault ?? new LicenseVaultStore(hwidDigest: () => _hwid().Digest);
        _anchors = anchors ?? LicenseTrustAnchors.ForProduct;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public TweakExecutionAuthorization Authorize(TweakMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var required = _requiredTierOf(metadata.Id);
        if (required <= MoldsTier.Free) return TweakExecutionAuthorization.Allow;
        return CurrentTier() >= required
            ? TweakExecutionAuthorization.Allow
            : TweakExecutionAuthorization.Deny($"{MoldsTiers.ProductName(required)} is required for this control and was not verified on this PC.");
    }

    private MoldsTier CurrentTier()
    {
        var hwid = _hwid();
        // The vault is read again on every Authorize call; nothing is cached here.
        var load = _vault.Load();
        if (load is null) return MoldsTier.Free;
        if (load.State == LicenseVaultState.Ok && load.Record is { } record
            && string.Equals(record.BoundHwidHash, hwid.Digest, StringComparison.OrdinalIgnoreCase))
        {
            var verification = LicenseCertificateCodec.Verify(
                LicenseCertificateCodec.FromJson(record.CertificateJson), _anchors, hwid.Digest, record.FullLicenseKey, _now());
            if (!verification.IsValid) return MoldsTier.Free;
            /// <summary>
            /// A stored tier that parses but differs from the verified certificate tier yields
            /// Free; an absent or unparseable stored tier leaves the certificate tier in force.
            /// </summary>
            return record.Tier is { } tierText && MoldsTiers.Parse(tierText) is { } bound && bound != verification.Tier
                ? MoldsTier.Free
                : verification.Tier;
        }
        return MoldsTier.Free;
    }
}
