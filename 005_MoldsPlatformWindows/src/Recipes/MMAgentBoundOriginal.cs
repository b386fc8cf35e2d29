using System;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// A durable record that one transaction binding captured an exact
/// MM-Agent resource's prior boolean. Disable bindings snapshot Windows'
/// real prior boolean before mutation; this record makes that snapshot
/// recoverable before any further mutation. The guard trusts this record,
/// not current Windows state alone: a second run reading "already off" never
/// relabels it.
/// </summary>
/// <param name="TransactionId">The preview snapshot id this binding belongs to.</param>
/// <param name="Feature">The bound surface feature (e.g., MemoryDeduplication).</param>
/// <param name="Identity">The exact bound resource.</param>
/// <param name="WasEnabled">Windows' prior boolean for the resource, snapshotted pre-disable.</param>
/// <param name="DesiredEnabled">The wanted boolean (disable = false). WasEnabled != DesiredEnabled
/// is the guard's "not already in the wanted state" test.</param>
internal sealed record MMAgentBoundOriginal(
    Guid TransactionId,
    string Feature,
    MMAgentResourceIdentity Identity,
    bool WasEnabled,
    bool DesiredEnabled);
