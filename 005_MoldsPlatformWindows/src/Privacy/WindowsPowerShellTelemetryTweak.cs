using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Sets the documented POWERSHELL_TELEMETRY_OPTOUT environment variable to "1" for the machine,
/// and for the current user only where a user value already overrides it. The exact previous
/// presence, text and Registry kind of both values are saved and put back on restore.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsPowerShellTelemetryTweak : ITweak, IMutationTargetSource
{
    public const string Id = "privacy.advanced-telemetry.powershell";
    internal const string VariableName = "POWERSHELL_TELEMETRY_OPTOUT";
    internal const string MachineEnvironmentPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    internal const string UserEnvironmentPath = "Environment";
    private const string Scope = "MachineAndCurrentUserEnvironmentRegistryValues";
    private const string Representation = "ExactStringRegistryValueKind";

    private readonly Func<PowerShellTelemetryOptOutState> _read;
    private readonly Action<bool, PowerShellTelemetryEnvironmentValue> _write;
    /// <summary>
    /// This is the original saved by CaptureBackupAsync, tied to its transaction. ApplyAsync
    /// consumes it whether or not it writes.
    /// </summary>
    private (Guid TransactionId, PowerShellTelemetryOptOutState Original)? _prepared;
    /// <summary>
    /// This is the state Apply last targeted. It is recorded before writing, so Verify compares
    /// against it even when the read-back failed.
    /// </summary>
    private PowerShellTelemetryOptOutState? _applied;

    internal WindowsPowerShellTelemetryTweak()
        : this(ReadNative, WriteNative)
    {
    }

    private WindowsPowerShellTelemetryTweak(
        Func<PowerShellTelemetryOptOutState> read,
        Action<bool, PowerShellTelemetryEnvironmentValue> write)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _write = write ?? throw new ArgumentNullException(nameof(write));
    }

    /// <summary>
    /// Test variant: read returns both scopes; write receives true for the machine scope and false
    /// for the current user, with the exact value to leave in place (Existed false removes it).
    /// </summary>
    internal static WindowsPowerShellTelemetryTweak CreateForTesting(
        Func<PowerShellTelemetryOptOutState> read,
        Action<bool, PowerShellTelemetryEnvironmentValue> write) => new(read, write);

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "PowerShell telemetry opt-out",
        Description = "Sets the documented POWERSHELL_TELEMETRY_OPTOUT environment variable to 1 for the machine, and for the current user where a user value overrides it. Already running shells keep their environment; PowerShell 7 telemetry consumption is not verified.",
        Classification = TweakClassification.SafeAndDocumented | TweakClassification.Privacy,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "PowerShell documents POWERSHELL_TELEMETRY_OPTOUT with the values true, yes or 1 to opt out of its telemetry.",
            "A current-user environment value overrides the machine value, so an existing user value that does not opt out is set too.",
            "The exact previous presence, text and Registry kind of both values are preserved for restore."
        ],
    };

    public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
    [
        MutationTarget.RegistryValue("HKLM", MachineEnvironmentPath, VariableName),
        MutationTarget.RegistryValue("HKCU", UserEnvironmentPath, VariableName),
    ];

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // Without elevation nothing is read, and the tweak is reported as not applicable.
        if (!context.System.IsElevated)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("Administrator rights are required to change the machine environment."));
        }

        var state = _read();
        // The fingerprint is the JSON of both scopes, so any change in the presence, text or kind
        // of either value changes it.
        var fingerprint = JsonSerializer.Serialize(state);
        if (!PowerShellTelemetryOptOutPolicy.IsSupportedRepresentation(state.Machine) ||
            !PowerShellTelemetryOptOutPolicy.IsSupportedRepresentation(state.CurrentUser))
        {
            return ValueTask.FromResult(TweakDetection.Blocked("A PowerShell telemetry environment value is stored as a non-string Registry kind; it is left unchanged."));
        }

        return ValueTask.FromResult(PowerShellTelemetryOptOutPolicy.IsEffective(state)
            ? TweakDetection.AlreadyCompliant("PowerShell telemetry is opted out by the environment; telemetry consumption is not verified.", fingerprint)
            : TweakDetection.Applicable("PowerShell telemetry is not opted out by the machine or current-user environment.", fingerprint));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // This is cleared first, so a capture that throws leaves no original for Apply to use.
        _prepared = null;
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty)
        {
            throw new InvalidOperationException("The PowerShell telemetry backup needs administrator rights and a transaction.");
        }

        var original = _read();
        // A fresh read that already opts out throws instead of saving a backup with nothing to
        // undo.
        if (PowerShellTelemetryOptOutPolicy.IsEffective(original))
        {
            throw new InvalidDataException("The fresh environment no longer needs this change.");
        }

        _prepared = (context.TransactionId, original);
        return ValueTask.FromResult(new BackupArtifact
        {
            TweakId = Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(original),
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = Scope,
                ["variable"] = VariableName,
                ["representation"] = Representation,
            },
        });
    }

    public ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // The saved original is taken and cleared at once, so it serves one Apply even when this
        // call is blocked.
        var prepared = _prepared;
        _prepared = null;
        _applied = null;
        if (prepared is not { } saved || saved.TransactionId != context.TransactionId)
        {
            return ValueTask.FromResult(OperationResult.Blocked("No PowerShell telemetry original belongs to this transaction; nothing was changed."));
        }

        // The environment is read again. If anything differs from the saved original, no write is
        // made from stale data.
        if (!PowerShellTelemetryOptOutPolicy.StatesEqual(_read(), saved.Original))
        {
            return ValueTask.FromResult(OperationResult.Blocked("The environment changed after its original was saved; nothing was changed."));
        }

        var target = PowerShellTelemetryOptOutPolicy.AppliedStateFor(saved.Original);
        _applied = target;
        Write(saved.Original, target);
        return ValueTask.FromResult(PowerShellTelemetryOptOutPolicy.StatesEqual(_read(), target)
            ? OperationResult.Ok("POWERSHELL_TELEMETRY_OPTOUT was set to 1; new shells read the opt-out.")
            : OperationResult.Fail("The environment did not read back as opted out; recovery is required."));
    }

    public ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        var current = _read();
        // Verify fails on an instance whose Apply never ran, because _applied is then null.
        return ValueTask.FromResult(_applied is not null &&
            PowerShellTelemetryOptOutPolicy.StatesEqual(current, _applied) &&
            PowerShellTelemetryOptOutPolicy.IsEffective(current)
                ? OperationResult.Ok("The PowerShell telemetry opt-out reads back in both environment scopes.")
                : OperationResult.Fail("The PowerShell telemetry opt-out does not read back as applied."));
    }

    /// <summary>
    /// Puts the saved values back only while the environment still holds exactly what Apply wrote;
    /// any other value was changed outside this transaction and is preserved.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        PowerShellTelemetryOptOutState original;
        try
        {
            original = ReadOriginal(backup);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            return ValueTask.FromResult(OperationResult.Blocked(error.Message));
        }

        var current = _read();
        // A rollback on an already restored environment succeeds without writing, so repeating it
        // changes nothing.
        if (PowerShellTelemetryOptOutPolicy.StatesEqual(current, original))
        {
            return ValueTask.FromResult(OperationResult.Ok("The PowerShell telemetry environment is already at its saved original."));
        }

        // Only the exact state Apply would have written is reverted. For example, if the user
        // value was later set to 0, it no longer matches and is kept.
        if (!PowerShellTelemetryOptOutPolicy.StatesEqual(current, PowerShellTelemetryOptOutPolicy.AppliedStateFor(original)))
        {
            return ValueTask.FromResult(OperationResult.Blocked("The PowerShell telemetry environment was changed outside this transaction and was preserved."));
        }

        Write(current, original);
        return ValueTask.FromResult(PowerShellTelemetryOptOutPolicy.StatesEqual(_read(), original)
            ? OperationResult.Ok("The saved PowerShell telemetry environment values were restored.")
            : OperationResult.Fail("The PowerShell telemetry environment does not read back as its saved original."));
    }

    /// <summary>Writes only the scopes whose value differs; record equality compares text ordinally.</summary>
    private void Write(PowerShellTelemetryOptOutState from, PowerShellTelemetryOptOutState to)
    {
        if (from.Machine != to.Machine)
        {
            _write(true, to.Machine);
        }

        if (from.CurrentUser != to.CurrentUser)
        {
            _write(false, to.CurrentUser);
        }
    }

    private static PowerShellTelemetryOptOutState ReadOriginal(BackupArtifact backup)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Exactly three metadata entries are required, so a backup with extra keys is rejected
        // too.
        if (backup.TweakId != Id || backup.SchemaVersion != 2 || backup.Metadata.Count != 3 ||
            !backup.Metadata.TryGetValue("scope", out var scope) || scope != Scope ||
            !backup.Metadata.TryGetValue("variable", out var variable) || variable != VariableName ||
            !backup.Metadata.TryGetValue("representation", out var representation) || representation != Representation)
        {
            throw new InvalidDataException("The PowerShell telemetry backup identity, schema or scope is unsupported; nothing was restored.");
        }

        var state = JsonSerializer.Deserialize<PowerShellTelemetryOptOutState>(backup.PayloadJson);
        // Each scope must be present and internally consistent as defined by Consistent.
        if (state?.Machine is null || state.CurrentUser is null ||
            !Consistent(state.Machine) || !Consistent(state.CurrentUser))
        {
            throw new InvalidDataException("The saved PowerShell telemetry original is incomplete or inconsistent.");
        }

        return state;
    }

    /// <summary>
    /// An existing value needs text and a String or ExpandString kind. An absent one has neither.
    /// </summary>
    private static bool Consistent(PowerShellTelemetryEnvironmentValue value) =>
        value.Existed
            ? value.Value is not null && value.RegistryValueKind is "String" or "ExpandString"
            : value.Value is null && value.RegistryValueKind is null;

    private static PowerShellTelemetryOptOutState ReadNative()
    {
        // A missing key opens as null and is read as an absent value.
        using var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(MachineEnvironmentPath, writable: false);
        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserEnvironmentPath, writable: false);
        return new PowerShellTelemetryOptOutState(ReadValue(machine), ReadValue(user));
    }

    /// <summary>
    /// The text is read without expansion; a non-string kind keeps its kind name and no text, so
    /// it is reported as an unsupported representation.
    /// </summary>
    private static PowerShellTelemetryEnvironmentValue ReadValue(RegistryKey? key)
    {
        // The name match ignores case, as Registry value names do.
        if (key is null || !key.GetValueNames().Contains(VariableName, StringComparer.OrdinalIgnoreCase))
        {
            return new PowerShellTelemetryEnvironmentValue(false, null, null);
        }

        var kind = key.GetValueKind(VariableName);
        var value = key.GetValue(VariableName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new PowerShellTelemetryEnvironmentValue(true, value as string, kind.ToString());
    }

    private static void WriteNative(bool machine, PowerShellTelemetryEnvironmentValue value)
    {
        // CreateSubKey opens the key for writing, or creates it first if it is missing.
        using var key = machine
            ? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(MachineEnvironmentPath, writable: true)
            : Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UserEnvironmentPath, writable: true);
        if (value.Existed)
        {
            // Any kind other than ExpandString is written as String. A null text is written as an
            // empty string.
            key.SetValue(VariableName, value.Value ?? string.Empty,
                value.RegistryValueKind == "ExpandString" ? RegistryValueKind.ExpandString : RegistryValueKind.String);
        }
        else
        {
            // Removing an already missing value is not an error.
            key.DeleteValue(VariableName, throwOnMissingValue: false);
        }

        // Tells running shells and Explorer that the environment changed, so new processes see it.
        _ = SendMessageTimeoutW(new nint(0xFFFF), 0x001A, 0, "Environment", 0x0002, 5000, out _);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern nint SendMessageTimeoutW(nint window, uint message, nuint wParam, string lParam, uint flags, uint timeout, out nuint result);
}
