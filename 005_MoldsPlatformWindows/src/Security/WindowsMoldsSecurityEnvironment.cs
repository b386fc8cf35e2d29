using System.Collections.Frozen;
using System.Buffers.Binary;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// Unverifiable (the build holds no release verification key) is the zero value, so default never
/// reads as Verified.
/// </summary>
public enum MoldsReleaseIntegrity
{
    Unverifiable,
    MissingManifest,
    InvalidManifest,
    TamperedFile,
    VerificationFailed,
    Verified,

    /// <summary>The startup refusal's name for <see cref="MissingManifest"/>: the manifest or its signature is missing.</summary>
    MissingSignature = MissingManifest,
}

public enum MoldsRuntimeProtectionReason
{
    DebuggerAttached,
    RestrictedAnalysisTool,
    ReleaseIntegrityRejected,
}

/// <summary>
/// Unknown is the zero value and stays distinct from AbsentObserved.
/// </summary>
internal enum WindowsTrustDestinationState
{
    Unknown,
    AbsentObserved,
    PresentObserved,
}
