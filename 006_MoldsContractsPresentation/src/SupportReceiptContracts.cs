/*
 * Two immutable positional records carry support receipt data, one per change with reported
 * outcomes and saved restore state, one per step with stage, outcome and time.
 */
using System;

namespace Molds.Contracts.Presentation;

/// <summary>
/// Record equality compares all twelve values; SavedRestoreReceiptId may be null.
/// </summary>
public sealed record SupportReceiptChangeContract(
    int Index,
    string StaticActionId,
    string DisplayName,
    string ReportedApplicability,
    string ReportedApplyOutcome,
    string ReportedVerificationOutcome,
    string ReportedRollbackOutcome,
    bool BackupReferenceRecorded,
    string SavedGeneralHistoryState,
    string SavedGeneralRestoreEligibility,
    Guid? SavedRestoreReceiptId,
    string ReportedRestoreStatus);

/// <summary>
/// TimestampUtc keeps whatever offset it is given, since nothing here forces UTC.
/// </summary>
public sealed record SupportReceiptStepContract(
    int Index,
    string StaticActionId,
    string ReportedStage,
    string ReportedOutcome,
    DateTimeOffset TimestampUtc);
