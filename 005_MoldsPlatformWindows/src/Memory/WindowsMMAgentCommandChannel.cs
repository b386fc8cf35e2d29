/*
 * Drives the PageCombining memory-agent setting through a generated Windows PowerShell script, and
 * accepts only a JSON receipt that proves which request, operation and execution context the
 * script ran under. Callers first call ReadIdentityAsync, which runs the Identity operation and
 * stores the returned machine, actor and provider hashes in _expected. RunCompatibleAsync then
 * maps one of three exact script texts to Read, Disable or Enable, consumes that expectation and
 * sends it with the request. BuildScript prefixes the request variables onto the fixed script
 * body, the injected runner executes it, and DecodeInvocation checks the receipt, while a
 * single-slot semaphore serializes these calls.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Xml;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Memory;

internal sealed partial class WindowsMMAgentCommandChannel
{
    /// <summary>
    /// Feature name written into receipts, identities and Read output; the receipt check and the
    /// Validate calls compare against it.
    /// </summary>
    private const string Feature = "PageCombining";
    /// <summary>
    /// Runs a request together with its built script; the native instance routes it through the
    /// provider invocation, and tests inject their own delegate.
    /// </summary>
    private readonly Func<MMAgentChannelRequest, string,
        CancellationToken, ValueTask<WindowsCommandResult>> _run;
    /// <summary>
    /// Gate held across a whole identity read or operation, so one script runs at a time and
    /// _expected is read and consumed under it.
    /// </summary>
    private readonly SemaphoreSlim _lane = new(1, 1);
    /// <summary>
    /// Identity from the latest ReadIdentityAsync, good for one operation and then set to null; it
    /// is also cleared when waiting for the gate fails or a command is rejected.
    /// </summary>
    private MMAgentResourceIdentity? _expected;

    /// <summary>
    /// Read's script text as the recipe router sends it; RunCompatibleAsync compares incoming text
    /// against it to select Read, and the channel executes Body instead of this text.
    /// </summary>
    internal const string ReadCommand =
        "$a=Get-MMAgent -ErrorAction Stop; " +
        "$p=$a.PSObject.Properties['PageCombining']; " +
        "if($null -eq $p -or $p.Value -isnot [bool])" +
        "{throw 'MMAgent boolean capability is unavailable'}; " +
        "[pscustomobject]@{property='PageCombining';enabled=$p.Value} | ConvertTo-Json -Compress";

    /// <summary>
    /// Script run for each request after BuildScript's variable prefix. It refuses a 32-bit host or
    /// a host other than the system powershell.exe, and opens the manifest, CDXML binding, host and
    /// sysmain.dll read-shared, keeping them open. It rejects reparse points, empty or oversize
    /// files and invalid signatures, and records two digests per file, file then signer, so file i
    /// sits at parts[i*2] (host, i=2, at parts[4]). It checks the CIM class and module identity,
    /// folds them into the provider stamp and requires one machine UUID. AcquireIdentity runs
    /// before and after the operation, demanding no impersonation, the Administrator role and
    /// unchanged file digests.
    /// </summary>
    private const string Body =
        "$ErrorActionPreference='Stop'\n" +
        "Set-StrictMode -Version 3\n" +
        "$ProgressPreference='SilentlyContinue'\n" +
        "$env:PSModulePath=[IO.Path]::Combine($PSHOME,'Modules')\n" +
        "$PSModuleAutoLoadingPreference='ModuleQualified'\n" +
        "if(-not [Environment]::Is64BitProcess){throw 'MMAgent channel architecture unavailable'}\n" +
        "$base=[IO.Path]::Combine([Environment]::SystemDirectory,'WindowsPowerShell','v1.0','Modules','MMAgent')\n" +
        "$manifest=[IO.Path]::Combine($base,'MMAgent.psd1')\n" +
        "$binding=[IO.Path]::Combine($base,'ps_mmagent_v1.0.cdxml')\n" +
        "$hostPath=[IO.Path]::Combine([Environment]::SystemDirectory,'WindowsPowerShell','v1.0','powershell.exe')\n" +
        "$providerPath=[IO.Path]::Combine([Environment]::SystemDirectory,'sysmain.dll')\n" +
        "$process=[Diagnostics.Process]::GetCurrentProcess()\n" +
        "try{if(-not [String]::Equals($process.MainModule.FileName,$hostPath,[StringComparison]::OrdinalIgnoreCase)){throw 'MMAgent execution host changed'}}\n" +
        "finally{$process.Dispose()}\n" +
        "$held=New-Object 'System.Collections.Generic.List[System.IDisposable]'\n" +
        "function Digest([string]$text){\n" +
        "    $sha=[Security.Cryptography.SHA256]::Create()\n" +
        "    try{return [BitConverter]::ToString($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($text))).Replace('-','')}\n" +
        "    finally{$sha.Dispose()}\n" +
        "}\n" +
        "function FileDigest([IO.FileStream]$stream){\n" +
        "    $stream.Position=0;$sha=[Security.Cryptography.SHA256]::Create()\n" +
        "    try{return [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-','')}\n" +
        "    finally{$sha.Dispose();$stream.Position=0}\n" +
        "}\n" +
        "try{\n" +
        "    $parts=New-Object 'System.Collections.Generic.List[string]'\n" +
        "    foreach($path in @($manifest,$binding,$hostPath,$providerPath)){\n" +
        "        if(([IO.File]::GetAttributes($path) -band [IO.FileAttributes]::ReparsePoint) -ne 0){throw 'MMAgent module indirection unavailable'}\n" +
        "        $stream=[IO.File]::Open($path,[IO.FileMode]::Open,[IO.FileAccess]::Read,[IO.FileShare]::Read)\n" +
        "        $held.Add($stream)\n" +
        "        $limit=131072\n" +
        "        if($path -eq $hostPath -or $path -eq $providerPath){$limit=33554432}\n" +
        "        if($stream.Length -lt 1 -or $stream.Length -gt $limit){throw 'MMAgent module layout unavailable'}\n" +
        "        $signature=Microsoft.PowerShell.Security\\Get-AuthenticodeSignature -LiteralPath $path -ErrorAction Stop\n" +
        "        if($signature.Status.ToString() -cne 'Valid' -or $null -eq $signature.SignerCertificate){throw 'MMAgent module signature unavailable'}\n" +
        "        $parts.Add((FileDigest $stream));$parts.Add((Digest ([Convert]::ToBase64String($signature.SignerCertificate.RawData))))\n" +
        "    }\n" +
        "    $settings=New-Object Xml.XmlReaderSettings\n" +
        "    $settings.DtdProcessing=[Xml.DtdProcessing]::Prohibit;$settings.XmlResolver=$null;$settings.MaxCharactersInDocument=131072\n" +
        "    $reader=[Xml.XmlReader]::Create($held[1],$settings)\n" +
        "    try{$xml=New-Object Xml.XmlDocument;$xml.XmlResolver=$null;$xml.Load($reader)}finally{$reader.Dispose()}\n" +
        "    $held[1].Position=0\n" +
        "    if($xml.DocumentElement.Class.ClassName -cne 'Root\\Microsoft\\Windows\\PS_MMAgent\\PS_MMAgent'){throw 'MMAgent CIM binding changed'}\n" +
        "    $module=@(Microsoft.PowerShell.Core\\Import-Module -Name $manifest -PassThru -Scope Local -ErrorAction Stop)\n" +
        "    if($module.Count -ne 1 -or $module[0].Name -cne 'MMAgent' -or $module[0].Guid.ToString() -cne 'e1383a06-d48b-45e0-81e4-5ead146e81a8' -or $module[0].Version.ToString() -cne '1.0'){throw 'MMAgent module identity unavailable'}\n" +
        "    $commands=@{}\n" +
        "    foreach($name in @('Get-MMAgent','Disable-MMAgent','Enable-MMAgent')){\n" +
        "        $command=$module[0].ExportedFunctions[$name]\n" +
        "        if($null -eq $command -or $command.Name -cne $name -or $command.CommandType.ToString() -cne 'Function' -or\n" +
        "            -not [String]::Equals($command.Module.Path,$binding,[StringComparison]::OrdinalIgnoreCase)){throw 'MMAgent exported command binding unavailable'}\n" +
        "        $commands[$name]=$command\n" +
        "    }\n" +
        "    $providerStamp=Digest ('MOLDS.MMAgent.ModuleBinding/1|'+($parts -join '|')+'|'+$module[0].Guid+'|'+$module[0].Version+'|'+[Environment]::OSVersion.Version+'|'+[Environment]::Version)\n" +
        "    Add-Type -AssemblyName System.Management -ErrorAction Stop\n" +
        "    $search=New-Object System.Management.ManagementObjectSearcher('SELECT UUID FROM Win32_ComputerSystemProduct')\n" +
        "    try{\n" +
        "        $rows=$search.Get();$uuids=New-Object 'System.Collections.Generic.List[string]'\n" +
        "        try{foreach($row in $rows){try{$uuids.Add([string]$row['UUID'])}finally{$row.Dispose()}}}finally{$rows.Dispose()}\n" +
        "        if($uuids.Count -ne 1){throw 'MMAgent machine identity unavailable'}\n" +
        "        $uuid=[Guid]::Parse($uuids[0])\n" +
        "        if($uuid -eq [Guid]::Empty -or $uuid.ToString('N') -eq ('f'*32)){throw 'MMAgent machine identity incomplete'}\n" +
        "    }finally{$search.Dispose()}\n" +
        "    function AcquireIdentity{\n" +
        "        $impersonated=[Security.Principal.WindowsIdentity]::GetCurrent($true)\n" +
        "        if($null -ne $impersonated){$impersonated.Dispose();throw 'MMAgent impersonation unavailable'}\n" +
        "        $user=[Security.Principal.WindowsIdentity]::GetCurrent()\n" +
        "        try{\n" +
        "            if($null -eq $user.User){throw 'MMAgent actor unavailable'}\n" +
        "            $principal=New-Object Security.Principal.WindowsPrincipal($user)\n" +
        "            if(-not $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)){throw 'MMAgent elevated execution unavailable'}\n" +
        "            for($i=0;$i -lt 4;$i++){\n" +
        "                if((FileDigest $held[$i]) -cne $parts[$i*2]){throw 'MMAgent module content changed'}\n" +
        "            }\n" +
        "            return [pscustomobject]@{\n" +
        "                MachineSha256=(Digest ('MOLDS.MMAgent.Machine/1|'+$uuid.ToString('D')+'|'+[Environment]::MachineName))\n" +
        "                ActorSha256=(Digest ('MOLDS.MMAgent.Actor/1|'+$user.User.Value+'|'+$user.AuthenticationType+'|'+$user.ImpersonationLevel))\n" +
        "                ProviderSha256=$providerStamp\n" +
        "                Feature='PageCombining'\n" +
        "            }\n" +
        "        }finally{$user.Dispose()}\n" +
        "    }\n" +
        "    $before=AcquireIdentity\n" +
        "    if($operation -cne 'Identity' -and ($before.MachineSha256 -cne $machine -or $before.ActorSha256 -cne $actor -or $before.ProviderSha256 -cne $provider)){throw 'MMAgent expected execution context changed'}\n" +
        "    $enabled=$null\n" +
        "    switch -CaseSensitive ($operation){\n" +
        "        'Identity'{}\n" +
        "        'Read'{\n" +
        "            $state=& $commands['Get-MMAgent'] -ErrorAction Stop\n" +
        "            $value=$state.PSObject.Properties['PageCombining']\n" +
        "            if($null -eq $value -or $value.Value -isnot [bool]){throw 'MMAgent selected Boolean unavailable'}\n" +
        "            $enabled=$value.Value\n" +
        "        }\n" +
        "        'Disable'{& $commands['Disable-MMAgent'] -PageCombining -ErrorAction Stop | Out-Null}\n" +
        "        'Enable'{& $commands['Enable-MMAgent'] -PageCombining -ErrorAction Stop | Out-Null}\n" +
        "        default{throw 'MMAgent operation outside acquired scope'}\n" +
        "    }\n" +
        "    $after=AcquireIdentity\n" +
        "    if($before.MachineSha256 -cne $after.MachineSha256 -or $before.ActorSha256 -cne $after.ActorSha256 -or $before.ProviderSha256 -cne $after.ProviderSha256){throw 'MMAgent context changed during operation'}\n" +
        "    [pscustomobject]@{schema=1;request=$request;operation=$operation;feature='PageCombining';before=$before;after=$after;enabled=$enabled} |\n" +
        "        Microsoft.PowerShell.Utility\\ConvertTo-Json -Compress -Depth 4\n" +
        "}finally{for($i=$held.Count-1;$i -ge 0;$i--){$held[$i].Dispose()}}";

    /// <summary>
    /// Private, so instances come from CreateNativePending or CreateForTesting.
    /// </summary>
    private WindowsMMAgentCommandChannel(Func<MMAgentChannelRequest, string, CancellationToken, ValueTask<WindowsCommandResult>> run) => _run = run;

    internal static WindowsMMAgentCommandChannel CreateNativePending()
    {
        var runner = new WindowsCommandRunner();
        // The boundary receives the native lease opener and a delegate that starts powershell.exe
        // by absolute path under the system directory, with -NoProfile and -NonInteractive,
        // passing the whole built script as the -Command argument.
        var boundary = new WindowsMMAgentProviderInvocation(WindowsMMAgentProviderLease.OpenNative, (request, script, token) =>
            runner.RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), ["-NoProfile", "-NonInteractive", "-Command", script], token));
        // The boundary's RunAsync becomes _run, so every ExecuteAsync call goes through it.
        return new WindowsMMAgentCommandChannel(boundary.RunAsync);
    }

    internal static WindowsMMAgentCommandChannel CreateForTesting(Func<MMAgentChannelRequest, string, CancellationToken, ValueTask<WindowsCommandResult>> run)
    {
        // A null runner is rejected here, so ExecuteAsync can call _run without a check.
        ArgumentNullException.ThrowIfNull(run);
        return new(run);
    }

    /// <summary>Establishes a fresh machine/actor/provider expectation.</summary>
    internal async ValueTask<MMAgentResourceIdentity> ReadIdentityAsync(CancellationToken token)
    {
        // A cancelled or failed wait drops the stored identity before rethrowing, so the next
        // operation needs a fresh read; Interlocked is used because the gate is not held at this
        // point.
        try { await _lane.WaitAsync(token); }
        catch { Interlocked.Exchange(ref _expected, null); throw; }
        try
        {
            // Cleared first, so a failed identity run leaves no stale expectation behind.
            _expected = null;
            // Identity requests carry no expected identity; ValidateRequest enforces that pairing.
            var result = await ExecuteAsync(new(Guid.NewGuid(), MMAgentChannelOperation.Identity, null), token);
            // Stores the after-identity as the expectation for one later operation and returns it.
            return _expected = result.Identity!;
        }
        finally { _lane.Release(); }
    }

    /// <summary>Recipe-router facade; the script text only selects the operation.</summary>
    internal async ValueTask<WindowsCommandResult> RunCompatibleAsync(string script, CancellationToken token)
    {
        // Exact ordinal string match: any other text, even with different spacing, goes to
        // RejectCommand, which clears the expectation and throws before the gate is taken.
        var operation = script switch
        {
            ReadCommand => MMAgentChannelOperation.Read,
            "Disable-MMAgent -PageCombining -ErrorAction Stop" => MMAgentChannelOperation.Disable,
            "Enable-MMAgent -PageCombining -ErrorAction Stop" => MMAgentChannelOperation.Enable,
            _ => RejectCommand()
        };
        try { await _lane.WaitAsync(token); }
        catch { Interlocked.Exchange(ref _expected, null); throw; }
        try
        {
            // A missing expectation means no identity read has happened since the last operation,
            // so the operation is refused.
            var expected = _expected ?? throw new InvalidDataException("A fresh MMAgent channel identity is required.");
            // Consumed before running, so the expectation is spent even if the run or the decode
            // throws.
            _expected = null;
            var result = await ExecuteAsync(new(Guid.NewGuid(), operation, expected), token);
            // Builds a zero-exit result. Read returns JSON in ReadCommand's shape, e.g.
            // {"property":"PageCombining","enabled":true}, while Disable and Enable return empty
            // output.
            return new(0, operation == MMAgentChannelOperation.Read
                ? JsonSerializer.Serialize(new { property = Feature, enabled = result.Enabled!.Value })
                : "", "");
        }
        finally { _lane.Release(); }
    }

    /// <summary>
    /// Given a return type so it can stand in a switch-expression arm; it throws on every call.
    /// </summary>
    private MMAgentChannelOperation RejectCommand()
    {
        Interlocked.Exchange(ref _expected, null);
        throw new InvalidDataException("The MMAgent channel command is outside its selected feature.");
    }

    private async ValueTask<Receipt> ExecuteAsync(MMAgentChannelRequest request, CancellationToken token)
    {
        // Checked before launching so a cancelled token starts no process.
        token.ThrowIfCancellationRequested();
        var result = await _run(request, BuildScript(request), token);
        // Checked again after the run, so cancellation that arrives during the run discards its
        // receipt.
        token.ThrowIfCancellationRequested();
        var (identity, enabled) = DecodeInvocation(request, result);
        return new(identity, enabled);
    }

    /// <summary>
    /// Reads the channel receipt of one invocation: a clean exit, exactly the receipt fields, this
    /// request's id, operation and feature, the same identity before and after the operation (the
    /// expected one when the request carried it), and a Boolean for Read only.
    /// </summary>
    internal static (MMAgentResourceIdentity Identity, bool? Enabled) DecodeInvocation(MMAgentChannelRequest request, WindowsCommandResult result)
    {
        // Rechecks the request because this static method is reachable directly, not only through
        // ExecuteAsync.
        ValidateRequest(request);
        ArgumentNullException.ThrowIfNull(result);
        // Any non-blank stderr counts as failure even with exit code 0; the exception keeps only
        // the code and a flag, not the text.
        var errorOutput = !string.IsNullOrWhiteSpace(result.StandardError);
        if (result.ExitCode != 0 || errorOutput)
        {
            throw new MMAgentProviderCommandException(result.ExitCode, errorOutput);
        }

        // Size is checked before parsing, so an oversize receipt is refused without parsing it.
        if (string.IsNullOrWhiteSpace(result.StandardOutput) || result.StandardOutput.Length > 65536)
        {
            throw new InvalidDataException("The MMAgent channel receipt is missing or oversized.");
        }

        using var document = JsonDocument.Parse(result.StandardOutput);
        var root = document.RootElement;
        // The root must have exactly these seven names: no more, no fewer, no repeats.
        Fields(root, "schema", "request", "operation", "feature", "before", "after", "enabled");
        // Ties the receipt to this call: the request id in 32-digit N form as BuildScript wrote
        // it, the operation as its enum name, and the feature. A schema other than the integer 1
        // is rejected.
        if (root.GetProperty("schema") is not { ValueKind: JsonValueKind.Number } schema || !schema.TryGetInt32(out var version) || version != 1 ||
            root.GetProperty("request").GetString() != request.RequestId.ToString("N") ||
            root.GetProperty("operation").GetString() != request.Operation.ToString() ||
            root.GetProperty("feature").GetString() != Feature)
        {
            throw new InvalidDataException("The MMAgent channel receipt belongs to another request.");
        }

        var before = Identity(root.GetProperty("before"));
        var after = Identity(root.GetProperty("after"));
        // Before and after must match each other and, for non-Identity requests, also the expected
        // identity from the last identity read.
        if (before != after || (request.Expected is { } expected && before != expected))
        {
            throw new InvalidDataException("The MMAgent execution context changed during the operation.");
        }

        var enabled = root.GetProperty("enabled");
        // Read must report true or false, and Identity, Disable and Enable must report null; any
        // other mix throws. For example, a Disable receipt with enabled=false is rejected.
        bool? value = enabled.ValueKind switch
        {
            JsonValueKind.True or JsonValueKind.False when request.Operation == MMAgentChannelOperation.Read => enabled.GetBoolean(),
            JsonValueKind.Null when request.Operation != MMAgentChannelOperation.Read => null,
            _ => throw new InvalidDataException("The MMAgent channel receipt state does not fit its operation."),
        };
        // Returns the after-identity, which equals before at this point.
        return (after, value);
    }

    private static MMAgentResourceIdentity Identity(JsonElement element)
    {
        // Identity objects must have exactly these four properties before deserialization.
        Fields(element, "MachineSha256", "ActorSha256", "ProviderSha256", "Feature");
        var value = JsonSerializer.Deserialize<MMAgentResourceIdentity>(element.GetRawText())
            ?? throw new InvalidDataException();
        // Each half of the receipt is validated against Feature on its own.
        value.Validate(Feature);
        return value;
    }

    private static void Fields(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
        // Reads at most one name past the expected count, so an oversized object is caught without
        // enumerating it fully: with seven names, an eighth property gives length 8 and fails.
        var actual = element.EnumerateObject().Take(names.Length + 1).Select(p => p.Name).ToArray();
        // Distinct catches repeated names, which the set comparison alone would miss; ordinal
        // comparison keeps names case-sensitive. For example, seven entries with schema twice give
        // six distinct names and fail.
        if (actual.Length != names.Length || actual.Distinct(StringComparer.Ordinal).Count() != actual.Length ||
            !actual.ToHashSet(StringComparer.Ordinal).SetEquals(names)) throw new InvalidDataException();
    }

    internal static string BuildScript(MMAgentChannelRequest request)
    {
        ValidateRequest(request);
        var expected = request.Expected;
        // Values go into single-quoted PowerShell strings: the request id as 32 hex digits, the
        // operation as its enum name, and the three expected hashes. Identity requests have no
        // expected identity, and the script skips the comparison for that operation.
        return $"$request='{request.RequestId:N}';$operation='{request.Operation}';$machine='{expected?.MachineSha256}';$actor='{expected?.ActorSha256}';$provider='{expected?.ProviderSha256}';\n" +
               Body;
    }

    internal static void ValidateRequest(MMAgentChannelRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Identity must come without an expected identity and every other operation with one,
        // which the inequality of the two tests expresses. An empty request id is refused because
        // receipts are matched by id.
        if (request.RequestId == Guid.Empty || !Enum.IsDefined(request.Operation) ||
            (request.Operation == MMAgentChannelOperation.Identity) != (request.Expected is null))
            throw new InvalidDataException("The MMAgent invocation scope is incomplete.");
        // An expected identity must also pass Validate for this feature.
        request.Expected?.Validate(Feature);
    }

    /// <summary>
    /// Carries the decoded identity and Read state from ExecuteAsync to its two callers.
    /// </summary>
    private sealed record Receipt(MMAgentResourceIdentity Identity, bool? Enabled);
}

/// <summary>Operation failure without command output or native details.</summary>
internal sealed class MMAgentProviderCommandException(int exitCode, bool errorOutputPresent)
    : IOException("MMAgent channel command failed.")
{
    /// <summary>
    /// The exit code and a stderr-presence flag are kept; the stderr text itself is not.
    /// </summary>
    internal int ExitCode { get; } = exitCode;
    internal bool ErrorOutputPresent { get; } = errorOutputPresent;
}
