/*
 * Declares, within the partial tweak class, a record of three flags recording domain, Azure AD and
 * Chrome Enterprise enrollment, plus the named states a prepared application attempt can take.
 */
using System.Buffers;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{

    internal sealed partial record ToolResult;

    /// <summary>
    /// Each join kind is an independent flag, so any combination, including all false, can be
    /// represented.
    /// </summary>
    private sealed record ApplicationPolicyJoinState(
        bool DomainJoined,
        bool AzureAdJoined,
        bool ChromeEnterpriseEnrolled);

    /// <summary>
    /// No explicit values are assigned, so members number from zero in declaration order;
    /// reordering them changes their underlying integers.
    /// </summary>
    internal enum PreparedApplicationAttemptState
    {
        Capturing,
        Prepared,
        Applying,
        Completed,
        Rejected,
        Verifying,
        Consumed,
    }
}
