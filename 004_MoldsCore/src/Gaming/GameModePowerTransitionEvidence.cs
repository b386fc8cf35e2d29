/*
 * Records one write to a temporary scheme that was cloned from an original scheme, and checks
 * whether a sequence of such records is believable. Validate checks one record: its identity, its
 * time ordering, the value shape for its kind, and which outcome fields its stage allows.
 * ValidateChain checks an ordered list against the creation evidence and the prepared targets. It
 * carries the expected content hash and the earliest start time from each row to the next.
 * SameIntent compares two valid records and ignores their outcome fields.
 */
using System.Buffers.Binary;

namespace Molds.Core.Gaming;

/// <summary>Durable cross-boundary truth of one selected Power write without granting ownership or deletion rights.</summary>
public sealed record GameModePowerTransitionEvidence
{
    /// <summary>
    /// This bound applies twice: Sequence must lie in 1..64, and ValidateChain rejects lists longer
    /// than 64.
    /// </summary>
    public const int MaximumTransitions = 64;
    /// <summary>
    /// This caps the decoded value size, and Bytes derives its Base64 length limit from it: (131072
    /// + 2) / 3 * 4 = 174764 characters.
    /// </summary>
    public const int MaximumValueBytes = 128 * 1024;
    public int Version { get; init; } = 1;
    public required Guid CreationAttemptId { get; init; }
    public required Guid OriginalSchemeGuid { get; init; }
    public required Guid TemporarySchemeGuid { get; init; }
    public required int Sequence { get; init; }
    public required GameModePowerTransitionKind Kind { get; init; }
    public required GameModePowerTransitionStage Stage { get; init; }
    public Guid? SubgroupGuid { get; init; }
    public Guid? SettingGuid { get; init; }
    public uint? OriginalValueType { get; init; }
    public required string OriginalValueBytesBase64 { get; init; }
    public uint? IntendedValueType { get; init; }
    public required string IntendedValueBytesBase64 { get; init; }
    public required string BeforeContentSha256 { get; init; }
    public required string IntendedContentSha256 { get; init; }
    public required DateTimeOffset BeforeStartedUtc { get; init; }
    public required DateTimeOffset BeforeEndedUtc { get; init; }
    public required DateTimeOffset PreparedUtc { get; init; }
    public bool? CallbackReturnedNormally { get; init; }
    public string? ReportedExceptionType { get; init; }
    public int? ReportedWin32Error { get; init; }
    public string? ObservationFailureType { get; init; }
    public int? ObservationWin32Error { get; init; }
    public string? ObservedContentSha256 { get; init; }
    public DateTimeOffset? ReadbackStartedUtc { get; init; }
    public DateTimeOffset? ReadbackEndedUtc { get; init; }
    /// <summary>
    /// This is fixed at false for every instance, whatever the stage or outcome.
    /// </summary>
    public bool AuthorizesDeletion => false;
    public override string ToString() => "Selected power transition evidence (not native ownership authority)";

