/*
 * Specializes the generic stored-registry workflow for Network Control QoS mappings. It hands the
 * base the editor, a delegate that reads the editor's reviewed request, the editor property names,
 * a descriptor of ids, texts and builders, and optionally an operations bundle. The descriptor
 * copies and validates requests, formats the confirmation and builds Apply options, while the
 * operations wrap the transactions service so its Apply and Restore outcomes become generic
 * presentation records. The shorter constructor passes null for operations; the longer one wires
 * in the service and the caller's availability and history delegates.
 */
using Molds.Application.Networking;
using Molds.Core.Contracts;
using Molds.Core.Domain;

#nullable enable

namespace Molds.Desktop.ViewModels;

public sealed class QosNetworkControlStoredMappingsWorkflowViewModel : StoredRegistryConfigurationWorkflowViewModel<QosNetworkControlStoredMappingsRequest, IQosNetworkControlStoredMappingsParticipant>
{
    /// <summary>
    /// Builds the workflow with null operations, unlike the overload below.
    /// </summary>
    public QosNetworkControlStoredMappingsWorkflowViewModel(QosNetworkControlStoredMappingsRequestEditorViewModel editor)
        : base(editor ?? throw new System.ArgumentNullException(nameof(editor)), () => Read(editor), new[] { "ConformingInput", "NonConformingInput", "PriorityInput", "HasReviewedRequest" }, Descriptor(), null)
    { Editor = editor; }

    public QosNetworkControlStoredMappingsWorkflowViewModel(
        QosNetworkControlStoredMappingsRequestEditorViewModel editor,
        IQosNetworkControlStoredMappingsTransactions transactions,
        System.Func<QosNetworkControlStoredMappingsRequest, IQosNetworkControlStoredMappingsParticipant> factory,
        System.Func<SystemProfile?> cachedProfile,
        System.Func<string?> nativeQualificationReason,
        System.Func<bool> canApplyStart,
        System.Func<bool> canRestoreStart,
        System.Func<System.Threading.Tasks.Task> refreshHistory)
        : base(
            editor ?? throw new System.ArgumentNullException(nameof(editor)),
            () => Read(editor),
            new[] { "ConformingInput", "NonConformingInput", "PriorityInput", "HasReviewedRequest" },
            Descriptor(),
            Operations(transactions, factory, cachedProfile, nativeQualificationReason, canApplyStart, canRestoreStart, refreshHistory))
    {
        Editor = editor;
    }

    /// <summary>
    /// The same editor handed to the base, exposed for binding.
    /// </summary>
    public QosNetworkControlStoredMappingsRequestEditorViewModel Editor { get; }

    /// <summary>
    /// Returns null when no valid reviewed request exists; the null-forgiving operator relies on a
    /// true result implying a request.
    /// </summary>
    private static QosNetworkControlStoredMappingsRequest? Read(QosNetworkControlStoredMappingsRequestEditorViewModel editor)
        => editor.TryGetReviewedRequest(out var request) ? request! : null;

