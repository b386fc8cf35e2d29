/*
 * Captures one Registry value as a typed snapshot, writes a snapshot back, and compares a live
 * value with a snapshot. Snapshots hold only the string, DWORD, QWORD, multi-string, binary and
 * none kinds, with binary data kept as Base64. The round-trip-checked entry points also read the
 * value's native type and bytes through RegQueryValueExW. They accept the typed snapshot only when
 * encoding it the way SetValue writes reproduces those bytes exactly, so a later Restore can bring
 * back what was there. ValidateSnapshot fixes the shape a snapshot must have before it can be
 * encoded.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Registry;

internal static partial class ExactRegistryValueStore
{
    /// <summary>
    /// Largest raw value size, in bytes, that ReadRawValue accepts from its probe and that the
    /// round-trip check accepts for the final bytes.
    /// </summary>
    internal const int RoundTripByteLimit = 131072;
    /// <summary>
    /// Shape of one RegQueryValueExW call: a null buffer asks only for type and required size, and
    /// size goes in as the buffer's capacity and comes back as the bytes needed or written.
    /// </summary>
    internal delegate int RawValueQuery(byte[]? buffer, out uint type, ref uint size);

    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(
        SafeRegistryHandle key,
        string? valueName,
        nint reserved,
        out uint type,
        [Out] byte[]? bytes,
        ref uint size);

    public static RegistryValueSnapshot Capture(RegistryKey key, string valueName)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Empty and whitespace names are rejected here, so the default unnamed value is reached
        // only through CaptureDefaultRoundTripChecked, which calls CaptureSelectedValue directly.
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);

        return CaptureSelectedValue(key, valueName);
    }

    private static RegistryValueSnapshot CaptureSelectedValue(RegistryKey key, string valueName)
    {
        // Existence is tested by name first, case-insensitively as Registry value names are, so a
        // missing value becomes a snapshot with Existed false instead of a kind lookup on a name
        // that is not there.
        var names = key.GetValueNames();
        if (!names.Contains(valueName, StringComparer.OrdinalIgnoreCase))
            return new(false, null, null);

        var kind = key.GetValueKind(valueName);
        // DoNotExpandEnvironmentNames keeps ExpandString text in its stored form, so a restore
        // writes back the unexpanded text.
        var clrValue = key.GetValue(
            valueName,
            null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        // If the value disappears between the name check and GetValue, clrValue is null, no
        // pattern in CaptureValue matches, and NotSupportedException is thrown.
        return new(true, kind, CaptureValue(kind, clrValue!));
    }

    internal static RegistryValueSnapshot CaptureRoundTripChecked(RegistryKey key, string valueName)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(valueName);
        return CaptureRoundTripChecked(
            () => Capture(key, valueName),
            () => ReadRawValue((byte[]? buffer, out uint type, ref uint size) =>
                RegQueryValueExW(key.Handle, valueName, nint.Zero, out type, buffer, ref size)));
    }

    internal static RegistryValueSnapshot CaptureDefaultRoundTripChecked(RegistryKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return CaptureRoundTripChecked(
            () => CaptureSelectedValue(key, string.Empty),
            () => ReadRawValue((byte[]? buffer, out uint type, ref uint size) =>
                RegQueryValueExW(key.Handle, string.Empty, nint.Zero, out type, buffer, ref size)));
    }

    /// <summary>
    /// The typed and raw reads arrive as delegates so both entry points share one check. An absent
    /// snapshot is returned unchanged once shown to carry no kind or value. A present one is
    /// returned only if its setter encoding equals the native bytes.
    /// </summary>
    internal static RegistryValueSnapshot CaptureRoundTripChecked(
        Func<RegistryValueSnapshot> captureTyped,
        Func<(RegistryValueKind Type, byte[] Bytes)> captureRaw)
    {
        ArgumentNullException.ThrowIfNull(captureTyped);
        ArgumentNullException.ThrowIfNull(captureRaw);

        var typed = captureTyped() ?? throw new InvalidDataException("The selected value was not acquired.");
        if (!typed.Existed)
        {
            if (typed.Kind is not null || typed.Value is not null)
                throw new InvalidDataException("The acquired absence is contradictory.");
            return typed;
        }

        // The multi-string array is copied, so the returned snapshot does not share the array held
        // by the typed capture.
        var immutable = typed with
        {
            Value = typed.Value is null
                ? null
                : typed.Value with { MultiStringValue = typed.Value.MultiStringValue?.ToArray() }
        };

        // Encoding runs before the raw read, and its ValidateSnapshot call rejects a malformed
        // snapshot before any native query is made.
        var setterBytes = EncodeSetterRepresentation(immutable);

        (RegistryValueKind Type, byte[] Bytes) raw;
        try
        {
            raw = captureRaw();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new IOException("The selected raw Registry query failed; no complete original was published.", exception);
        }

        // Example: String "ab" encodes to the six bytes 61 00 62 00 00 00. If the Registry holds
        // only the four bytes without a terminator, SequenceEqual fails and the snapshot is
        // refused, because SetValue would write six.
        if (raw.Bytes is null ||
            raw.Bytes.Length > RoundTripByteLimit ||
            raw.Type != immutable.Kind ||
            !raw.Bytes.AsSpan().SequenceEqual(setterBytes))
        {
            throw new InvalidDataException("The selected native type/bytes cannot be reproduced exactly from this typed snapshot.");
        }

        return immutable;
    }

    internal static (RegistryValueKind Type, byte[] Bytes) ReadRawValue(RawValueQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Up to three probe-then-read rounds; a round repeats only when the read reports
        // errorMoreData, meaning the value grew between the probe and the read.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            const int errorMoreData = 234;
            const int successfulErrorCode = 0;
            uint zero = 0;
            // Probe with a null buffer: zero starts at 0 and comes back holding the required byte
            // count, which is checked against the limit and the accepted type codes before
            // anything is allocated.
            var error = query(null, out var probeType, ref zero);
            if (error != successfulErrorCode)
                throw new System.ComponentModel.Win32Exception(error);
            if (zero > RoundTripByteLimit || !IsRoundTripKind(probeType))
                throw new InvalidDataException("The selected raw value exceeds the limit or has an unsupported type.");

            var bytes = new byte[checked((int)zero)];
            var size = zero;
            error = query(bytes, out var readType, ref size);
            if (error == errorMoreData) continue;
            if (error != successfulErrorCode)
                throw new System.ComponentModel.Win32Exception(error);
            // A shorter read is allowed and trimmed below; a larger size or a different type means
            // the value was replaced between the two calls.
            if (size > zero || readType != probeType)
                throw new InvalidDataException("The selected raw metadata changed during acquisition.");
            // Native type 0 is reported as -1, the value of RegistryValueKind.None, and other
            // accepted codes become the same-numbered kind. Only the first size bytes are
            // returned, so a value that shrank after the probe comes back at its read length.
            return ((RegistryValueKind)(readType == 0 ? -1 : (int)readType), bytes.AsSpan(0, checked((int)size)).ToArray());
        }

        throw new InvalidDataException("The selected raw value did not stabilize within the acquisition limit.");
    }

    /// <summary>
    /// Native codes the probe accepts: 0 plus the codes whose same-numbered RegistryValueKind is a
    /// kind EncodeSetterRepresentation handles.
    /// </summary>
    private static bool IsRoundTripKind(uint type) => type is 0 or 1 or 2 or 3 or 4 or 7 or 11;

    /// <summary>
    /// The type and bytes RegistryKey.SetValue writes for a typed snapshot: UTF-16 text with its
    /// terminator, little-endian DWORD and QWORD, terminated strings plus a final terminator for a
    /// multi-string, and the raw bytes of binary and none values.
    /// </summary>
    internal static byte[] EncodeSetterRepresentation(RegistryValueSnapshot snapshot)
    {
        ValidateSnapshot(snapshot);
        if (!snapshot.Existed)
            throw new InvalidDataException("An absent value has no setter representation.");

        var value = snapshot.Value!;
        // Example: DWordValue 1 gives 01 00 00 00, and multi-string ["a","b"] encodes a\0b\0\0,
        // ten bytes.
        return snapshot.Kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString
                => System.Text.Encoding.Unicode.GetBytes(value.StringValue + "\0"),
            RegistryValueKind.DWord => BitConverter.GetBytes(value.DWordValue!.Value),
            RegistryValueKind.QWord => BitConverter.GetBytes(value.QWordValue!.Value),
            RegistryValueKind.MultiString
                => System.Text.Encoding.Unicode.GetBytes(string.Concat(value.MultiStringValue!.Select(item => item + "\0")) + "\0"),
            RegistryValueKind.Binary or RegistryValueKind.None => Convert.FromBase64String(value.BinaryBase64!),
            _ => throw new NotSupportedException($"Registry value kind '{snapshot.Kind}' has no setter representation."),
        };
    }

    /// <summary>
    /// An absent value carries neither kind nor data; a present one carries a supported kind and
    /// its data in exactly the one field that kind uses.
    /// </summary>
    internal static void ValidateSnapshot(RegistryValueSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!snapshot.Existed)
        {
            if (snapshot.Kind is not null || snapshot.Value is not null)
                throw new InvalidDataException("An absent Registry value has contradictory material.");
            return;
        }

        var value = snapshot.Value ?? throw new InvalidDataException("A present Registry value has no material.");
        // Counts filled fields, which together with the kind check must come to exactly one. A
        // DWord snapshot with DWordValue 5 and a stray StringValue counts 2 and is rejected;
        // multi-string entries must also all be non-null.
        var populated = (value.StringValue is not null ? 1 : 0) + (value.DWordValue is not null ? 1 : 0) +
            (value.QWordValue is not null ? 1 : 0) + (value.MultiStringValue is not null ? 1 : 0) + (value.BinaryBase64 is not null ? 1 : 0);
        var matches = snapshot.Kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => value.StringValue is not null,
            RegistryValueKind.DWord => value.DWordValue is not null,
            RegistryValueKind.QWord => value.QWordValue is not null,
            RegistryValueKind.MultiString => value.MultiStringValue is not null && !value.MultiStringValue.Contains(null),
            RegistryValueKind.Binary or RegistryValueKind.None => value.BinaryBase64 is not null,
            _ => false,
        };
        if (!matches || populated != 1)
            throw new InvalidDataException("A present Registry value has ambiguous or unsupported material.");
    }

    /// <summary>
    /// Unlike Capture, no Registry read happens here and nothing is compared with native bytes.
    /// </summary>
    public static RegistryValueSnapshot CreateExistingSnapshot(RegistryValueKind kind, object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new RegistryValueSnapshot(true, kind, CaptureValue(kind, value));
    }

    public static void Restore(RegistryKey key, string valueName, RegistryValueSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(snapshot);

        // An absent snapshot is restored by deleting the value, and a value that is already gone
        // is not an error.
        if (!snapshot.Existed)
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
            return;
        }

        if (snapshot.Kind is null || snapshot.Value is null)
            throw new InvalidDataException($"The Registry snapshot for '{valueName}' is incomplete.");

        var clrValue = RestoreValue(snapshot.Kind.Value, snapshot.Value);
        key.SetValue(valueName, clrValue, snapshot.Kind.Value);
    }

    public static bool Matches(RegistryKey key, string valueName, RegistryValueSnapshot expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Re-captures the live value and compares field by field, ordinally for text, so a change
        // only in letter case counts as different.
        var actual = Capture(key, valueName);
        return actual.Existed == expected.Existed &&
               actual.Kind == expected.Kind &&
               CapturedValuesEqual(actual.Value, expected.Value);
    }

    /// <summary>
    /// The CLR runtime type must fit the kind: string for the two string kinds, int for DWord, long
    /// for QWord, string[] for MultiString, and byte[] for Binary or None. Any other pairing throws
    /// NotSupportedException.
    /// </summary>
    private static RegistryCapturedValue CaptureValue(RegistryValueKind kind, object value)
    {
        return kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString when value is string text
                => new(text, null, null, null, null),
            RegistryValueKind.DWord when value is int dword
                => new(null, dword, null, null, null),
            RegistryValueKind.QWord when value is long qword
                => new(null, null, qword, null, null),
            RegistryValueKind.MultiString when value is string[] strings
                => new(null, null, null, strings, null),
            RegistryValueKind.None or RegistryValueKind.Binary when value is byte[] bytes
                => new(null, null, null, null, Convert.ToBase64String(bytes)),
            _ => throw new NotSupportedException($"Registry value kind '{kind}' is not supported by exact-state backup.")
        };
    }

    private static object RestoreValue(RegistryValueKind kind, RegistryCapturedValue value)
    {
        return kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => value.StringValue
                ?? throw new InvalidDataException("The string snapshot is missing."),
            RegistryValueKind.DWord => value.DWordValue
                ?? throw new InvalidDataException("The DWORD snapshot is missing."),
            RegistryValueKind.QWord => value.QWordValue
                ?? throw new InvalidDataException("The QWORD snapshot is missing."),
            RegistryValueKind.MultiString => value.MultiStringValue
                ?? throw new InvalidDataException("The multi-string snapshot is missing."),
            RegistryValueKind.None or RegistryValueKind.Binary => Convert.FromBase64String(value.BinaryBase64
                ?? throw new InvalidDataException("The binary snapshot is missing.")),
            _ => throw new NotSupportedException($"Registry value kind '{kind}' is not supported by exact-state restore.")
        };
    }

    private static bool CapturedValuesEqual(RegistryCapturedValue? left, RegistryCapturedValue? right)
    {
        // The reference check covers both sides being null, and one null side is unequal.
        // Multi-string arrays compare element by element, not by reference.
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null) return false;

        return string.Equals(left.StringValue, right.StringValue, StringComparison.Ordinal) &&
               left.DWordValue == right.DWordValue &&
               left.QWordValue == right.QWordValue &&
               string.Equals(left.BinaryBase64, right.BinaryBase64, StringComparison.Ordinal) &&
               ((left.MultiStringValue is null && right.MultiStringValue is null) ||
                   (left.MultiStringValue is not null && right.MultiStringValue is not null &&
                    left.MultiStringValue.SequenceEqual(right.MultiStringValue, StringComparer.Ordinal)));
    }
}
