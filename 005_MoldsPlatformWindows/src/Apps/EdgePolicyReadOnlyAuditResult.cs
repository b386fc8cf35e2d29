using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

/// <summary>Result of a one-shot read-only audit. It is never atomic, never qualifies as a native mutation and never mutates the host.</summary>
internal sealed record EdgePolicyReadOnlyAuditResult(bool IncludeUpdater, DateTimeOffset? StartedUtc, DateTimeOffset? CompletedUtc, bool IntervalValid, string Status, IReadOnlyList<EdgePolicyReadOnlyPassAudit> Passes, IReadOnlyList<EdgePolicyReadOnlyAuditError> Errors)
{
    /// <summary>
    /// These three members are fixed constants, so every result reports no atomicity, no native
    /// mutation qualification and zero host mutations whatever the audit found.
    /// </summary>
    public bool Atomic => false;
    public bool NativeMutationQualified => false;
    public int HostMutations => 0;
}
