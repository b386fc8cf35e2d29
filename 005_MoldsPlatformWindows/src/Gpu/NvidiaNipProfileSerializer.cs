using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Serialized is 0, so an unset status reads as Serialized.
/// </summary>
internal enum NvidiaNipProfileSerializationStatus
{
    Serialized,
    InvalidCompiledPlan,
    CatalogMismatch,
    CanonicalGenerationFailed,
    CanonicalByteContractMismatch,
    CanonicalVerificationFailed
}

/// <summary>
/// Verified is 0, so an unset status reads as Verified.
/// </summary>
internal enum NvidiaNipProfileVerificationStatus
{
    Verified,
    InvalidCompiledPlan,
    CatalogMismatch,
    EmptyCandidate,
    InvalidUtf8,
    CanonicalGenerationFailed,
    CanonicalByteContractMismatch,
    NipSha256Mismatch,
    CanonicalBytesMismatch,
    SnapshotValidationFailed,
    PackagedProfileValidationFailed,
    RoundTripMismatch
}

/// <summary>
/// PackagedProfile is 0 and the default mode.
/// </summary>
internal enum NvidiaNipProfileValidationMode
{
    PackagedProfile,
    LiveExport,
    Snapshot
}
