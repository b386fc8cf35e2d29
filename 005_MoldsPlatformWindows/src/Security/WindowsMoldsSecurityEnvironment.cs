using System.Collections.Frozen;
using System.Buffers.Binary;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Security;

namespace Molds.Platform.Windows.Security;

/// <summary>
/// NotConfigured is the zero value, so default never reads as Verified.
/// </summary>
public enum MoldsReleaseIntegrity
{
    NotConfigured,
    ManifestMissing,
    InvalidManifest,
    FileMismatch,
    Unavailable,
    Verified,
}

public enum MoldsRuntimeProtectionReason
{
    DebuggerAttached,
    AnalysisToolPresent,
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
