/*
 * Positional record naming a backup by transaction, tweak, relative path and SHA-256 string.
 */
namespace Molds.Core.Domain;

public sealed record BackupReference(Guid TransactionId, string TweakId, string RelativePath, string Sha256);