    public void Validate()
    {
        // The times must be ordered BeforeStartedUtc <= BeforeEndedUtc <= PreparedUtc, and
        // BeforeStartedUtc cannot be default.
        if (Version != 1 || CreationAttemptId == Guid.Empty || OriginalSchemeGuid == Guid.Empty || TemporarySchemeGuid == Guid.Empty || OriginalSchemeGuid == TemporarySchemeGuid || Sequence is < 1 or > MaximumTransitions || !Enum.IsDefined(Kind) || !Enum.IsDefined(Stage) || !Hash(BeforeContentSha256) || !Hash(IntendedContentSha256) || BeforeStartedUtc == default || BeforeEndedUtc < BeforeStartedUtc || PreparedUtc < BeforeEndedUtc) throw new InvalidDataException("The selected power transition identity or interval is incomplete.");
        // Both values are decoded for every kind, so even a friendly-name row must carry bounded,
        // canonical Base64.
        var orig = Bytes(OriginalValueBytesBase64);
        var next = Bytes(IntendedValueBytesBase64);
        // A friendly-name row must leave subgroup, setting and both value types null. Every other
        // kind needs non-empty GUIDs, value type 4 on both sides and exactly four bytes on both
        // sides.
        if (Kind == GameModePowerTransitionKind.FriendlyName) { if (SubgroupGuid is not null || SettingGuid is not null || OriginalValueType is not null || IntendedValueType is not null) throw new InvalidDataException("A friendly-name transition cannot claim an AC index or Registry type."); }
        else if (SubgroupGuid is null || SubgroupGuid == Guid.Empty || SettingGuid is null || SettingGuid == Guid.Empty || OriginalValueType != 4 || IntendedValueType != 4 || orig.Length != 4 || next.Length != 4) throw new InvalidDataException("The selected AC original and intended value must be exact DWORD bytes.");
        // Type names are optional. A Win32 error code, however, is only accepted when the matching
        // type name is present.
        if (!TypeName(ReportedExceptionType) || !TypeName(ObservationFailureType) || ReportedWin32Error is not null && ReportedExceptionType is null || ObservationWin32Error is not null && ObservationFailureType is null) throw new InvalidDataException("Power error identity is malformed.");
        // An armed row may carry no outcome at all. A not-entered row must name an observation
        // failure but may claim no callback result and no readback.
        if (Stage == GameModePowerTransitionStage.DispatchArmed) { if (CallbackReturnedNormally is not null || ReportedExceptionType is not null || ObservationFailureType is not null || ObservedContentSha256 is not null || ReadbackStartedUtc is not null || ReadbackEndedUtc is not null) throw new InvalidDataException("An armed power transition is not a reported operation or readback."); }
        else if (Stage == GameModePowerTransitionStage.DispatchNotEntered) { if (CallbackReturnedNormally is not null || ReportedExceptionType is not null || ObservationFailureType is null || ObservedContentSha256 is not null || ReadbackStartedUtc is not null || ReadbackEndedUtc is not null) throw new InvalidDataException("A known unentered dispatch cannot claim an operation result."); }
        else
        {
            // Exactly one of these must hold: true with no reported exception, or false with one.
            // True plus an exception is rejected, and so is false with none.
            if (CallbackReturnedNormally is not { } normal || normal == (ReportedExceptionType is not null)) throw new InvalidDataException("Callback return and reported failure are separate required facts.");
            if (ObservedContentSha256 is { } observed)
            {
                // The readback interval must begin at or after PreparedUtc and must not end before
                // it starts.
                if (!Hash(observed) || ReadbackStartedUtc is not { } read || ReadbackEndedUtc is not { } ready || read < PreparedUtc || ready < read) throw new InvalidDataException("Power readback identity or interval is incomplete.");
            }
            else if (ReadbackStartedUtc is not null || ReadbackEndedUtc is not null) throw new InvalidDataException("Readback times cannot imply unacquired content.");
            // ReadbackObserved needs no observation failure and a hash equal to the intended one.
            // The only exception is a callback that returned abnormally and left the content equal
            // to the before hash. Any other stage must name its observation failure.
            if (Stage == GameModePowerTransitionStage.ReadbackObserved) { if (!(ObservationFailureType is null && ObservedContentSha256 is not null && (ObservedContentSha256 == IntendedContentSha256 || (CallbackReturnedNormally == false && ObservedContentSha256 == BeforeContentSha256)))) throw new InvalidDataException("The readback is neither the requested transition nor an unchanged failed operation."); }
            else if (ObservationFailureType is null) throw new InvalidDataException("Unresolved readback requires its actual failure identity.");
        }
    }
    /// <summary>
    /// Both records are validated first, so an invalid record throws InvalidDataException instead
    /// of returning false.
    /// </summary>
    public bool SameIntent(GameModePowerTransitionEvidence other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Validate();
        other.Validate();
        return Intent() == other.Intent();
    }

