/*
 * The outcome of a restore, keeping a rejected request apart from a failed one; Succeeded is zero.
 */
using System.Security.Cryptography;

namespace Molds.Core.Domain;

public enum RestoreStatus
{
    Succeeded = 0,
    Rejected = 1,
    Failed = 2,
}
