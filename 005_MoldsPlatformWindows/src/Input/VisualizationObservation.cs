/*
 * Holds one native read of a visualization setting and derives interpreted views from it only when
 * the read fully succeeded as a UInt32 with no error fields set. Contact readings with raw values
 * 0 to 2 map onto a mode; gesture readings split into the low five bits and the remaining bits.
 */
namespace Molds.Platform.Windows.Input;

public sealed record VisualizationObservation
{
    public required VisualizationParameter Parameter { get; init; }
    public required VisualizationReadStatus Status { get; init; }
    public bool? NativeCallSucceeded { get; init; }
    public uint? RawBits { get; init; }
    public string NativeType { get; init; } = "UInt32";
    public int? ErrorCode { get; init; }
    public string? ErrorKind { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset EndedUtc { get; init; }
    public double ElapsedMilliseconds { get; init; }

    internal bool RawAcquired =>
        Status == VisualizationReadStatus.Acquired &&
        NativeCallSucceeded == true && RawBits is not null && NativeType == "UInt32" &&
        ErrorCode is null && ErrorKind is null;
    /// <summary>
    /// The cast happens only after RawBits &lt;= 2 holds; a null RawBits makes that comparison
    /// false.
    /// </summary>
    public ContactVisualizationMode? ContactMode =>
        RawAcquired && Parameter == VisualizationParameter.Contact && RawBits <= 2
            ? (ContactVisualizationMode)RawBits!.Value
            : null;
    public uint? KnownGestureBits =>
        !RawAcquired || Parameter != VisualizationParameter.Gesture
            ? null
            : RawBits is { } value
                ? value & 0x1Fu
                : null;
    public uint? UninterpretedGestureBits =>
        !RawAcquired || Parameter != VisualizationParameter.Gesture
            ? null
            : RawBits is null ? null : RawBits.Value & ~0x1Fu;
    /// <summary>
    /// A gesture reading counts as understood only when no bits outside the low five are set; a
    /// failed read leaves UninterpretedGestureBits null, which does not match 0.
    /// </summary>
    public bool DomainUnderstood => Parameter == VisualizationParameter.Contact
        ? ContactMode is not null
        : UninterpretedGestureBits is 0;
    /// <summary>
    /// Null when not understood; for example, raw gesture bits 0x20 give null, while 0x01 gives
    /// true.
    /// </summary>
    public bool? SomeFeedbackConfigured => DomainUnderstood
        ? Parameter == VisualizationParameter.Contact ? ContactMode != ContactVisualizationMode.Off : KnownGestureBits != 0
        : null;
}
