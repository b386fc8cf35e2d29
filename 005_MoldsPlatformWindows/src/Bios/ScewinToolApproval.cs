/*
 * Immutable approval record pairing hashes and fingerprints with review flags; import review
 * defaults false.
 */
namespace Molds.Platform.Windows.Bios;

public sealed record ScewinToolApproval(
    int SchemaVersion,
    string ExecutableSha256,
    string SignerThumbprint,
    string FirmwareFingerprint,
    bool ExportReviewed,
    bool ImportReviewed = false);
