/*
 * Collects three SMB client cache entry limits as text and validates them on every edit. It keeps
 * a reviewed copy only after an explicit Review, and only while the inputs are still valid. Any
 * edit discards that copy, so a reviewed request always matches the current inputs. The workflow
 * view model wraps the editor in the generic stored-registry workflow: it reads the reviewed
 * request through TryGetReviewedRequest, passes the names of the three inputs and
 * HasReviewedRequest to the base, and supplies a descriptor with the setting id, a confirmation
 * step, summary text, execution options and status messages.
 */
using System;
using System.Threading.Tasks;
using Molds.Application.Networking;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using System.Globalization;

namespace Molds.Desktop.ViewModels;

public sealed class SmbClientCacheRequestEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Validation preview of the current inputs, rebuilt after every real edit; the three error
        /// texts and whether ReviewCommand can run are read from it.
        /// </summary>
        private SmbClientStoredCacheRequestPreview _validation;
        /// <summary>
        /// Snapshot taken by Review; it is null until a review succeeds and becomes null again
        /// after any edit.
        /// </summary>
        private SmbClientStoredCacheRequestPreview? _reviewed;
        private string _fileInfo = string.Empty;
        private string _directory = string.Empty;
        private string _fileNotFound = string.Empty;
        public SmbClientCacheRequestEditorViewModel()
        {
            // Validating three empty strings up front gives the error properties and CanExecute a
            // preview to read before any input arrives.
            _validation = SmbClientStoredCacheRequestFactory.Create(string.Empty, string.Empty, string.Empty);
            // Review can run only while the preview of the current inputs is valid.
            ReviewCommand = new RelayCommand(_ => Review(), _ => _validation.IsValid);
        }
        public RelayCommand ReviewCommand { get; }
        /// <summary>
        /// Null becomes empty. Invalidate runs only when SetProperty reports a real change, so
        /// assigning the same text keeps an existing review.
        /// </summary>
        public string FileInfoInput { get => _fileInfo; set { if (SetProperty(ref _fileInfo, value ?? string.Empty)) Invalidate(); } }
        public string DirectoryInput { get => _directory; set { if (SetProperty(ref _directory, value ?? string.Empty)) Invalidate(); } }
        public string FileNotFoundInput { get => _fileNotFound; set { if (SetProperty(ref _fileNotFound, value ?? string.Empty)) Invalidate(); } }
        public string FileInfoError => _validation.FileInfoError ?? string.Empty;
        public string DirectoryError => _validation.DirectoryError ?? string.Empty;
        public string FileNotFoundError => _validation.FileNotFoundError ?? string.Empty;
        public bool HasReviewedRequest => _reviewed?.IsValid == true;
        public bool CanApply => false;
        public string RequestSummary => _reviewed?.RequestedValuesSummary ?? "No request reviewed. Enter all three values explicitly.";
        public string AvailabilitySummary => "SMB changes are unavailable until native configuration and recovery checks are qualified. " +
                                             "This review does not read or change system settings.";
        /// <summary>
        /// Returns true only when a reviewed preview exists, its Request is not null and it is
        /// valid. Otherwise callers must ignore request, which may be null despite the
        /// null-forgiving operator.
        /// </summary>
        public bool TryGetReviewedRequest(out SmbClientStoredCacheRequest request)
        {
            request = _reviewed?.Request!;
            return request is not null && HasReviewedRequest;
        }
        /// <summary>
        /// Clearing the review before revalidating ensures that values reviewed earlier never
        /// outlive a change to any input.
        /// </summary>
        private void Invalidate()
        {
            _reviewed = null;
            _validation = SmbClientStoredCacheRequestFactory.Create(_fileInfo, _directory, _fileNotFound);
            NotifyReview();
        }
        private void Review()
        {
            // Checks validity again in case the command runs without its CanExecute check. When
            // the preview is invalid, any earlier review is cleared and listeners are still
            // notified.
            if (!_validation.IsValid) { _reviewed = null; NotifyReview(); return; }
            // The stored object is the same preview just validated, so the reviewed values are
            // exactly the inputs at this moment.
            _reviewed = _validation;
            NotifyReview();
        }
        /// <summary>
        /// Raises change for every property derived from the two previews, then makes the command
        /// re-query CanExecute so bound buttons enable or disable.
        /// </summary>
        private void NotifyReview()
        {
            OnPropertyChanged(nameof(FileInfoError));
            OnPropertyChanged(nameof(DirectoryError));
            OnPropertyChanged(nameof(FileNotFoundError));
            OnPropertyChanged(nameof(HasReviewedRequest));
            OnPropertyChanged(nameof(RequestSummary));
            ReviewCommand.RaiseCanExecuteChanged();
        }
    }
    public sealed partial class SmbClientCacheWorkflowViewModel : StoredRegistryConfigurationWorkflowViewModel<SmbClientStoredCacheRequest, ISmbClientStoredCacheConfigurationParticipant>
    {
        /// <summary>
        /// Gives the base null whenever the editor has no valid reviewed request, so the workflow
        /// sees no request until Review succeeds.
        /// </summary>
        private static SmbClientStoredCacheRequest? Read(SmbClientCacheRequestEditorViewModel editor)
            => editor.TryGetReviewedRequest(out var request) ? request : null;
        /// <summary>
        /// Builds the workflow with the same descriptor and watched properties, but passes null for
        /// operations.
        /// </summary>
        public SmbClientCacheWorkflowViewModel(SmbClientCacheRequestEditorViewModel editor)
            : base(editor ?? throw new ArgumentNullException(nameof(editor)),
                () => Read(editor),
                [
                    nameof(SmbClientCacheRequestEditorViewModel.FileInfoInput),
                    nameof(SmbClientCacheRequestEditorViewModel.DirectoryInput),
                    nameof(SmbClientCacheRequestEditorViewModel.FileNotFoundInput),
                    nameof(SmbClientCacheRequestEditorViewModel.HasReviewedRequest)
                ],
                descriptor: Descriptor(),
                operations: null)
        {
            Editor = editor;
        }
        /// <summary>
        /// Builds the workflow with operations made from the transaction service, participant
        /// factory, profile and qualification callbacks. The start and history callbacks may be
        /// null.
        /// </summary>
        public SmbClientCacheWorkflowViewModel(
            SmbClientCacheRequestEditorViewModel editor,
            ISmbClientStoredCacheTransactions transactions,
            Func<SmbClientStoredCacheRequest, ISmbClientStoredCacheConfigurationParticipant> factory,
            Func<SystemProfile> cachedProfile,
            Func<string> nativeQualificationReason,
            Func<bool>? canApplyStart,
            Func<bool>? canRestoreStart,
            Func<Task>? refreshHistory)
            : base(editor ?? throw new ArgumentNullException(nameof(editor)),
                () => Read(editor),
                [
                    nameof(SmbClientCacheRequestEditorViewModel.FileInfoInput),
                    nameof(SmbClientCacheRequestEditorViewModel.DirectoryInput),
                    nameof(SmbClientCacheRequestEditorViewModel.FileNotFoundInput),
                    nameof(SmbClientCacheRequestEditorViewModel.HasReviewedRequest)
                ],
                descriptor: Descriptor(),
                operations: Operations(transactions, factory, cachedProfile, nativeQualificationReason,
                    canApplyStart, canRestoreStart, refreshHistory))
        {
            Editor = editor;
        }
        public SmbClientCacheRequestEditorViewModel Editor { get; }

        /// <summary>
        /// The descriptor passes, in order, the setting id, the text shown while native
        /// qualification is missing, a confirm step, a summary builder, an options builder and the
        /// status messages.
        /// </summary>
        private static StoredRegistryWorkflowDescriptor<SmbClientStoredCacheRequest> Descriptor()
            => new(
                "network.smb-client-stored-cache-capacity",
                "SMB stored cache configuration requires target-Windows context, exact mutation/recovery and activation qualification. No value will be changed.",
                request =>
                {
                    // Confirmation copies the three values into a new request and calls Validate
                    // on that copy, so the editor's object is not what gets returned.
                    var confirmed = new SmbClientStoredCacheRequest(
                        request.FileInfoCacheEntriesMax,
                        request.DirectoryCacheEntriesMax,
                        request.FileNotFoundCacheEntriesMax);
                    confirmed.Validate();
                    return confirmed;
                },
                request => string.Create(CultureInfo.InvariantCulture,
                    $"Confirmed requested stored values: FileInfoCacheEntriesMax={request.FileInfoCacheEntriesMax}; " +
                    $"DirectoryCacheEntriesMax={request.DirectoryCacheEntriesMax}; FileNotFoundCacheEntriesMax={request.FileNotFoundCacheEntriesMax}. " +
                    $"These are not observed current values."),
                (request, advanced, stored, effects) => new ExecutionOptions
                {
                    Mode = ExecutionMode.Apply,
                    AdvancedConsent = advanced,
                    SmbClientStoredCacheConfirmation = new SmbClientStoredCacheRequestConfirmation(
                        request, "smb-stored-cache-capacity-confirmation-v1", stored, effects)
                },
                new StoredRegistryWorkflowText
                {
                    ApplyAvailabilityChanged = "Availability changed before the SMB handoff. No new transaction result is claimed.",
                    ApplyUnknown = "The SMB transaction outcome is unconfirmed. Review saved history before another request. No operation was replayed.",
                    ApplyNotEntered = "The SMB request was not handed to the transaction coordinator. No workflow result is claimed.",
                    NoApplyConfirmed = "No SMB transaction outcome was confirmed. Review saved history before another request.",
                    InvalidApplyReport = "The transaction result does not establish the selected SMB outcome. Recovery review is required.",
                    NoChanges = "Core reported no configuration change. This does not claim a new Apply, Restore ownership or active cache behavior.",
                    ApplySucceeded = "Requested stored SMB values were applied and verified, and the transaction is saved. " +
                                              "Active cache behavior and performance effects remain unverified.",
                    ApplyUnsuccessful = "Core did not report a successful Apply. No changed or active cache state is claimed.",
                    RestoreSucceeded = "Core verified the saved stored originals and the Restore receipt is saved. Active caches, handles and sessions are outside this recovery.",
                    Initial = "No SMB workflow has been run. Requested values are not observed or applied configuration.",
                    Qualified = "Only stored configuration is requested. Active cache behavior, sessions, handles and performance effects remain unverified.",
                    RestoreReviewed = "Restore only the saved FileInfoCacheEntriesMax, DirectoryCacheEntriesMax and FileNotFoundCacheEntriesMax values. " +
                                              "Core revalidates their exact originals before Restore. Active caches, handles and sessions are outside this recovery.",
                    RestoreUnreviewed = "Select a saved SMB transaction to review its three-value stored configuration recovery scope."
                });

        /// <summary>
        /// NotEntered and OutcomeAcquired map to their generic namesakes. Every other value,
        /// including any undefined enum value, is treated as CompletionUnknown.
        /// </summary>
        private static StoredRegistryWorkflowEntryState Entry(SmbClientStoredCacheEntryState state)
            => state switch
            {
                SmbClientStoredCacheEntryState.NotEntered => StoredRegistryWorkflowEntryState.NotEntered,
                SmbClientStoredCacheEntryState.OutcomeAcquired => StoredRegistryWorkflowEntryState.OutcomeAcquired,
                _ => StoredRegistryWorkflowEntryState.CompletionUnknown
            };
    }
