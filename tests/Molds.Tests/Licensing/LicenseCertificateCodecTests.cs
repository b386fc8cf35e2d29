using System.Security.Cryptography;
using Molds.Application.Licensing;

namespace Molds.Tests.Licensing;

public sealed class LicenseCertificateCodecTests
{
    private const string Key = "MLD-PREM-1A2B-3C4D-5E6F";

    /// <summary>
    /// Signed with a key made here: under the website key id it must fail the product's anchors;
    /// under an anchor of that key (which the product does not hold) it must still be refused on
    /// another machine.
    /// </summary>
    [Theory]
    [InlineData(true, LicenseCertificateStatus.BadSignature)]
    [InlineData(false, LicenseCertificateStatus.WrongMachine)]
    public void Verify_rejects_a_certificate_of_another_key_or_another_machine(bool productAnchors, LicenseCertificateStatus expected)
    {
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new LicensePayload
        {
            LicenseId = "lic-1",
            Email = "user@example.com",
            Tier = "premium",
            Plan = "lifetime",
            IssuedAt = DateTimeOffset.UtcNow,
            LicenseKeySha256 = LicenseKeyFormat.Sha256(Key),
            Hwid = "HWID-OF-THIS-PC",
        };
        var anchors = productAnchors
            ? LicenseTrustAnchors.ForProduct
            : [new LicenseTrustAnchor("test-key", Convert.ToBase64String(foreignKey.ExportSubjectPublicKeyInfo()), "test")];
        var keyId = productAnchors ? LicenseTrustAnchors.WebsiteKeyId : "test-key";
        var hwid = productAnchors ? payload.Hwid : "HWID-OF-ANOTHER-PC";

        var check = LicenseCertificateCodec.Verify(
            LicenseCertificateCodec.Sign(payload, foreignKey, keyId), anchors, hwid, Key, DateTimeOffset.UtcNow);

        Assert.Equal(expected, check.Status);
        Assert.False(check.IsValid);
        Assert.Equal(MoldsTier.Free, check.Tier);
    }
}
