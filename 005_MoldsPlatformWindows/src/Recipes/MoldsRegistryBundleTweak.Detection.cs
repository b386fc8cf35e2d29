/*
 * Decides, for one Registry-bundle tweak, whether it is blocked, needs manual review, does not
 * apply, is already in the requested state or can be applied, and returns that verdict as an
 * already-completed ValueTask. Control runs top-down through DetectAsync: a native-print gate, one
 * cancellation check, then a long chain of Metadata.Id tests. Each of those branches reads legacy
 * recovery state and ends in ManualReviewRequired or Blocked. Tweaks that match no branch meet an
 * optional unsupported-reason provider, then a state read. That read is either a plain Capture or
 * an exact read placed between two context reads. The _exactIo field selects between those read
 * paths, and it also decides how the fingerprint is built and which failures become Blocked; the
 * first step that returns settles the verdict, so the order of the checks matters.
 */
using Molds.Core.Contracts;
using Microsoft.Win32;
using Molds.Core.Domain;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Molds.Platform.Windows.Recipes;

internal sealed partial class MoldsRegistryBundleTweak : Molds.Core.Contracts.ITweak, Molds.Core.Contracts.IMutationTargetSource
{
    /// <summary>
    /// The method is not marked async and never awaits, so every return goes through
    /// ValueTask.FromResult, and any exception that no catch filter accepts is thrown straight to
    /// the caller instead of being stored in the returned task. The context argument is used only
    /// by the unsupported-reason provider; the id branches and the final read take nothing from it,
    /// and the cancellation token is consulted once, near the start.
    /// </summary>
    public ValueTask<Molds.Core.Domain.TweakDetection> DetectAsync(
        Molds.Core.Domain.TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        // The print gate comes before the cancellation check, so a tweak with
        // _nativePrintUnqualified set reports Blocked even when the token is already cancelled,
        // and none of the Registry reads below run for it.
        if (_nativePrintUnqualified)
        {
            // Only the PrintNativeLimitation text is handed to Blocked; no Registry state has been
            // read at this point, so nothing acquired accompanies this verdict.
            return ValueTask.FromResult(
                Molds.Core.Domain.TweakDetection.Blocked(PrintNativeLimitation));
        }
        // This is the only place cancellation is observed; once past it, the reads in the branches
        // and in the final path run to completion without seeing the token again.
        cancellationToken.ThrowIfCancellationRequested();
        // The id-specific branches start here. Each compares Metadata.Id using string equality,
        // which is ordinal and case-sensitive, and the first match returns. A tweak that matches
        // one of these ids therefore never reaches the unsupported-reason provider, IsDesired,
        // AlreadyCompliant or Applicable. This id and the hidden-power NDIS id further down are
        // written as literals, while the other branches compare against named constants.
        if (Metadata.Id == "molds.advanced.disable-page-combining.registry")
        {
            // The try spans both the read and JsonSerializer.Serialize, so a throw from either is
            // offered to the IsObservationFailure filter below; whether a serialization error is
            // accepted there depends on that predicate.
            try
            {
                // The value returned here is never inspected; it is only serialized, so the
                // verdict is ManualReviewRequired whatever values are stored.
                var configurationValue = ReadLegacyRecoveryState();
                // The third argument carries the JSON text of the acquired state, the same slot
                // the diagnostic-data branch fills with DiagnosticDataFingerprint. The read values
                // therefore travel with the manual-review verdict.
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected private Registry configuration was acquired. The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // The failure reason is built as a prefix, the exception's type name in
                // parentheses, and then the same explanation as the success message; the
                // exception's own Message text is left out. Exceptions that IsObservationFailure
                // rejects are not caught here and leave DetectAsync directly.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected private Registry acquisition failed (" +
                        exception.GetType().Name + "). The private Registry recipe and documented MMAgent capability are distinct. Compound context, ownership and exact recovery are unqualified; this control is read-only. Historical originals are retained, not restored."));
            }
        }
        // This branch is keyed on the AfdId constant. Every earlier branch returns from both its
        // try and its catch, so this test runs only when Metadata.Id matched none of the earlier
        // ids.
        if (Metadata.Id == AfdId)
        {
            try
            {
                // A fresh read happens on every DetectAsync call; this method keeps nothing from
                // an earlier detection.
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected AFD Registry configuration was acquired; effective socket behavior is unverified. The consumers and encodings of the four historical AFD values, current Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // As an example, if the read throws an IOException and IsObservationFailure
                // accepts it, the reason begins "Selected AFD Registry acquisition failed
                // (IOException)." and continues with the shared explanation.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected AFD Registry acquisition failed (" +
                        exception.GetType().Name + "). The consumers and encodings of the four historical AFD values, current Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted."));
            }
        }
        // Because every equality branch returns, at most one of them can act for a given id. If
        // two constants held the same text, only the earlier branch would ever run, so reordering
        // branches changes behaviour only in that case.
        if (Metadata.Id == DeepIoId)
        {
            try
            {
                // ReadLegacyRecoveryState takes no arguments here, so which values it reads comes
                // from the instance itself, not from anything this method passes.
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected Deep I/O Registry configuration was acquired; effective behavior is unverified. The effective Windows consumer and exact contextual recovery are not qualified. Selected Registry configuration is available for read-only research; no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // GetType().Name reports the runtime type. An exception of a derived type such as
                // DirectoryNotFoundException appears under that name, not under a base type it was
                // caught as.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Deep I/O Registry acquisition failed (" +
                        exception.GetType().Name + "). The effective Windows consumer and exact contextual recovery are not qualified. Selected Registry configuration is available for read-only research; no mutation is admitted."));
            }
        }
        // As in the other branches, IsDesired is not called on this path, so the TCP tweak is
        // reported as ManualReviewRequired on a successful read whatever values are stored.
        if (Metadata.Id == TcpHeuristicsId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected TCP Registry configuration was acquired; effective TCP behavior is unverified. Effective TCP behavior, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry configuration can be read, but this option is unavailable for changes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Only the reason text goes into Blocked; configurationValue is scoped to the try
                // block, so nothing read before the failure reaches the caller.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected TCP Registry acquisition failed (" +
                        exception.GetType().Name + "). Effective TCP behavior, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry configuration can be read, but this option is unavailable for changes."));
            }
        }
        // Unlike the final path, which uses the named factories, manual-review results are built
        // with the TweakDetection constructor and an explicit Applicability value.
        if (Metadata.Id == NdisTuningId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected NDIS diagnostics Registry configuration was acquired for read-only research. TrackNblOwner controls documented NBL diagnostic tracking; the other five historical NDIS values lack qualified consumers or encodings. Current Windows applicability and exact contextual recovery for the six-value bundle are unverified; no mutation is admitted.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // The failure text reuses the success explanation word for word after the
                // parenthesised type name. Editing one without the other makes the two verdicts
                // describe the tweak differently.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected NDIS diagnostics acquisition failed (" +
                        exception.GetType().Name + "). TrackNblOwner controls documented NBL diagnostic tracking; the other five historical NDIS values lack qualified consumers or encodings. Current Windows applicability and exact contextual recovery for the six-value bundle are unverified; no mutation is admitted."));
            }
        }
        // This id is a string literal rather than a constant. If the tweak's id changes, it must
        // be mirrored here exactly, including case, or the tweak falls through to the general
        // detection path instead of this read-only branch.
        if (Metadata.Id == "molds.network.hidden-power.ndis")
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected NDIS Registry configuration was acquired for read-only research. Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked on an accepted observation failure; any other exception type escapes
                // DetectAsync synchronously rather than producing a verdict.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected NDIS acquisition failed (" +
                        exception.GetType().Name + "). Adapter identity, driver value domains and exact recovery are not qualified. Historical Registry configuration remains available for read-only research; no mutation is admitted."));
            }
        }
        // This branch has the same shape as those above: one read, the whole result serialized,
        // and ManualReviewRequired on success, keyed on NvmeIdleId.
        if (Metadata.Id == NvmeIdleId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected NVMe-driver Registry configuration was acquired; effective idle behavior is unverified. The consumer of this NVMe-driver preference, supported Windows/device scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Only the exception's type name is recorded, so two failures of the same type
                // with different messages produce identical Blocked reasons.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected NVMe-driver Registry acquisition failed (" +
                        exception.GetType().Name + "). The consumer of this NVMe-driver preference, supported Windows/device scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted."));
            }
        }
        // This is the one branch whose payload is not plain JSON: the acquired value goes through
        // DiagnosticDataFingerprint instead of JsonSerializer.Serialize, so that helper shapes the
        // detection's third argument.
        if (Metadata.Id == DiagnosticDataId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                // DiagnosticDataFingerprint is called inside the try, so if it throws, the
                // exception meets the same IsObservationFailure filter as a read failure.
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Complete selected diagnostic-data Registry material was acquired; effective collection and execution context are unverified. The four-value diagnostic-data configuration lacks qualified effective consumer, interactive-account/view context and exact partial recovery. Selected typed Registry material is available read-only; no mutation is admitted.",
                        DiagnosticDataFingerprint(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the diagnostic-data id; the reason does not say whether the read or
                // the fingerprint step failed, only which exception type was thrown.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected diagnostic-data acquisition failed (" +
                        exception.GetType().Name + "). The four-value diagnostic-data configuration lacks qualified effective consumer, interactive-account/view context and exact partial recovery. Selected typed Registry material is available read-only; no mutation is admitted."));
            }
        }
        // This branch is keyed on TimerCoalescingId and uses the serialize-as-is payload, unlike
        // the diagnostic-data branch just above.
        if (Metadata.Id == TimerCoalescingId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected timer-coalescing Registry configuration was acquired; effective timer behavior is unverified. The consumer of this stored timer-coalescing preference, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // An accepted failure yields Blocked rather than ManualReviewRequired, so callers
                // can tell an unreadable configuration from a read one that still needs review.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected timer-coalescing Registry acquisition failed (" +
                        exception.GetType().Name + "). The consumer of this stored timer-coalescing preference, supported Windows applicability and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted."));
            }
        }
        // This branch is keyed on HideNetworkId; success and failure both return here, so
        // Explorer-related ids never reach the IsAppearanceContract messages of the final path.
        if (Metadata.Id == HideNetworkId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected Network shell-pinning Registry configuration was acquired; Explorer visibility is unverified. The selected user/view context, current Explorer consumer and exact contextual recovery are not qualified. Selected Registry configuration is available read-only; no mutation is admitted.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // The Blocked reason reuses the success explanation after the exception type name,
                // as in every branch of this chain.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Network shell-pinning acquisition failed (" +
                        exception.GetType().Name + "). The selected user/view context, current Explorer consumer and exact contextual recovery are not qualified. Selected Registry configuration is available read-only; no mutation is admitted."));
            }
        }
        // The Gallery and Home branches below share the same explanation text and differ only in
        // their prefix and the constant they compare against.
        if (Metadata.Id == HideGalleryId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected Gallery namespace Registry configuration was acquired; Explorer visibility is unverified. The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked on an accepted observation failure for the Gallery id; no fallback to
                // Capture or the exact read is attempted.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Gallery namespace acquisition failed (" +
                        exception.GetType().Name + "). The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted."));
            }
        }
        // This branch is keyed on HideHomeId; it reads through the same parameterless
        // ReadLegacyRecoveryState call as the Gallery branch, so any difference between the two
        // comes from the instance, not from this method.
        if (Metadata.Id == HideHomeId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected Home namespace Registry configuration was acquired; Explorer visibility is unverified. The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // The Home and Gallery failure reasons differ only in their opening words, so the
                // prefix is what tells the two apart in a Blocked reason.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Home namespace acquisition failed (" +
                        exception.GetType().Name + "). The current Windows consumer of HiddenByDefault, machine/view context, mutation ownership and exact contextual recovery are not qualified. Selected Registry material is available read-only; no mutation is admitted."));
            }
        }
        // This branch is keyed on FastDesktopSwitchId; the stored value is serialized without
        // interpretation, so a stored zero and any other stored value produce the same verdict.
        if (Metadata.Id == FastDesktopSwitchId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected desktop-switch Registry configuration was acquired; current Windows behavior is unverified. The documented timeout applies to historical logon scenarios; the current Windows consumer of value zero and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the desktop-switch id; the serialized state is not attached on
                // failure.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected desktop-switch Registry acquisition failed (" +
                        exception.GetType().Name + "). The documented timeout applies to historical logon scenarios; the current Windows consumer of value zero and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted."));
            }
        }
        // The driver-update branch covers a multi-value bundle, yet it still makes a single
        // ReadLegacyRecoveryState call and serializes one result.
        if (Metadata.Id == DriverWindowsUpdateId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected driver-update Registry configuration was acquired; effective driver handling is unverified. The five-value driver-search, update and device-metadata bundle lacks qualified current Windows applicability, effective behavior and exact contextual recovery. Selected Registry material can be observed, but no mutation is admitted. The documented quality-driver update policy remains a separate research opportunity.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // If IsObservationFailure rejects the exception, nothing here catches it and
                // DetectAsync throws rather than returning Blocked.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected driver-update Registry acquisition failed (" +
                        exception.GetType().Name + "). The five-value driver-search, update and device-metadata bundle lacks qualified current Windows applicability, effective behavior and exact contextual recovery. Selected Registry material can be observed, but no mutation is admitted. The documented quality-driver update policy remains a separate research opportunity."));
            }
        }
        // This branch is keyed on SleepStudyId and follows the same read, serialize and
        // ManualReviewRequired sequence.
        if (Metadata.Id == SleepStudyId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected Sleep Study Registry configuration was acquired; effective diagnostic behavior is unverified. The current Windows consumer of this stored request, supported scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Diagnostic overhead remains a research opportunity, not an established benefit.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the Sleep Study id, with the runtime exception type embedded in the
                // reason.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Sleep Study Registry acquisition failed (" +
                        exception.GetType().Name + "). The current Windows consumer of this stored request, supported scope and exact contextual recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Diagnostic overhead remains a research opportunity, not an established benefit."));
            }
        }
        // Background-apps branch; the acquired state is serialized whole, with no per-value
        // selection in this method.
        if (Metadata.Id == BackgroundAppsId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected user background-activity Registry configuration was acquired; effective app activity is unverified. The selected user/view context, current consumers of the two stored requests and partial-mutation recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Supported-app background activity remains a conditional resource and power research opportunity, not a universal performance benefit.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // The failure prefix names "background-app" while the success text says "user
                // background-activity"; both are keyed on the same BackgroundAppsId test above.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected background-app Registry acquisition failed (" +
                        exception.GetType().Name + "). The selected user/view context, current consumers of the two stored requests and partial-mutation recovery are not qualified. Selected Registry material can be observed, but no mutation is admitted. Supported-app background activity remains a conditional resource and power research opportunity, not a universal performance benefit."));
            }
        }
        // This branch is keyed on FastStartupId; its success text is among the longest, but the
        // control flow is identical to the other branches.
        if (Metadata.Id == FastStartupId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected Fast Startup Registry configuration was acquired; effective shutdown behavior is unverified. The historical three-value bundle does not establish full shutdown behavior or exact contextual recovery. The documented local Fast Startup preference and policy delegation have distinct semantics; the Control/Power sibling consumer is unqualified. Selected Registry material can be observed, but no mutation is admitted. A documented local preference remains a separate research opportunity.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the Fast Startup id; the shared explanation follows the exception
                // type name unchanged.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected Fast Startup Registry acquisition failed (" +
                        exception.GetType().Name + "). The historical three-value bundle does not establish full shutdown behavior or exact contextual recovery. The documented local Fast Startup preference and policy delegation have distinct semantics; the Control/Power sibling consumer is unqualified. Selected Registry material can be observed, but no mutation is admitted. A documented local preference remains a separate research opportunity."));
            }
        }
        // Maintenance branch; as with the others, the verdict does not depend on whether the
        // stored values already match anything.
        if (Metadata.Id == MaintenanceId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected automatic-maintenance Registry configuration was acquired; effective scheduling is unverified. The current consumer, supported Windows scope and exact contextual recovery of this stored request are not qualified. Selected Registry material can be observed, but no mutation is admitted. Maintenance scheduling remains a conditional competing-work research opportunity; if suppression is effective, reliability or security maintenance may be delayed.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Only exceptions accepted by MoldsGenericNicAdmission.IsObservationFailure are
                // turned into this Blocked result; the same predicate guards every branch in the
                // chain.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected automatic-maintenance Registry acquisition failed (" +
                        exception.GetType().Name + "). The current consumer, supported Windows scope and exact contextual recovery of this stored request are not qualified. Selected Registry material can be observed, but no mutation is admitted. Maintenance scheduling remains a conditional competing-work research opportunity; if suppression is effective, reliability or security maintenance may be delayed."));
            }
        }
        // This branch is keyed on CeipId; the bundle is read in one call and serialized together.
        if (Metadata.Id == CeipId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected CEIP policy and normal-preference Registry configuration was acquired; effective participation is unverified. This two-value bundle changes the policy as well as the normal preference. Supported policy encoding and edition, management ownership, selected Registry view and partial-mutation recovery are not qualified. Selected configuration can be observed, but no mutation is admitted. Documented participation controls remain a scoped privacy opportunity; diagnostic-data, error-reporting and task controls are separate.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the CEIP id; the reason keeps the type name only, never the
                // exception message.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected CEIP Registry acquisition failed (" +
                        exception.GetType().Name + "). This two-value bundle changes the policy as well as the normal preference. Supported policy encoding and edition, management ownership, selected Registry view and partial-mutation recovery are not qualified. Selected configuration can be observed, but no mutation is admitted. Documented participation controls remain a scoped privacy opportunity; diagnostic-data, error-reporting and task controls are separate."));
            }
        }
        // If IsSettingsOnlineTipsContract is true for this same id, the provider-failure handling
        // further down is never reached for it, because this branch returns first on success and
        // on an accepted failure.
        if (Metadata.Id == OnlineTipsId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected Settings tips and health-icon Registry configuration was acquired; effective behavior is unverified. Online Settings tips can be controlled separately. This combined machine request also contains a health-icon preference whose supported scope and effective behavior are unqualified. Fresh mutation ownership and exact contextual recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the online-tips id; a rejected exception escapes before the
                // unsupported-reason provider is ever called.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected online-tips Registry acquisition failed (" +
                        exception.GetType().Name + "). Online Settings tips can be controlled separately. This combined machine request also contains a health-icon preference whose supported scope and effective behavior are unqualified. Fresh mutation ownership and exact contextual recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes."));
            }
        }
        // RotatingLockId is the last plain equality test before the predicate-based consent check
        // below.
        if (Metadata.Id == RotatingLockId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected rotating-lock user Registry configuration was acquired; visible Spotlight and overlay effects are unverified. The two private current-user preferences do not establish effective Spotlight or overlay behavior. Pinned account and Registry context, fresh mutation ownership and partial exact recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes. A qualified user preference control remains a useful research opportunity; public CloudContent policies and Windows personalization choices are separate mechanisms.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the rotating-lock id, with the same explanation text as its success
                // message.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected rotating-lock Registry acquisition failed (" +
                        exception.GetType().Name + "). The two private current-user preferences do not establish effective Spotlight or overlay behavior. Pinned account and Registry context, fresh mutation ownership and partial exact recovery are not qualified; no mutation is admitted. Historical two-value backups remain readable without restore writes. A qualified user preference control remains a useful research opportunity; public CloudContent policies and Windows personalization choices are separate mechanisms."));
            }
        }
        // Unlike its neighbours, this test is a predicate, so it can cover several ids. It runs
        // after the earlier equality tests, so an id that matched one of them has already
        // returned; an id that would also match a later constant is taken by this branch first.
        if (IsMachineConsentCandidate(Metadata.Id))
        {
            try
            {
                // The read is the same parameterless call as elsewhere, so every id the predicate
                // accepts goes through it without id-specific arguments from this method.
                var configurationValue =
                    ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability
                            .ManualReviewRequired,
                        "Selected machine consent Registry configuration was acquired; effective app access is unverified. Selected machine consent configuration can be observed. Supported consumer and policy precedence, pinned Registry context, fresh mutation ownership and exact recovery are not qualified; no mutation is admitted. User settings, app-scoped permission APIs and public AppPrivacy policies remain distinct useful opportunities. Historical selected-value backups remain readable without restore writes.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for any id the consent predicate accepts; the reason does not name which
                // id it was.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected machine consent Registry acquisition failed (" +
                        exception.GetType().Name + "). Selected machine consent configuration can be observed. Supported consumer and policy precedence, pinned Registry context, fresh mutation ownership and exact recovery are not qualified; no mutation is admitted. User settings, app-scoped permission APIs and public AppPrivacy policies remain distinct useful opportunities. Historical selected-value backups remain readable without restore writes."));
            }
        }
        // This branch is keyed on PreemptionsId; the nine-value bundle is still acquired in one
        // call and serialized as one JSON document.
        if (Metadata.Id == PreemptionsId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected nine-value NVIDIA Registry configuration was acquired; runtime preemption is unverified. The nine historical requests do not establish current Windows driver consumption or effective GPU scheduling. Fresh attempt ownership and exact contextual recovery are unqualified; no mutation is admitted. Conditional driver-specific scheduling research remains available, distinct from documented WDDM preemption capabilities.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the preemption id when the filter accepts the exception; other
                // exceptions propagate to the caller.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected NVIDIA preemption Registry acquisition failed (" +
                        exception.GetType().Name + "). The nine historical requests do not establish current Windows driver consumption or effective GPU scheduling. Fresh attempt ownership and exact contextual recovery are unqualified; no mutation is admitted. Conditional driver-specific scheduling research remains available, distinct from documented WDDM preemption capabilities."));
            }
        }
        // This branch is keyed on DriverLoggingId and takes the same path as the preemption branch
        // above, with a different constant and text.
        if (Metadata.Id == DriverLoggingId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected four-value NVIDIA Registry configuration was acquired; logging effects are unverified. Four stored requests do not establish current driver consumption or reduced diagnostic overhead. Pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Conditional driver logging research remains distinct from GPU Lab Parameters and adapter controls. Historical typed material remains readable without restore writes.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the logging id, with the runtime type name in parentheses.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected NVIDIA logging Registry acquisition failed (" +
                        exception.GetType().Name + "). Four stored requests do not establish current driver consumption or reduced diagnostic overhead. Pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Conditional driver logging research remains distinct from GPU Lab Parameters and adapter controls. Historical typed material remains readable without restore writes."));
            }
        }
        // The CFG and SEHOP branches below share their explanation text and differ only in their
        // prefix and constant.
        if (Metadata.Id == CfgId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected CFG Registry configuration was acquired; effective protection is unverified. The historical CFG Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the CFG id; the exception message is discarded and only its type
                // name is kept.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected CFG Registry acquisition failed (" +
                        exception.GetType().Name + "). The historical CFG Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes."));
            }
        }
        // This branch is keyed on SehopId; the same parameterless read is made as in the CFG
        // branch.
        if (Metadata.Id == SehopId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected SEHOP Registry configuration was acquired; effective protection is unverified. The historical SEHOP Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the SEHOP id, with the explanation reused unchanged from the success
                // path.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected SEHOP Registry acquisition failed (" +
                        exception.GetType().Name + "). The historical SEHOP Registry recipe does not establish current effective protection. Current consumer, machine/view context, partial-attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; typed historical material stays readable without restore writes."));
            }
        }
        // This branch is keyed on AslrId; the acquired state is serialized without inspection,
        // like every branch in the chain.
        if (Metadata.Id == AslrId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected ASLR Registry configuration was acquired; effective protection is unverified. The legacy MoveImages request does not establish effective process or system ASLR. Image relocation, allocation randomization and entropy controls are distinct. Current consumer, pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; historical typed material stays readable without restore writes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the ASLR id; an exception the filter rejects is thrown out of
                // DetectAsync synchronously.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected ASLR Registry acquisition failed (" +
                        exception.GetType().Name + "). The legacy MoveImages request does not establish effective process or system ASLR. Image relocation, allocation randomization and entropy controls are distinct. Current consumer, pinned context, fresh attempt ownership and exact recovery remain unqualified; no mutation is admitted. Documented application-specific compatibility research remains available; historical typed material stays readable without restore writes."));
            }
        }
        // This branch is keyed on FaultTolerantHeapId and follows the same read, serialize and
        // ManualReviewRequired pattern.
        if (Metadata.Id == FaultTolerantHeapId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected FTH Registry configuration was acquired; application effects are unverified. The selected legacy FTH preference does not establish effective application mitigation or performance benefit. Pinned context, fresh attempt ownership and exact recovery are unqualified; no mutation is admitted. Developer/tester compatibility research remains available. Historical typed material remains readable without restore writes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the FTH id, with the type-name-only reason format used throughout.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected FTH Registry acquisition failed (" +
                        exception.GetType().Name + "). The selected legacy FTH preference does not establish effective application mitigation or performance benefit. Pinned context, fresh attempt ownership and exact recovery are unqualified; no mutation is admitted. Developer/tester compatibility research remains available. Historical typed material remains readable without restore writes."));
            }
        }
        // This branch is keyed on HvciId; two preferences are acquired through the single
        // ReadLegacyRecoveryState call.
        if (Metadata.Id == HvciId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected HVCI Registry configuration was acquired; effective protection are unverified. Two selected Registry preferences do not prove that Memory Integrity stopped or that kernel overhead decreased. MAT eligibility is distinct from disabling HVCI. Pinned context, fresh partial-attempt ownership and exact recovery are unqualified; no mutation is admitted. Conditional hardware/workload research remains available. Historical typed material remains readable without restore writes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the HVCI id; the failure text repeats the success explanation after
                // the type name.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected HVCI Registry acquisition failed (" +
                        exception.GetType().Name + "). Two selected Registry preferences do not prove that Memory Integrity stopped or that kernel overhead decreased. MAT eligibility is distinct from disabling HVCI. Pinned context, fresh partial-attempt ownership and exact recovery are unqualified; no mutation is admitted. Conditional hardware/workload research remains available. Historical typed material remains readable without restore writes."));
            }
        }
        // This branch is keyed on QuickAccessId; its result is built with the multi-line
        // constructor form, which changes only layout, not behaviour.
        if (Metadata.Id == QuickAccessId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(
                    new Molds.Core.Domain.TweakDetection(
                        Molds.Core.Domain.Applicability.ManualReviewRequired,
                        "Selected pin-verb Registry configuration was acquired; menu presentation and programmatic invocation are unverified. The empty ProgrammaticAccessOnly marker is documented for static verbs. Current pintohome registration, merged user/view context, prepared partial-attempt ownership and exact recovery are not qualified; no mutation is admitted.",
                        JsonSerializer.Serialize(
                            configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the pin-verb id when IsObservationFailure accepts the exception.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected pin-verb Registry acquisition failed (" +
                        exception.GetType().Name + "). The empty ProgrammaticAccessOnly marker is documented for static verbs. Current pintohome registration, merged user/view context, prepared partial-attempt ownership and exact recovery are not qualified; no mutation is admitted."));
            }
        }
        // HagsId is the last id-specific branch; an id that matches none of the tests above
        // continues to the unsupported-reason provider and the general state read.
        if (Metadata.Id == HagsId)
        {
            try
            {
                var configurationValue = ReadLegacyRecoveryState();
                return ValueTask.FromResult(new Molds.Core.Domain.TweakDetection(
                    Molds.Core.Domain.Applicability.ManualReviewRequired,
                    "Selected GPU scheduling Registry configuration was acquired; hardware support and effective scheduling are unverified. A stored HwSchMode value does not establish GPU/driver support or effective scheduling. Current machine/view context, prepared attempt ownership and exact shared-resource recovery remain unqualified; no mutation is admitted. Conditional hardware scheduling research remains available; typed historical material stays readable without restore writes.",
                    JsonSerializer.Serialize(
                        configurationValue)));
            }
            catch (Exception exception)
            when (MoldsGenericNicAdmission.IsObservationFailure(exception))
            {
                // Blocked for the scheduling id; after this branch, ids not handled above reach
                // the general path.
                return ValueTask.FromResult(
                    Molds.Core.Domain.TweakDetection.Blocked(
                        "Selected GPU scheduling Registry acquisition failed (" +
                        exception.GetType().Name + "). A stored HwSchMode value does not establish GPU/driver support or effective scheduling. Current machine/view context, prepared attempt ownership and exact shared-resource recovery remain unqualified; no mutation is admitted. Conditional hardware scheduling research remains available; typed historical material stays readable without restore writes."));
            }
        }
        // This is declared outside the try so that the value set inside it is still in scope for
        // the whitespace check after the catch.
        string? unsupportedReason;
        try
        {
            // With no provider configured, the null-conditional call yields null and detection
            // carries on as supported. A provider exception becomes Blocked only when
            // IsSettingsOnlineTipsContract is true and one of the two failure predicates accepts
            // it; for any other contract it propagates out of DetectAsync.
            unsupportedReason = _unsupportedReasonProvider?.Invoke(context);
        }
        catch (Exception exception)
        when (IsSettingsOnlineTipsContract &&
            (IsExpectedRegistryFailure(exception) ||
             IsContractFailure(exception)))
        {
            // No state has been read yet, so this Blocked result is returned before either Capture
            // or the exact read runs.
            return ValueTask.FromResult(
                Molds.Core.Domain.TweakDetection.Blocked(
                    "Settings online tips support acquisition failed; " +
                    "the selected preference was not read or written."));
        }
        // Null, empty and whitespace-only reasons all mean the tweak is supported; for example, a
        // provider returning "  " lets detection continue, while "Requires Foo" is returned as the
        // NotApplicable reason.
        if (!string.IsNullOrWhiteSpace(unsupportedReason))
        {
            return ValueTask.FromResult(
                Molds.Core.Domain.TweakDetection.NotApplicable(unsupportedReason));
        }
        // One try covers the context reads, the state read, fingerprinting and IsDesired, so a
        // failure in any of them is offered to the filter at the bottom.
        try
        {
            // In exact mode the Registry context is read first and kept, so it can be compared
            // after the state read and passed into the fingerprint. In legacy mode it stays null
            // and is never used.
            string? detectionBefore = _exactIo is null
                ? null
                : ReadExactContext();
            // The null-forgiving operator holds because detectionBefore is non-null whenever
            // _exactIo is non-null, the same condition that selects this arm. The exact read is
            // told requireExisting: true, while Capture takes no such argument.
            var current = _exactIo is null
                ? Capture()
                : ReadExactState(detectionBefore!, requireExisting: true);
            // A second context read after the state read detects a change in between. For
            // instance, if the first read returned context A and this one returns B, the state
            // just read cannot be tied to either, so detection throws instead of reporting it.
            // String != compares text, not references.
            if (_exactIo is not null &&
                ReadExactContext() != detectionBefore)
            {
                // Whether this ends as Blocked depends on the bottom filter. It is converted only
                // if IsExpectedRegistryFailure or IsContractFailure accepts an
                // InvalidDataException; otherwise it leaves DetectAsync.
                throw new InvalidDataException(
                    "The Registry context changed during detection.");
            }
            // Legacy fingerprints depend only on the captured state. Exact fingerprints also take
            // the context string read before the state, so the same values under a different
            // context give Fingerprint a different input.
            var fingerprint = _exactIo is null
                ? LegacyConfigurationFingerprint(current)
                : Fingerprint(current, detectionBefore!);
            // IsDesired alone separates AlreadyCompliant from Applicable, and it runs on the state
            // from whichever read path was taken.
            if (IsDesired(current))
            {
                // Appearance and machine-singleton contracts get a fixed message that does not
                // claim any effect; other tweaks get their display name, so a Name of "Foo" yields
                // "Foo is already enabled."
                return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.AlreadyCompliant(
                    (IsAppearanceContract || IsMachineSingletonContract)
                        ? "The requested selected Registry configuration is present; effective behavior is separate."
                        : Metadata.Name + " is already enabled.",
                    fingerprint));
            }

            // This is reached when IsDesired is false; the same fingerprint is attached, so both
            // verdicts describe the state from this single read.
            return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Applicable(
                (IsAppearanceContract || IsMachineSingletonContract)
                    ? "The selected configuration is available within the acquired account/view context."
                    : Metadata.Name + " is available.",
                fingerprint));
        }
        catch (Exception exception)
        when (IsExpectedRegistryFailure(exception) ||
            (_exactIo is not null && IsContractFailure(exception)))
        {
            // Legacy mode converts only expected Registry failures and includes the exception's
            // Message. Exact mode also converts contract failures but reports only the type name,
            // with wording chosen by contract kind. For example, a legacy failure whose Message is
            // "Access denied" produces "Registry state could not be read: Access denied".
            return ValueTask.FromResult(
                Molds.Core.Domain.TweakDetection.Blocked(_exactIo is null
                    ? "Registry state could not be read: " + exception.Message
                    : (IsAppearanceContract || IsMachineSingletonContract)
                        ? "The selected Registry state could not be read (" + exception.GetType().Name + ")."
                        : "The selected scheduling state could not be read (" +
                            exception.GetType().Name + ")."));
        }
    }
}
