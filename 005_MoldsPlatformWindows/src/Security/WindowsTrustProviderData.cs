/*
 * Defines records for chosen signer, counter-signer and certificate indexes and for a provider
 * certificate structure's fields. Pointer-sized context fields are marked JsonIgnore, so JSON
 * output keeps only the numeric flags and codes.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Security;

internal readonly record struct WindowsTrustCertificateSelection(
    uint SignerIndex,
    int CounterSigner,
    uint CounterSignerIndex,
    uint CertificateIndex);

internal sealed record WindowsTrustProviderCertificateFields(
    uint StructBytes,
    [property: JsonIgnore] ulong CertificateContext,
    int Commercial,
    int TrustedRoot,
    int SelfSigned,
    int TestCertificate,
    uint RevokedReason,
    uint Confidence,
    uint Error,
    [property: JsonIgnore] ulong TrustListContext,
    int TrustListSignerCertificate,
    [property: JsonIgnore] ulong CtlContext,
    uint CtlError,
    int Cyclic,
    [property: JsonIgnore] ulong ChainElement)
{
    /// <summary>
    /// Reports only the structure size, so native pointer values never appear in the text form.
    /// </summary>
    public override string ToString()
    {
        return $"Provider certificate prefix; size={StructBytes}; pointers omitted";
    }
}
