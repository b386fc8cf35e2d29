using System.IO;
using System.Text.Json;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Input;

internal sealed class MouseAccelerationMutationStore
{
    private readonly MouseAccelerationNativeStateReader _reader;
    private readonly Action<MouseAccelerationState> _setLogical;
    private readonly Action<CurrentUserRegistryPreferenceContext, string, RegistryValueSnapshot> _writePersistent;
    private readonly string _transport;

    private MouseAccelerationMutationStore(
        MouseAccelerationNativeStateReader reader,
        Action<MouseAccelerationState> setLogical,
        Action<CurrentUserRegistryPreferenceContext, string, RegistryValueSnapshot> writePersistent,
        string transport)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _setLogical = setLogical ?? throw new ArgumentNullException(nameof(setLogical));
        _writePersistent = writePersistent ?? throw new ArgumentNullException(nameof(writePersistent));
        _transport = transport;
    }

    /// <summary>
    /// Test-facing constructor: the transport tag is fixed to "Synthetic", so only frames marked
    /// the same way pass Read.
    /// </summary>
    internal MouseAccelerationMutationStore(
        MouseAccelerationNativeStateReader reader,
        Action<MouseAccelerationState> setLogical,
        Action<CurrentUserRegistryPreferenceContext, string, RegistryValueSnapshot> writePersistent)
        : this(reader, setLogical, writePersistent, "Synthetic")
    {
    }

    internal static MouseAccelerationMutationStore CreateNative()
        => new(MouseAccelerationNativeStateReader.CreateNative(),
            MouseAccelerationStore.SetLogicalOnly,
            WriteNative,
            "Native");

    internal MouseAccelerationNativeState Read(CancellationToken token)
    {
        var frame = _reader.ReadFrame(token);
        // A frame taken through a different transport than this store writes with is rejected
        // before it can authorise a write.
        if (frame.Context.Transport != _transport)
            throw new InvalidDataException("The acquired mouse frame differs from its actual write transport.");
        return frame;
    }

    internal void Write(
        string id,
        MouseAccelerationNativeState expected,
        MouseAccelerationState logical,
        RegistryValueSnapshot persistent,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (id is not "Logical" and not "MouseSpeed" and not "MouseThreshold1" and not "MouseThreshold2")
            throw new InvalidDataException("The mouse resource is outside its fixed selection.");
        // Re-reads the live frame so the check below compares current state against the caller's
        // captured frame, not a cached copy.
        var native = Read(token);
        // An acquired frame is satisfied only by context, caller, logical value and preference tuple.
        if (native.Context != expected.Context || native.Caller != expected.Caller ||
            native.Logical != expected.Logical ||
            JsonSerializer.Serialize(native.Persistent) != JsonSerializer.Serialize(expected.Persistent))
            throw new InvalidDataException("The acquired mouse state or caller changed immediately before dispatch; no setter entered.");
        // Checked again after the comparison so a cancellation during the re-read stops before any
        // setter runs.
        token.ThrowIfCancellationRequested();
        // Persistent writes use the freshly read context, which the comparison above has just
        // proved equal to the expected one.
        if (id == "Logical") _setLogical(logical); else _writePersistent(native.Context, id, persistent);
    }

    private static void WriteNative(
        CurrentUserRegistryPreferenceContext expected,
        string name,
        RegistryValueSnapshot snapshot)
    {
        // The account, session and view are acquired again here and once more after the write, so
        // a change on either side of the Registry work is reported.
        if (CurrentUserRegistryPreferenceContext.AcquireNative() != expected)
            throw new InvalidDataException("The selected mouse account/session/view changed before Registry dispatch.");
        using var users = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, expected.View);
        using var userHive = users.OpenSubKey(expected.InteractiveSid, true)
            ?? throw new InvalidDataException("The acquired mouse user hive is not available.");
        // The key is created only when the snapshot says the value existed; otherwise an absent
        // key is left absent.
        using var key = snapshot.Existed
            ? userHive.CreateSubKey(@"Control Panel\Mouse", true)
            : userHive.OpenSubKey(@"Control Panel\Mouse", true);
        // A null key is only possible when the value did not exist, and then nothing needs
        // restoring.
        if (key is not null)
        {
            ExactRegistryValueStore.Restore(key, name, snapshot);
            key.Flush();
        }
        else if (snapshot.Existed)
        {
            throw new InvalidDataException("The selected mouse preference key could not be opened.");
        }
        if (CurrentUserRegistryPreferenceContext.AcquireNative() != expected)
            throw new InvalidDataException("The selected mouse account/session/view changed during Registry dispatch.");
    }
}
