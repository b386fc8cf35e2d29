using System.Globalization;
using System.Text.Json.Serialization;

namespace Molds.Core.Power;

/// <summary>
/// One typed BCD element value. Exactly the field of its <see cref="Kind"/> is set: Boolean for a
/// boolean element, Integer for an integer element and Integers for an integer list. The record
/// round-trips through JSON, so a saved original can be read back in a later process.
/// </summary>
public sealed record BcdElementValue(
    BcdElementKind Kind,
    bool? Boolean = null,
    ulong? Integer = null,
    IReadOnlyList<ulong>? Integers = null)
{
    public static BcdElementValue FromBoolean(bool value) => new(BcdElementKind.Boolean, Boolean: value);

    public static BcdElementValue FromInteger(ulong value) => new(BcdElementKind.Integer, Integer: value);

    public static BcdElementValue FromIntegers(params ulong[] values) => new(BcdElementKind.IntegerList, Integers: [.. values]);

    /// <summary>True when only the field of Kind carries a value (a list may be empty).</summary>
    [JsonIgnore]
    public bool IsWellFormed => Kind switch
    {
        BcdElementKind.Boolean => Boolean is not null && Integer is null && Integers is null,
        BcdElementKind.Integer => Integer is not null && Boolean is null && Integers is null,
        BcdElementKind.IntegerList => Integers is not null && Boolean is null && Integer is null,
        _ => false,
    };

    /// <summary>The value as bcdedit shows it: Yes/No, 0x-prefixed hexadecimal, or a spaced list.</summary>
    [JsonIgnore]
    public string Text => !IsWellFormed
        ? "malformed"
        : Kind switch
        {
            BcdElementKind.Boolean => Boolean!.Value ? "Yes" : "No",
            BcdElementKind.Integer => Hex(Integer!.Value),
            _ => Integers!.Count == 0 ? "(empty)" : string.Join(" ", Integers!.Select(Hex)),
        };

    /// <summary>
    /// Compares kind and value; list elements are compared in order. A null or malformed value
    /// never matches.
    /// </summary>
    public bool Matches(BcdElementValue? other) =>
        other is not null && IsWellFormed && other.IsWellFormed && Kind == other.Kind &&
        Boolean == other.Boolean && Integer == other.Integer &&
        (Integers is null ? other.Integers is null : other.Integers is not null && Integers.SequenceEqual(other.Integers));

    private static string Hex(ulong value) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);
}
