/*
 * Classifies a WinHttp policy value as NotConfigured, the documented opt-out, another DWORD, an
 * unexpected type, or Unavailable.
 */
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

internal enum WinHttpPolicyValueState
{
    NotConfigured,
    DocumentedOptOutPresent,
    OtherDword,
    UnexpectedType,
    Unavailable,
}