    /// <summary>
    /// The invariant culture keeps the numbers in the confirmation text independent of the user's
    /// locale; the options carry a fixed confirmation version tag, with the stored and effects
    /// flags passed through unchanged.
    /// </summary>
    private static StoredRegistryWorkflowDescriptor<QosNetworkControlStoredMappingsRequest> Descriptor() => new(
        Id: "network.qos-network-control-stored-mappings",
        NativePendingReason: "Network Control QoS stored mappings require target-Windows applicability, exact mutation/recovery and activation qualification. No value will be changed.",
        CopyRequest: request =>
        {
            // A new instance built from the three values, so the workflow does not share the
            // editor's request object.
            var safe = new QosNetworkControlStoredMappingsRequest(request.ConformingDscp, request.NonConformingDscp, request.Layer2Priority);
            // Re-validated so the copy is checked against the request type's own rules, not only
            // against the editor's factory.
            safe.Validate();
            return safe;
        },
        ConfirmationSummary: request => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Confirmed requested stored mappings: conforming DSCP={request.ConformingDscp}; nonconforming DSCP={request.NonConformingDscp}; layer-2 priority={request.Layer2Priority}. These are not observed current values or packet markings."),
        CreateOptions: (request, advanced, stored, effects) => new()
        {
            Mode = ExecutionMode.Apply,
            AdvancedConsent = advanced,
            QosNetworkControlStoredMappingsConfirmation = new QosNetworkControlStoredMappingsRequestConfirmation(request, "qos-network-control-stored-mappings-confirmation-v1", stored, effects)
        },
        Text: new()
        {
            Initial = "No Network Control QoS workflow has been run. Requested values are not observed or applied configuration.",
            Qualified = "Only stored Network Control class mappings are requested. Activation, flow classification, adapter overrides, packet markings and performance effects remain unverified.",
            RestoreReviewed = "Restore only the saved ServiceTypeNetworkControl values in the conforming DSCP, nonconforming DSCP and layer-2 priority policy keys. Core revalidates their exact originals. Existing flows, packet markings and adapter settings are outside this recovery.",
            RestoreUnreviewed = "Select a saved Network Control QoS transaction to review its three-value stored configuration recovery scope.",
            ApplyAvailabilityChanged = "Availability changed before the QoS handoff. No new transaction result is claimed.",
            ApplyUnknown = "The QoS transaction outcome is unconfirmed. Review saved history before another request. No operation was replayed.",
            ApplyNotEntered = "The QoS request was not handed to the transaction coordinator. No workflow result is claimed.",
            NoApplyConfirmed = "No QoS transaction outcome was confirmed. Review saved history before another request.",
            InvalidApplyReport = "The transaction result does not establish the selected QoS outcome. Recovery review is required.",
            NoChanges = "Core reported no configuration change. This does not claim a new Apply, Restore ownership or effective packet behavior.",
            ApplySucceeded = "Requested stored Network Control QoS mappings were applied and verified, and the transaction is saved. Activation and packet effects remain unverified.",
            ApplyUnsuccessful = "Core did not report a successful Apply. No changed or effective packet state is claimed.",
            RestoreSucceeded = "Core verified the saved stored originals and the Restore receipt is saved. Existing flows, packet markings and adapter settings are outside this recovery."
        });

    /// <summary>
    /// NotEntered and OutcomeAcquired map directly; every other value, including any added later,
    /// is reported as CompletionUnknown.
    /// </summary>
    private static StoredRegistryWorkflowEntryState Entry(QosNetworkControlStoredMappingsEntryState state) => state switch
    {
        QosNetworkControlStoredMappingsEntryState.NotEntered => StoredRegistryWorkflowEntryState.NotEntered,
        QosNetworkControlStoredMappingsEntryState.OutcomeAcquired => StoredRegistryWorkflowEntryState.OutcomeAcquired,
        _ => StoredRegistryWorkflowEntryState.CompletionUnknown
    };

    /// <summary>
    /// The factory, the transactions' restore-confirm method and the availability and history
    /// delegates pass through unchanged; only Apply and Restore get adapters.
    /// </summary>
    private static StoredRegistryWorkflowOperations<QosNetworkControlStoredMappingsRequest, IQosNetworkControlStoredMappingsParticipant> Operations(
        IQosNetworkControlStoredMappingsTransactions transactions,
        System.Func<QosNetworkControlStoredMappingsRequest, IQosNetworkControlStoredMappingsParticipant> factory,
        System.Func<SystemProfile?> cachedProfile,
        System.Func<string?> nativeQualificationReason,
        System.Func<bool> canApplyStart,
        System.Func<bool> canRestoreStart,
        System.Func<System.Threading.Tasks.Task> refreshHistory)
        => new(
            factory,
            async (participant, profile, options, token) =>
            {
                var outcome = await transactions.ApplyAsync(participant, profile, options, token);
                // Flattens the outcome; the block reason becomes only a flag, so its text does not
                // reach the generic presentation.
                return new StoredRegistryApplyPresentation(outcome.Transaction, outcome.TransactionPersisted, outcome.ImmediateRestore, outcome.ImmediateRestorePersisted, outcome.BlockReason is not null, Entry(outcome.EntryState), outcome.PriorRecoveryReviewRequired);
            },
            async (participant, profile, reference, token) =>
            {
                var outcome = await transactions.RestoreAsync(participant, profile, reference, token);
                // Same mapping for Restore: the persisted flag, a blocked flag and the mapped
                // entry state.
                return new StoredRegistryRestorePresentation(outcome.Restore, outcome.ReportPersisted, outcome.BlockReason is not null, Entry(outcome.EntryState));
            },
            transactions.ConfirmRestoreReportAsync,
            cachedProfile,
            nativeQualificationReason,
            canApplyStart,
            canRestoreStart,
            refreshHistory);
}