    /// <summary>
    /// This copy resets the stage to armed and clears every outcome and readback field. Record
    /// value equality then compares only identity, target, values, hashes and the before and
    /// prepared times.
    /// </summary>
    GameModePowerTransitionEvidence Intent() => this with { Stage = GameModePowerTransitionStage.DispatchArmed, CallbackReturnedNormally = null, ReportedExceptionType = null, ReportedWin32Error = null, ObservationFailureType = null, ObservationWin32Error = null, ObservedContentSha256 = null, ReadbackStartedUtc = null, ReadbackEndedUtc = null };
    internal static GameModePowerTransitionEvidence[] ValidateChain(GameModePowerCreationEvidence? creation, IReadOnlyList<GameModePowerTransitionEvidence> values, IReadOnlyList<GameModePowerSettingTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(targets);
        // Taking one more than the cap detects an oversized list. It also catches a Count that
        // disagrees with what enumeration actually yields.
        var rows = values.Take(MaximumTransitions + 1).ToArray();
        if (rows.Length != values.Count || rows.Length > MaximumTransitions) throw new InvalidDataException("Power transition enumeration exceeds its complete bound.");
        if (rows.Length == 0) return rows;
        // An empty list needs no creation evidence. Any edit requires creation at the
        // DuplicateReturnedAndPublicContentMatched stage.
        if (creation is null || creation.Stage != GameModePowerCreationStage.DuplicateReturnedAndPublicContentMatched) throw new InvalidDataException("Power edits require the acquired initial clone evidence.");
        // The first row must start from the clone's expected hash and no earlier than the clone's
        // end time.
        creation.Validate(); var before = creation.ExpectedCloneContentSha256; var start = creation.CloneEndedUtc!.Value;
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i] ?? throw new InvalidDataException("Power transition is missing."); row.Validate();
            // Sequence must equal its index plus one, and the row must name the creation's attempt
            // and schemes. Every row except the last must be ReadbackObserved, so an unresolved
            // row can only end the chain.
            if (row.Sequence != i + 1 || row.CreationAttemptId != creation.AttemptId || row.OriginalSchemeGuid != creation.OriginalSchemeGuid || row.TemporarySchemeGuid != creation.TemporarySchemeGuid || row.BeforeContentSha256 != before || row.BeforeStartedUtc < start || (i > 0 && rows[i - 1].Stage != GameModePowerTransitionStage.ReadbackObserved)) throw new InvalidDataException("Power transitions cannot be reordered,rebound or chained after unknown state.");
            // Because this is only allowed at index 0, a chain holds at most one friendly-name
            // row.
            if (row.Kind == GameModePowerTransitionKind.FriendlyName) { if (i != 0) throw new InvalidDataException("The single friendly-name operation must precede AC edits."); }
            else
            {
                // The row's subgroup and setting must match one prepared target.
                var target = targets.SingleOrDefault(t => t.SubgroupGuid == row.SubgroupGuid && t.SettingGuid == row.SettingGuid) ?? throw new InvalidDataException("The power transition is outside the prepared selection.");
                // The four intended bytes are read little-endian; for example, Base64 "AQAAAA=="
                // decodes to 01 00 00 00, which is 1.
                var next = BinaryPrimitives.ReadUInt32LittleEndian(Bytes(row.IntendedValueBytesBase64));
                if (row.Kind == GameModePowerTransitionKind.AcWrite && next != target.AcValue) throw new InvalidDataException("The AC intention differs from the prepared target.");
                // A restore must write back exactly the original type and bytes captured by an
                // earlier observed AcWrite to the same setting.
                if (row.Kind == GameModePowerTransitionKind.AcRestore && !rows.Take(i).Any(old => old.Kind == GameModePowerTransitionKind.AcWrite && old.Stage == GameModePowerTransitionStage.ReadbackObserved && old.SubgroupGuid == row.SubgroupGuid && old.SettingGuid == row.SettingGuid && old.OriginalValueType == row.IntendedValueType && old.OriginalValueBytesBase64 == row.IntendedValueBytesBase64)) throw new InvalidDataException("AC recovery requires the original acquired by its prior selected write.");
            }
            // A row with a readback passes its observed hash to the next row. The next row's start
            // bound is this readback's end, or the prepared time when there was no readback.
            before = row.ObservedContentSha256 ?? before; start = row.ReadbackEndedUtc ?? row.PreparedUtc;
        }
        return rows;
    }
    /// <summary>
    /// Re-encoding the decoded bytes and comparing the result with the input rejects any
    /// non-canonical Base64 form.
    /// </summary>
    static byte[] Bytes(string? value) { if (value is null || value.Length > (MaximumValueBytes + 2) / 3 * 4) throw new InvalidDataException("Power value bytes are missing or oversized."); byte[] bytes; try { bytes = Convert.FromBase64String(value); } catch (FormatException e) { throw new InvalidDataException("Power value bytes are malformed.", e); } if (bytes.Length > MaximumValueBytes || Convert.ToBase64String(bytes) != value) throw new InvalidDataException("Power value bytes are not bounded canonical material."); return bytes; }
    /// <summary>
    /// The hash must be exactly 64 uppercase hexadecimal characters; lowercase input fails.
    /// </summary>
    static bool Hash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Null passes. Otherwise the name must be 1 to 128 ASCII letters or digits, underscores or
    /// backticks.
    /// </summary>
    static bool TypeName(string? value) => value is null || value is { Length: >= 1 and <= 128 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '`');
}
