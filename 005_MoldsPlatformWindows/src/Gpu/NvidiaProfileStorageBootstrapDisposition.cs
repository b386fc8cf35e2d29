/*
 * Two dispositions for bootstrapping NVIDIA profile storage: ready, or untrusted authority
 * quarantined.
 */
using Molds.Core.Execution;
using Molds.Core.Gpu;
using System.Security.Cryptography;
using System.Text.Json;

namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaProfileStorageBootstrapDisposition
{
    Ready,
    UntrustedAuthorityQuarantined
}
