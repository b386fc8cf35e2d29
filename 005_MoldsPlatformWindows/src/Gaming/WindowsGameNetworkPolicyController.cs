using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Molds.Core.Gaming;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Creates, verifies and removes the session's temporary Local Computer QoS policy
/// (MOLDS-Game-&lt;session&gt;: the exact executable, TCP and UDP, every network profile, DSCP 46)
/// through the NetQos PowerShell cmdlets. Each attempt is armed through the caller's durable
/// checkpoint before the cmdlet runs, and its observed outcome is published before it is acted on.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsGameNetworkPolicyController
{
    /// <summary>
    /// The session's QoS targets always carry this DSCP value, so a policy read back with any other
    /// value fails the match in ObserveAsync.
    /// </summary>
    internal const int GameDscpValue = 46;
    private readonly Func<string, CancellationToken, ValueTask<WindowsCommandResult>> _powerShell;
    private readonly Func<bool> _elevated;
    private readonly Func<DateTimeOffset> _clock;

    public WindowsGameNetworkPolicyController()
        : this(RunPowerShellAsync, IsElevated, static () => DateTimeOffset.UtcNow)
    {
    }

    internal WindowsGameNetworkPolicyController(
        Func<string, CancellationToken, ValueTask<WindowsCommandResult>> powerShell,
        Func<bool> elevated,
        Func<DateTimeOffset> clock)
    {
        _powerShell = powerShell ?? throw new ArgumentNullException(nameof(powerShell));
        _elevated = elevated ?? throw new ArgumentNullException(nameof(elevated));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    internal static GameModeNetworkQosTarget CreateTarget(string executablePath, Guid sessionId)
    {
        // The policy name is derived from the session id, so an empty id would give every session
        // the same name.
        if (sessionId == Guid.Empty) throw new ArgumentException("A session is required.", nameof(sessionId));
        var target = new GameModeNetworkQosTarget
        {
            PolicyName = $"MOLDS-Game-{sessionId:N}",
            PolicyStore = "LocalComputer",
            ApplicationPath = Path.GetFullPath(executablePath),
            DscpValue = GameDscpValue,
            IpProtocol = "Both",
            NetworkProfile = "All",
        };
        target.Validate();
        return target;
    }

    internal WindowsGameNetworkPolicyPlan CreateMoldsGameTrafficPriorityPlan(string executablePath, Guid sessionId)
    {
        var target = CreateTarget(executablePath, sessionId);
        // A non-elevated plan still carries the full target, so it can be recorded and shown. Only
        // CanApply and the reason differ.
        return _elevated()
            ? new WindowsGameNetworkPolicyPlan { Target = target }
            : new WindowsGameNetworkPolicyPlan
            {
                Target = target,
                CanApply = false,
                UnavailableReason = "Creating a Local Computer QoS policy requires MOLDS to run as administrator.",
            };
    }

    internal async Task<WindowsGameNetworkPolicyActivation> ApplyAndVerifyWithCheckpointAsync(
        WindowsGameNetworkPolicyPlan plan,
        Guid sessionId,
        Func<GameModeNetworkAttemptEvidence, ValueTask> checkpoint,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(checkpoint);
        var target = plan.Target;
        target.Validate();
        // The plan must equal a target derived afresh for this session. A target with another
        // session's name, another DSCP value or a non-full path is refused.
        if (!plan.CanApply || target != CreateTarget(target.ApplicationPath, sessionId))
            throw new InvalidOperationException("Only this session's applicable Game QoS target can be created.");
        // An existing policy under this name was not created by this attempt, so it is refused
        // rather than taken over and later removed.
        if ((await ObserveAsync(target, token)).Exists)
            throw new InvalidOperationException("A QoS policy with this session's name already exists; it is not adopted.");

        var armed = new GameModeNetworkAttemptEvidence
        {
            AttemptId = Guid.NewGuid(),
            SessionId = sessionId,
            Target = target,
            PreparedUtc = _clock(),
            Stage = GameModeNetworkAttemptStage.DispatchArmed,
        };
        armed.Validate();
        // The attempt is made durable before the cmdlet runs, so a crash after dispatch still
        // leaves a record that a policy may exist.
        await checkpoint(armed);

        var diagnostics = new List<string>();
        GameModeNetworkAttemptEvidence outcome;
        (bool Exists, bool Matches) observed = default;
        try
        {
            // Once armed, the create and its readback ignore cancellation, so an outcome can
            // always be recorded for the armed attempt.
            var created = await _powerShell(CreateScript(target), CancellationToken.None);
            if (created.ExitCode == 0)
            {
                observed = await ObserveAsync(target, CancellationToken.None);
                outcome = armed with
                {
                    Stage = GameModeNetworkAttemptStage.ResponseObserved,
                    CompletedUtc = Later(_clock(), armed.PreparedUtc),
                    CommandSucceeded = true,
                    PolicyExists = observed.Exists,
                    PolicyMatches = observed.Matches,
                    PolicyCreated = observed.Exists,
                    PolicyDeleted = false,
                    CommandExitCode = 0,
                };
            }
            else
            {
                diagnostics.Add("New-NetQosPolicy failed: " + Trim(created.StandardError));
                outcome = Unconfirmed(armed, GameModeNetworkAttemptFailure.CommandRejected, created.ExitCode, null);
            }
        }
        catch (Win32Exception exception)
        {
            diagnostics.Add("PowerShell could not be started: " + exception.Message);
            outcome = Unconfirmed(armed, GameModeNetworkAttemptFailure.TransportRejected, null, exception.NativeErrorCode);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            diagnostics.Add("The QoS policy readback was malformed: " + exception.Message);
            outcome = Unconfirmed(armed, GameModeNetworkAttemptFailure.InvalidResponse, null, null);
        }

        outcome.Validate();
        // The outcome is published before the policy is either reported active or removed.
        await checkpoint(outcome);
        // Activation needs both a successful command and a readback that exists and matches every
        // field. A policy that exists but differs is removed below.
        if (outcome.Stage == GameModeNetworkAttemptStage.ResponseObserved && observed is { Exists: true, Matches: true })
        {
            return new WindowsGameNetworkPolicyActivation
            {
                Activated = true,
                PolicyVerifiedEffective = false,
                PolicyDeletedAfterFailure = false,
                PolicyCreatedDuringAttempt = true,
                Diagnostics = diagnostics,
            };
        }

        // The candidate did not verify: whatever the attempt left under this session's name is
        // removed, and only a verified absence counts as clean.
        var restore = await RemoveAsync(target, CancellationToken.None, diagnostics);
        return new WindowsGameNetworkPolicyActivation
        {
            Activated = false,
            PolicyVerifiedEffective = false,
            PolicyDeletedAfterFailure = restore.PolicyDeleted && restore.PolicyAbsentAfterRestore,
            PolicyCreatedDuringAttempt = observed.Exists,
            Diagnostics = diagnostics,
        };
    }

    /// <summary>
    /// Removes the session's policy. A policy that no longer matches its target is removed only when
    /// its creation was recorded; otherwise it is preserved and the restore is not verified.
    /// </summary>
    internal async Task<WindowsGameNetworkPolicyRestoreResult> RestoreAndVerifyAsync(
        GameModeNetworkQosTarget target,
        bool creationRecorded,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Validate();
        var current = await ObserveAsync(target, token);
        // A differing policy whose creation was never recorded may belong to someone else, so it
        // is left in place and the restore reports nothing deleted or absent.
        if (current.Exists && !current.Matches && !creationRecorded)
            return new WindowsGameNetworkPolicyRestoreResult { PolicyDeleted = false, PolicyAbsentAfterRestore = false };
        return await RemoveAsync(target, token, []);
    }

    private async Task<WindowsGameNetworkPolicyRestoreResult> RemoveAsync(
        GameModeNetworkQosTarget target, CancellationToken token, List<string> diagnostics)
    {
        // Remove runs only when the policy is present. A failed remove only adds a diagnostic, and
        // the fresh readback below decides the result.
        if ((await ObserveAsync(target, token)).Exists)
        {
            var removed = await _powerShell(
                $"Remove-NetQosPolicy -Name {Quote(target.PolicyName)} -PolicyStore localhost -Confirm:$false", token);
            if (removed.ExitCode != 0) diagnostics.Add("Remove-NetQosPolicy failed: " + Trim(removed.StandardError));
        }

        var absent = !(await ObserveAsync(target, token)).Exists;
        return new WindowsGameNetworkPolicyRestoreResult { PolicyDeleted = absent, PolicyAbsentAfterRestore = absent };
    }

    private async Task<(bool Exists, bool Matches)> ObserveAsync(GameModeNetworkQosTarget target, CancellationToken token)
    {
        // SilentlyContinue turns a missing policy into the literal 'null', which parses as JSON
        // null, instead of stopping under the runner's Stop preference. The casts keep every field
        // a plain string or number.
        var result = await _powerShell(
            $"$p = Get-NetQosPolicy -Name {Quote(target.PolicyName)} -PolicyStore localhost -ErrorAction SilentlyContinue; " +
            "if ($null -eq $p) { 'null' } else { $p | Select-Object -First 1 " +
            "@{n='Path';e={[string]$_.AppPathNameMatchCondition}},@{n='Protocol';e={[string]$_.IPProtocolMatchCondition}}," +
            "@{n='Profile';e={[string]$_.NetworkProfile}},@{n='Dscp';e={[int]$_.DSCPAction}} | ConvertTo-Json -Compress }",
            token);
        if (result.ExitCode != 0)
            throw new InvalidOperationException("The QoS policy could not be read: " + Trim(result.StandardError));
        // The trailing newline from PowerShell is removed before parsing.
        using var document = JsonDocument.Parse(result.StandardOutput.Trim());
        if (document.RootElement.ValueKind == JsonValueKind.Null) return (false, false);
        var root = document.RootElement;
        // Paths and the cmdlet's enum names are compared without case, so "both" matches "Both".
        var matches = string.Equals(root.GetProperty("Path").GetString(), target.ApplicationPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(root.GetProperty("Protocol").GetString(), target.IpProtocol, StringComparison.OrdinalIgnoreCase)
            && string.Equals(root.GetProperty("Profile").GetString(), target.NetworkProfile, StringComparison.OrdinalIgnoreCase)
            && root.GetProperty("Dscp").GetInt32() == target.DscpValue;
        return (true, matches);
    }

    /// <summary>
    /// Out-Null discards the created object, so success is judged only by the exit code and the
    /// readback.
    /// </summary>
    private static string CreateScript(GameModeNetworkQosTarget target) =>
        $"New-NetQosPolicy -Name {Quote(target.PolicyName)} -PolicyStore localhost -AppPathNameMatchCondition {Quote(target.ApplicationPath)} " +
        $"-IPProtocolMatchCondition {target.IpProtocol} -NetworkProfile {target.NetworkProfile} -DSCPAction {target.DscpValue} | Out-Null";

    private GameModeNetworkAttemptEvidence Unconfirmed(
        GameModeNetworkAttemptEvidence armed, GameModeNetworkAttemptFailure failure, int? exitCode, int? nativeError) =>
        armed with
        {
            Stage = GameModeNetworkAttemptStage.ResponseUnconfirmed,
            CompletedUtc = Later(_clock(), armed.PreparedUtc),
            OutcomeFailure = failure,
            CommandExitCode = exitCode,
            NativeErrorCode = failure == GameModeNetworkAttemptFailure.TransportRejected ? nativeError : null,
        };

    /// <summary>
    /// This clamps a clock that stepped backwards. For example, prepared at 10:00:05 with the clock
    /// reading 10:00:03 gives 10:00:05.
    /// </summary>
    private static DateTimeOffset Later(DateTimeOffset value, DateTimeOffset floor) => value < floor ? floor : value;

    /// <summary>
    /// This builds a single-quoted PowerShell literal with embedded quotes doubled, so it's becomes
    /// 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// stderr is capped at 400 characters plus an ellipsis.
    /// </summary>
    private static string Trim(string text) => text.Length <= 400 ? text.Trim() : text[..400].Trim() + "…";

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The executable is resolved under the system directory. The Stop preference makes a failing
    /// cmdlet end the script with a nonzero exit code, which every caller checks.
    /// </summary>
    private static ValueTask<WindowsCommandResult> RunPowerShellAsync(string script, CancellationToken token) =>
        new WindowsCommandRunner().RunAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                WindowsPowerShellScript.QuietProgress + "$ErrorActionPreference = 'Stop'; " + script],
            token);
}
