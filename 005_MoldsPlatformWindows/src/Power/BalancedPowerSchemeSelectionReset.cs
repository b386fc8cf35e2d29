using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// The Windows default reset of a power scheme selection: selects Balanced, the Windows default
/// power plan, and first recreates it from its Windows definition when it is missing. The receipt
/// saves the plan that was selected, and Restore reselects it only while Balanced is still
/// selected; a plan selected later is kept.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class BalancedPowerSchemeSelectionReset : ITweak
{
    /// <summary>The Windows Balanced plan (powercfg SCHEME_BALANCED).</summary>
    internal static readonly Guid Balanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");
    internal const string Scope = "balanced-power-scheme-selection-reset-v1";

    private readonly Func<Guid> _readActive;
    private readonly Func<Guid, bool> _schemeExists;
    private readonly Action<Guid> _recreateFromWindowsDefault;
    private readonly Action<Guid> _activate;
    private Prepared? _prepared;

    internal BalancedPowerSchemeSelectionReset(
        TweakMetadata metadata,
        Func<Guid> readActive,
        Func<Guid, bool> schemeExists,
        Action<Guid> recreateFromWindowsDefault,
        Action<Guid> activate)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // The reset changes only the selection and its receipt reselects the saved plan, so it is
        // a simple restore whatever recovery the plan creation it resets needs.
        Metadata = metadata with { Reversibility = Reversibility.Simple };
        _readActive = readActive ?? throw new ArgumentNullException(nameof(readActive));
        _schemeExists = schemeExists ?? throw new ArgumentNullException(nameof(schemeExists));
        _recreateFromWindowsDefault = recreateFromWindowsDefault ?? throw new ArgumentNullException(nameof(recreateFromWindowsDefault));
        _activate = activate ?? throw new ArgumentNullException(nameof(activate));
    }

    /// <summary>The reset of the selection made by the tweak that <paramref name="metadata"/> describes, on the native power API.</summary>
    internal static ITweak CreateNative(TweakMetadata metadata) => new BalancedPowerSchemeSelectionReset(
        metadata,
        WindowsPowerPlanReader.ReadActiveSchemeGuid,
        scheme => new WindowsPowerPlanReader().SchemeExists(scheme),
        RecreateNative,
        new WindowsActivePowerSchemeController().Activate);

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var (active, balancedPresent) = Read();
            if (active == Balanced)
                return ValueTask.FromResult(TweakDetection.AlreadyCompliant("The Balanced power plan, the Windows default, is selected.", Fingerprint(active, balancedPresent)));
            return ValueTask.FromResult(TweakDetection.Applicable(balancedPresent
                ? "Selects the Balanced power plan, the Windows default; the selected plan is saved first."
                : "Recreates the Balanced power plan from its Windows default and selects it; the selected plan is saved first.",
                Fingerprint(active, balancedPresent)));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(TweakDetection.Blocked("The power plans could not be read (" + exception.GetType().Name + ")."));
        }
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        _prepared = null;
        cancellationToken.ThrowIfCancellationRequested();
        if (context.TransactionId == Guid.Empty) throw new InvalidOperationException("A fresh transaction identity is required.");
        var (active, balancedPresent) = Read();
        if (active == Balanced) throw new InvalidOperationException("The Balanced power plan is already selected.");
        if (Fingerprint(active, balancedPresent) != detection.StateFingerprint)
            throw new InvalidOperationException("The power plan selection changed after detection.");
        var saved = new Saved(context.TransactionId, active, balancedPresent);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["scope"] = Scope };
        foreach (var receipt in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                     WindowsDefaultResetTransport.PowerSchemeSelection,
                     $"power plan {active:D} selected" + (balancedPresent ? string.Empty : "; the Balanced plan was not installed")))
        {
            metadata[receipt.Key] = receipt.Value;
        }
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = metadata,
        };
        _prepared = new Prepared(saved, detection.StateFingerprint!);
        return ValueTask.FromResult(backup);
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var prepared = _prepared;
        // One backup drives at most one apply.
        _prepared = null;
        if (prepared is null || prepared.Saved.TransactionId != context.TransactionId || prepared.Fingerprint != detection.StateFingerprint)
            return ValueTask.FromResult(OperationResult.Blocked("The reset requires this transaction's fresh backup; nothing was changed."));
        var recreated = false;
        try
        {
            var (active, balancedPresent) = Read();
            if (Fingerprint(active, balancedPresent) != prepared.Fingerprint)
                return ValueTask.FromResult(OperationResult.Blocked("The power plan selection changed after the backup; nothing was changed."));
            if (!balancedPresent)
            {
                _recreateFromWindowsDefault(Balanced);
                recreated = true;
                if (!_schemeExists(Balanced))
                    return ValueTask.FromResult(OperationResult.Fail("The Balanced power plan was not recreated; the selected plan was kept."));
            }
            _activate(Balanced);
            return ValueTask.FromResult(OperationResult.Ok(recreated
                ? "The Balanced power plan was recreated from its Windows default and selected."
                : "The Balanced power plan, the Windows default, was selected."));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(recreated
                ? OperationResult.Fail("The Balanced power plan was recreated but could not be selected (" + exception.GetType().Name + ").")
                : OperationResult.Blocked("The Balanced power plan could not be selected (" + exception.GetType().Name + "); nothing was changed."));
        }
    }

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return ValueTask.FromResult(_readActive() == Balanced
                ? OperationResult.Ok("The Balanced power plan is selected.")
                : OperationResult.Fail("The Balanced power plan is not selected."));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The power plans could not be read (" + exception.GetType().Name + ")."));
        }
    }

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
    {
        Saved saved;
        try
        {
            saved = ReadBackup(backup);
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Blocked("The reset receipt is invalid (" + exception.GetType().Name + "); nothing was changed."));
        }

        try
        {
            var active = _readActive();
            if (active == saved.PreviousActive)
                return ValueTask.FromResult(OperationResult.Ok("The saved power plan is already selected."));
            // Only the selection this receipt made may be replaced; a plan selected later is kept.
            if (active != Balanced)
                return ValueTask.FromResult(OperationResult.Blocked("A power plan selected after the reset is preserved; nothing was changed."));
            if (!_schemeExists(saved.PreviousActive))
                return ValueTask.FromResult(OperationResult.Blocked("The saved power plan no longer exists; Balanced stays selected."));
            _activate(saved.PreviousActive);
            return ValueTask.FromResult(_readActive() == saved.PreviousActive
                ? OperationResult.Ok(saved.BalancedPresent
                    ? "The saved power plan was selected again."
                    : "The saved power plan was selected again; the recreated Balanced plan is kept.")
                : OperationResult.Fail("The saved power plan could not be selected again."));
        }
        catch (Exception exception) when (IsFailure(exception))
        {
            return ValueTask.FromResult(OperationResult.Fail("The power plan selection could not be restored (" + exception.GetType().Name + ")."));
        }
    }

    private (Guid Active, bool BalancedPresent) Read()
    {
        var active = _readActive();
        return (active, active == Balanced || _schemeExists(Balanced));
    }

    private Saved ReadBackup(BackupArtifact backup)
    {
        if (backup is null || backup.TweakId != Metadata.Id || backup.SchemaVersion != 1 || backup.Metadata is null
            || backup.Metadata.GetValueOrDefault("scope") != Scope
            || !WindowsDefaultTransportResetDefinitions.IsReceipt(backup, WindowsDefaultResetTransport.PowerSchemeSelection))
            throw new InvalidDataException("The reset receipt identity, schema or scope is unsupported.");
        var saved = JsonSerializer.Deserialize<Saved>(backup.PayloadJson)
            ?? throw new InvalidDataException("The reset receipt is empty.");
        if (saved.TransactionId == Guid.Empty || saved.PreviousActive == Guid.Empty || saved.PreviousActive == Balanced)
            throw new InvalidDataException("The reset receipt selection is inconsistent.");
        return saved;
    }

    private static string Fingerprint(Guid active, bool balancedPresent) =>
        $"active={active:D};balanced={(balancedPresent ? "present" : "absent")}";

    private static bool IsFailure(Exception exception) =>
        exception is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException
            or Win32Exception or JsonException or ArgumentException;

    /// <summary>
    /// powercfg /duplicatescheme with the Balanced identity as source and destination: the missing
    /// scheme is recreated from its Windows definition under its own identity.
    /// </summary>
    private static void RecreateNative(Guid scheme)
    {
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        var destination = buffer;
        try
        {
            Marshal.StructureToPtr(scheme, buffer, false);
            var status = PowerDuplicateScheme(0, in scheme, ref destination);
            if (status != 0)
                throw new Win32Exception(unchecked((int)status), "The power plan was not recreated from its Windows default.");
            if (destination == 0 || Marshal.PtrToStructure<Guid>(destination) != scheme)
                throw new InvalidDataException("The recreated power plan did not take its Windows identity.");
        }
        finally
        {
            // Memory the call allocated itself belongs to the caller and is released with LocalFree.
            if (destination != 0 && destination != buffer) LocalFree(destination);
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerDuplicateScheme(nint rootPowerKey, in Guid source, ref nint destination);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private sealed record Saved(Guid TransactionId, Guid PreviousActive, bool BalancedPresent);

    private sealed record Prepared(Saved Saved, string Fingerprint);
}
