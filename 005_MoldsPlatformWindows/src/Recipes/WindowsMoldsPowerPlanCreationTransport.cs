/*
 * Turns a vetted text command for building a power plan into a single native power-management
 * call, after confirming that the execution account, the power-scheme registry namespace and the
 * active plan still match what was captured earlier. Observe reads the account context and the
 * namespace name and folds them into hashed custody strings. RunAsync parses the command against
 * that context, reruns Observe and compares, checks the active plan, then hands the operation to
 * the invoke delegate. PowerPlanCreationOperation.Parse accepts only six verb shapes bound to the
 * captured source and destination plans, and InvokeNative maps each to one powrprof call.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Molds.Core.Execution;
using Molds.Core.Power;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Registry;
using LocalRegistry = Microsoft.Win32.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Native power transport for acquired scheme creation; every weak filesystem input fails closed.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsMoldsPowerPlanCreationTransport(
    Func<Guid> readActive,
    Func<RegistryAccountContextObservation> readAccounts,
    Func<CancellationToken, string> readNamespace,
    Func<PowerPlanCreationOperation, uint> invoke)
    : IMoldsPowerPlanCreationTransport
{
    /// <summary>
    /// ReadNativeNamespace opens this key under HKLM read-only, and its native name becomes the
    /// namespace mixed into every custody hash.
    /// </summary>
    const string SchemesPath =
        @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";

    /// <summary>
    /// Each of the four delegates is checked for null once here, so Observe and RunAsync call them
    /// without further guards.
    /// </summary>
    readonly Func<Guid> _readActive =
        readActive ?? throw new ArgumentNullException(nameof(readActive));

    readonly Func<RegistryAccountContextObservation> _readAccounts =
        readAccounts ?? throw new ArgumentNullException(nameof(readAccounts));

    readonly Func<CancellationToken, string> _readNamespace =
        readNamespace ?? throw new ArgumentNullException(nameof(readNamespace));

    readonly Func<PowerPlanCreationOperation, uint> _invoke =
        invoke ?? throw new ArgumentNullException(nameof(invoke));

    /// <summary>
    /// Wires the real active-plan reader, account reader, namespace reader and P/Invoke dispatch;
    /// the other constructor lets each step be replaced by a delegate.
    /// </summary>
    internal WindowsMoldsPowerPlanCreationTransport()
        : this(
            WindowsPowerPlanReader.ReadActiveSchemeGuid,
            RegistryAccountContextReader.AcquireNative,
            ReadNativeNamespace,
            InvokeNative)
    { }

    /// <summary>Captures account, namespace, and exact active selector custody.</summary>
    public MoldsPowerPlanCreationContext Observe(
        Guid source,
        Guid destination,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Empty or equal identities are rejected before any read, so the source hash and the
        // context always name two distinct, non-empty plans.
        if (source == Guid.Empty
            || destination == Guid.Empty
            || source == destination)
        {
            throw new ArgumentException(
                "Distinct acquired source and destination plans are required.");
        }

        var accounts = _readAccounts()
            ?? throw new InvalidDataException(
                "The execution account was not acquired.");
        // Validate runs before any account value is hashed, so a context it rejects never reaches
        // the custody strings.
        accounts.Validate();
        var @namespace = _readNamespace(token);
        // A blank name, or one with any control character, throws instead of yielding a hash over
        // an unusable namespace.
        if (string.IsNullOrWhiteSpace(@namespace)
            || @namespace.Any(char.IsControl))
        {
            throw new InvalidDataException(
                "The power-scheme namespace name was not acquired.");
        }
        // The namespace is upper-cased, so names differing only in case give the same owner hash;
        // the two hashes below are built from this value, so a change in namespace or domain SID
        // hash changes all three.
        var ownerContext = BoundResourceMutationEvidence.Hash(
            "power-scheme-namespace:" + @namespace.ToUpperInvariant()
            + ":" + accounts.AccountDomainSidSha256);
        // A cancellation that arrives during the reads throws here instead of returning a context.
        token.ThrowIfCancellationRequested();
        return new(
            source,
            destination,
            new PowerSchemeSelectionContext(
                accounts.ExecutionSidSha256,
                accounts.AccountDomainSidSha256,
                BoundResourceMutationEvidence.Hash(
                    "power-active-selection:" + ownerContext)),
            ownerContext,
            BoundResourceMutationEvidence.Hash(
                "power-source:" + ownerContext + ":" + source.ToString("D")));
    }

    /// <summary>Revalidates custody and dispatches one Windows-status-returning native primitive.</summary>
    public ValueTask<(bool Success, string Message)> RunAsync(
        IReadOnlyList<string> command,
        MoldsPowerPlanCreationContext expected,
        Guid expectedActive,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(expected);
        token.ThrowIfCancellationRequested();
        // Parsing comes first, so a command outside the recipe throws before any account, registry
        // or active-plan read.
        var operation = PowerPlanCreationOperation.Parse(command, expected);
        // Observe is rerun on the expected pair and compared with the expected context; any
        // difference in account, namespace or derived hash stops dispatch.
        if (Observe(expected.SourceGuid, expected.DestinationGuid, token)
            != expected)
        {
            throw new InvalidDataException(
                "The acquired power account or namespace changed before dispatch.");
        }
        // The active plan is read last, just before the native call, so a selection change made
        // after Observe is still caught.
        if (_readActive() != expectedActive)
        {
            throw new InvalidDataException(
                "The active power selection changed before dispatch.");
        }
        token.ThrowIfCancellationRequested();
        // A non-zero status is not thrown: it becomes a false result whose message carries the
        // status in invariant digits, for example 5 gives "/delete returned Windows status 5.";
        // the call runs synchronously and the ValueTask is already complete.
        var status = _invoke(operation);
        return ValueTask.FromResult(
            status == 0
                ? (true, operation.Verb + " completed.")
                : (false, operation.Verb + " returned Windows status "
                    + status.ToString(CultureInfo.InvariantCulture) + "."));
    }

    static string ReadNativeNamespace(CancellationToken token)
    {
        using var handle = LocalRegistry.LocalMachine.OpenSubKey(
            SchemesPath,
            writable: false)
            ?? throw new InvalidDataException(
                "The power-scheme namespace is unavailable.");
        var name = NativeRegistryKeyNameReader.Read(handle.Handle, token);
        // Only the start and end of the native name are fixed, so whatever lies between them is
        // accepted as read and hashed.
        if (!name.StartsWith(
                @"\REGISTRY\MACHINE\SYSTEM\",
                StringComparison.OrdinalIgnoreCase)
            || !name.EndsWith(
                @"\Control\Power\User\PowerSchemes",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The opened power-scheme namespace name is incompatible.");
        }
        return name;
    }

    static uint InvokeNative(PowerPlanCreationOperation operation)
    {
        // Encodes UTF-16 with a trailing null and the byte count includes it, so "Fast" becomes 5
        // characters and 10 bytes.
        byte[] Label(string value)
            => Encoding.Unicode.GetBytes(value + "\0");

        var scheme = operation.Scheme;
        switch (operation.Verb)
        {
            case "/duplicatescheme":
                var source = operation.Source;
                // The buffer holds one GUID; destination starts as the same address so the finally
                // block can tell whether the call replaced the pointer.
                var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
                var destination = buffer;
                try
                {
                    // The reserved destination GUID is written into the buffer so the call is
                    // asked to create the copy under that identity.
                    Marshal.StructureToPtr(scheme, buffer, false);
                    var duplicateStatus = PowerDuplicateScheme(
                        0,
                        in source,
                        ref destination);
                    // A success status alone is not enough: the pointer must be non-zero and still
                    // hold the reserved GUID, otherwise this throws.
                    if (duplicateStatus == 0)
                    {
                        if (destination == 0
                            || Marshal.PtrToStructure<Guid>(destination)
                                != scheme)
                        {
                            throw new InvalidDataException(
                                "The duplicated plan did not take the reserved "
                                + "destination identity.");
                        }
                    }
                    return duplicateStatus;
                }
                finally
                {
                    // Memory handed back in place of the buffer is released with LocalFree, while
                    // the buffer allocated here is always released with FreeHGlobal.
                    if (destination != 0 && destination != buffer)
                        LocalFree(destination);
                    Marshal.FreeHGlobal(buffer);
                }
            case "/changename":
                // Parse fills Name and Description only for this verb and only after both pass
                // Label.
                var name = Label(operation.Name!);
                var description = Label(operation.Description!);
                var nameStatus = PowerWriteFriendlyName(
                    0,
                    in scheme,
                    nint.Zero,
                    nint.Zero,
                    name,
                    (uint)name.Length);
                // The description is written only if the name succeeded, and the first non-zero
                // status is the one returned.
                return nameStatus == 0
                    ? PowerWriteDescription(
                        0,
                        in scheme,
                        nint.Zero,
                        nint.Zero,
                        description,
                        (uint)description.Length)
                    : nameStatus;
            case "/setacvalueindex":
                // Subgroup and Setting are fields rather than properties, so they can be passed by
                // in reference to the import.
                return PowerWriteACValueIndex(
                    0,
                    in scheme,
                    in operation.Subgroup,
                    in operation.Setting,
                    operation.Value);
            case "/setdcvalueindex":
                return PowerWriteDCValueIndex(
                    0,
                    in scheme,
                    in operation.Subgroup,
                    in operation.Setting,
                    operation.Value);
            case "/setactive":
                // Parse lets this scheme be either the source or the destination of the pair.
                return PowerSetActiveScheme(0, in scheme);
            case "/delete":
                return PowerDeleteScheme(0, in scheme);
            // Parse yields only the verbs above; this rejects any operation built some other way.
            default:
                throw new InvalidDataException(
                    "The power command is outside the creation recipe.");
        }
    }

    /// <summary>
    /// Each import returns a Windows status with zero meaning success, and every call above passes
    /// 0 as the root power key.
    /// </summary>
    [DllImport("powrprof.dll")]
    static extern uint PowerDuplicateScheme(
        nint rootPowerKey,
        in Guid source,
        ref nint destination);

    [DllImport("powrprof.dll")]
    static extern uint PowerWriteFriendlyName(
        nint rootPowerKey,
        in Guid scheme,
        nint subgroup,
        nint setting,
        byte[] buffer,
        uint bufferSize);

    [DllImport("powrprof.dll")]
    static extern uint PowerWriteDescription(
        nint rootPowerKey,
        in Guid scheme,
        nint subgroup,
        nint setting,
        byte[] buffer,
        uint bufferSize);

    [DllImport("powrprof.dll")]
    static extern uint PowerWriteACValueIndex(
        nint rootPowerKey,
        in Guid scheme,
        in Guid subgroup,
        in Guid setting,
        uint value);

    [DllImport("powrprof.dll")]
    static extern uint PowerWriteDCValueIndex(
        nint rootPowerKey,
        in Guid scheme,
        in Guid subgroup,
        in Guid setting,
        uint value);

    [DllImport("powrprof.dll")]
    static extern uint PowerSetActiveScheme(nint rootPowerKey, in Guid scheme);

    [DllImport("powrprof.dll")]
    static extern uint PowerDeleteScheme(nint rootPowerKey, in Guid scheme);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);
}

/// <summary>The only recognized public primitive forms for power-plan creation.</summary>
internal sealed record PowerPlanCreationOperation(
    string Verb,
    Guid Scheme,
    Guid Source,
    string? Name,
    string? Description,
    uint Value = 0)
{
    /// <summary>
    /// Set only by the value-index branch of Parse; every other verb leaves both as Guid.Empty.
    /// </summary>
    internal Guid Subgroup;
    internal Guid Setting;

    internal static PowerPlanCreationOperation Parse(
        IReadOnlyList<string> command,
        MoldsPowerPlanCreationContext expected)
    {
        // The "D" format needs 36 characters with hyphens and no braces, and the empty GUID is
        // refused; because this throws instead of returning false, a malformed identity ends
        // parsing rather than falling through to the next verb.
        static Guid Id(IReadOnlyList<string> selected, int index)
        {
            if (!Guid.TryParseExact(selected[index], "D", out var value)
                || value == Guid.Empty)
                throw new InvalidDataException(
                    "A power command identity is malformed.");
            return value;
        }

        ArgumentNullException.ThrowIfNull(command);
        var verb = command.Count > 0 ? command[0] : "";
        // The count check precedes Id because && short-circuits, so every index stays in range.
        if (verb == "/duplicatescheme" && command.Count == 3
            && Id(command, 1) == expected.SourceGuid
            && Id(command, 2) == expected.DestinationGuid)
            return new(
                verb,
                expected.DestinationGuid,
                expected.SourceGuid,
                Name: null,
                Description: null);
        if (verb == "/changename" && command.Count == 4
            && Id(command, 1) == expected.DestinationGuid
            && Label(command[2]) && Label(command[3]))
            return new(
                verb,
                expected.DestinationGuid,
                expected.SourceGuid,
                command[2],
                command[3]);
        // NumberStyles.None accepts digits only: "42" parses, while "+42", " 42", "-1" or anything
        // above uint.MaxValue fails and falls to the final throw.
        if ((verb == "/setacvalueindex" || verb == "/setdcvalueindex")
            && command.Count == 5
            && Id(command, 1) == expected.DestinationGuid
            && uint.TryParse(
                command[4],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return new(
                verb,
                expected.DestinationGuid,
                expected.SourceGuid,
                null,
                null,
                value)
            {
                Subgroup = Id(command, 2),
                Setting = Id(command, 3)
            };
        }
        if (verb == "/setactive" && command.Count == 2
            && (Id(command, 1) == expected.DestinationGuid
                || Id(command, 1) == expected.SourceGuid))
            return new(
                verb,
                Id(command, 1),
                expected.SourceGuid,
                null,
                null);
        // Only the destination can be deleted, so the source plan is never a deletion target.
        if (verb == "/delete" && command.Count == 2
            && Id(command, 1) == expected.DestinationGuid)
            return new(
                verb,
                expected.DestinationGuid,
                expected.SourceGuid,
                null,
                null);
        throw new InvalidDataException(
            "The power command is outside the acquired creation pair.");
    }

    /// <summary>
    /// Accepts 1 to 256 characters with no control characters, so an empty string or a
    /// 257-character name fails.
    /// </summary>
    internal static bool Label(string value)
        => value.Length is > 0 and <= 256 && value.All(character => !char.IsControl(character));
}
