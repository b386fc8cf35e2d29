/*
 * Names where a Windows animation set failed: None, an unknown or mismatched comparison, or the
 * setter. None is the zero value and the default.
 */
using System.Collections.Frozen;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using Molds.Core;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Presentation;

internal enum WindowsAnimationSetFailurePhase
{
    None,
    ComparisonUnknown,
    ComparisonMismatch,
    SetterFailure,
}
