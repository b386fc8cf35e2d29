using System;
using System.Collections.Generic;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// One line of a queried INF section: its directive, optional key hash,
/// field count, decoded fields and AddService flags. Duplicate directive
/// names remain separate by Index.
/// </summary>
public sealed record StoragePortInfSectionLineReport(
    uint Index,
    string Directive,
    string? KeySha256,
    uint? FieldCount,
    IReadOnlyList<StoragePortInfSectionFieldReport> Fields,
    bool? FlagsQuerySucceeded,
    int? AddServiceFlags);

/// <summary>
/// Whole-section query report. It is not driver qualification,
/// installed-state proof, or native truth, and it authorises no mutation.
/// </summary>
public sealed record StoragePortInfSectionQueryReport(
    string Status,
    bool CompleteSectionQuery,
    bool? SectionExists,
    int? InitialLineCount,
    int? FinalLineCount,
    string? SectionSha256,
    int QueryCallCount,
    IReadOnlyList<StoragePortInfSectionLineReport> Lines,
    IReadOnlyList<StoragePortInfSectionQueryStep> Steps,
    IReadOnlyList<StoragePortInfSectionQueryIssue> Issues)
{
    /// <summary>
    /// These flags are constant false whatever Status or Lines hold, so a complete, successful
    /// query still never counts as native qualification or permission to change the driver.
    /// </summary>
    public bool NativeQualified => false;
    public bool MutationAuthorized => false;
    public bool MiniportConsumerProven => false;
    public bool EffectiveConfigurationProven => false;

    /// <summary>
    /// Fields are decoded by the SetupAPI expanded view, not a lossless
    /// parser. Do not use this record as authorisation to regenerate an
    /// INF from the display fields.
    /// </summary>
    public bool LosslessInfContentsProven => false;
    /// <summary>
    /// Constant true: field text comes from SetupAPI's expanded reading of the section, not the raw
    /// file bytes.
    /// </summary>
    public bool SetupApiExpandedView => true;
    /// <summary>
    /// Constant false: the initial and final line counts come from separate calls, so lines may
    /// differ between them.
    /// </summary>
    public bool Atomic => false;
}
