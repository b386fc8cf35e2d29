/*
 * Reads, writes and restores the system resources an application optimization changes: registry
 * values, service Start values and runtime state, scheduled task enablement, quarantined files and
 * folders, and running processes. Registry access opens the 64-bit view explicitly, and task state
 * goes through schtasks.exe resolved from the system directory with a ten-second deadline. The
 * service runtime audit reads one service four times in a fixed order, through native,
 * runtime-only and compatibility routes, and classifies the combined readings. Two internal
 * constructors swap the real transports for injected delegates and reject definitions that would
 * need routes those delegates do not cover.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// The caller supplies both the kill and wait actions, so no process lookup happens here; kill
    /// gets the definition's CloseProcessTree flag, and a wait that reports false after 5000 ms
    /// becomes a TimeoutException naming the process.
    /// </summary>
    internal void CloseSelectedProcess(string processName, Action<bool> kill, Func<int, bool> waitForExit)
    { ArgumentNullException.ThrowIfNull(kill); ArgumentNullException.ThrowIfNull(waitForExit); kill(_definition.CloseProcessTree); if(!waitForExit(5000)) throw new TimeoutException(processName+" did not close within five seconds."); }
    /// <summary>
    /// Balanced with no INI or quarantine work only touches values that can change while the
    /// application runs.
    /// </summary>
    private static bool RequiresProcessClosure(ApplicationOptimizationBackup backup)=>backup.Level>ApplicationOptimizationLevel.Balanced||backup.IniFiles.Count>0||backup.Quarantine.Count>0;
    /// <summary>
    /// Names are deduplicated case-insensitively first, so "App" and "app" are queried once; a name
    /// is reported when at least one matching process exists, and every Process object is disposed
    /// because only the count is used.
    /// </summary>
    private IReadOnlyList<string> GetRunningProcessNames(){var results=new List<string>();foreach(string name in _definition.ProcessNames.Distinct(StringComparer.OrdinalIgnoreCase)){var processes=Process.GetProcessesByName(name);if(processes.Length>0)results.Add(name);foreach(var process in processes)process.Dispose();}return results;}
    /// <summary>
    /// True only when the key exists, the value reads back as an int equal to DesiredValue, and its
    /// stored kind is DWord; a missing key or value yields false rather than an exception.
    /// </summary>
    private static bool RegistryEqualsDesired(ApplicationRegistrySnapshot target){using var hive=RegistryKey.OpenBaseKey(target.Hive,RegistryView.Registry64);using var key=hive.OpenSubKey(target.KeyPath,false);return key?.GetValue(target.ValueName,null,RegistryValueOptions.DoNotExpandEnvironmentNames) is int actual&&actual==target.DesiredValue&&key.GetValueKind(target.ValueName)==RegistryValueKind.DWord;}
    private static bool RegistryMatchesSnapshot(ApplicationRegistrySnapshot target)
    {
        // The 64-bit view is requested explicitly, so this read sees the same keys that the write
        // and restore methods here change, whatever the bitness of the process.
        using var hive=RegistryKey.OpenBaseKey(target.Hive,RegistryView.Registry64);
        using var key=hive.OpenSubKey(target.KeyPath,false);
        // Registry value names are case-insensitive, so existence is tested with an ignore-case
        // comparison; a missing key counts as a missing value.
        bool exists=key?.GetValueNames().Contains(target.ValueName,StringComparer.OrdinalIgnoreCase)==true;
        // A snapshot of a value that did not exist matches only while the value is still absent.
        if(!target.Existed)return !exists;
        // A kind change fails the match even when the data would look equal, for example String
        // "1" against DWord 1.
        if(!exists||key is null||key.GetValueKind(target.ValueName)!=target.Kind)return false;
        // Environment names are left unexpanded so an ExpandString is compared by its stored text,
        // such as "%TEMP%\x", not the expanded path.
        object? actual=key.GetValue(target.ValueName,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Binary data is compared as Base64 text against the stored Base64; DWord and QWord
        // compare against the same IntegerValue, so a null IntegerValue never matches, and any
        // kind not listed never matches.
        return target.Kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString => string.Equals(actual as string,target.StringValue,StringComparison.Ordinal),
            RegistryValueKind.MultiString => actual is string[] values&&target.StringArrayValue is not null&&values.SequenceEqual(target.StringArrayValue,StringComparer.Ordinal),
            RegistryValueKind.Binary => actual is byte[] bytes&&target.BinaryBase64 is not null&&Convert.ToBase64String(bytes).Equals(target.BinaryBase64,StringComparison.Ordinal),
            RegistryValueKind.DWord=>actual is int dword&&dword==target.IntegerValue,
            RegistryValueKind.QWord=>actual is long qword&&qword==target.IntegerValue,
            _=>false
        };
    }
    /// <summary>
    /// CreateSubKey opens the key or creates the whole path if it is missing; a null result becomes
    /// an InvalidOperationException.
    /// </summary>
    private static void WriteRegistryDword(RegistryHive hive,string keyPath,string valueName,int value){using var root=RegistryKey.OpenBaseKey(hive,RegistryView.Registry64);using var key=root.CreateSubKey(keyPath,writable:true)??throw new InvalidOperationException("Registry key '"+keyPath+"' could not be opened.");key.SetValue(valueName,value,RegistryValueKind.DWord);}
    private static void RestoreRegistry(ApplicationRegistrySnapshot target)
    {
        using var hive=RegistryKey.OpenBaseKey(target.Hive,RegistryView.Registry64);
        // The key is opened with create semantics, so restoring a value whose key has vanished
        // recreates the key first.
        using var key=hive.CreateSubKey(target.KeyPath,writable:true)??throw new InvalidOperationException("Registry key '"+target.KeyPath+"' could not be opened.");
        // An original that did not exist is restored by deleting the value; a value already gone
        // is not an error.
        if(!target.Existed){key.DeleteValue(target.ValueName,throwOnMissingValue:false);return;}
        // Missing payloads fall back to an empty string, empty array, empty bytes or zero. The
        // DWord cast is checked, so an IntegerValue of 4294967295 throws OverflowException instead
        // of wrapping to -1.
        object value=target.Kind switch
        {
            RegistryValueKind.String or RegistryValueKind.ExpandString=>target.StringValue??string.Empty,
            RegistryValueKind.MultiString=>target.StringArrayValue?.ToArray()??Array.Empty<string>(),
            RegistryValueKind.Binary=>Convert.FromBase64String(target.BinaryBase64??string.Empty),
            RegistryValueKind.DWord=>checked((int)(target.IntegerValue??0)),
            RegistryValueKind.QWord=>target.IntegerValue??0,
            _=>throw new InvalidDataException($"Registry kind '{target.Kind}' is not supported by this backup.")
        };
        // Writing with the captured kind keeps an ExpandString or MultiString the same type it was
        // before.
        key.SetValue(target.ValueName,value,target.Kind);
    }
    private static int? ReadServiceStart(string serviceName)
    {
        // The key may be null; the lambdas dereference it only after ReadServiceStartValue has
        // seen keyExists as true.
        using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\"+serviceName,false);
        return ReadServiceStartValue(
            key is not null,
            () => key!.GetValueNames(),
            () => key!.GetValueKind("Start"),
            () => key!.GetValue("Start", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
    }

    /// <summary>
    /// Reads are taken as delegates and run in a fixed order: names, then kind, then value. It
    /// returns null for a missing key or missing Start value. For example, names ["Type","start"]
    /// with kind DWord and value 4 return 4, while a value of 5 or a non-DWord kind throws
    /// InvalidDataException.
    /// </summary>
    internal static int? ReadServiceStartValue(
        bool keyExists,
        Func<IEnumerable<string>> readNames,
        Func<RegistryValueKind> readKind,
        Func<object?> readValue)
    {
        ArgumentNullException.ThrowIfNull(readNames);
        ArgumentNullException.ThrowIfNull(readKind);
        ArgumentNullException.ThrowIfNull(readValue);
        // This check comes after the null guards but before any delegate is invoked, so an absent
        // key never triggers a read.
        if(!keyExists)return null;
        string[]? names=readNames()?.ToArray()
            ?? throw new InvalidDataException("The service value enumeration is incomplete.");
        // A null name or a case-insensitive duplicate, such as ["Start","START"] where Distinct
        // gives 1 against a length of 2, marks the enumeration as malformed.
        if(names.Any(static name=>name is null)
            ||names.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length)
            throw new InvalidDataException("The service value enumeration is malformed.");
        if(!names.Contains("Start",StringComparer.OrdinalIgnoreCase))return null;
        if(readKind()!=RegistryValueKind.DWord)
            throw new InvalidDataException("The existing service Start value is not a DWORD.");
        // Only 0 through 4 are accepted; anything else, or a value that does not read as an int,
        // throws.
        if(readValue() is not int raw||raw is < 0 or > 4)
            throw new InvalidDataException("The existing service Start DWORD cannot be read completely.");
        return raw;
    }
    private static void WriteServiceStart(string serviceName,int value)
    {
        throw new InvalidOperationException("A qualified SCM service configuration transport is not available.");
    }
    private static void RestoreServiceStart(ApplicationServiceSnapshot service)
    {
        throw new InvalidOperationException("Legacy service originals are preserved,but a qualified SCM recovery transport is not available.");
    }
    private static bool IsServiceRunning(string serviceName)=>ServiceRuntime.ReadStableRunning(serviceName);
    private static bool WaitForServiceState(string serviceName,bool shouldBeRunning)=>ServiceRuntime.WaitForState(serviceName,shouldBeRunning);
    /// <summary>
    /// The recursive iterator is lazy, so ToArray runs it to completion before the using statement
    /// disposes the root key; a missing Tree key yields no paths.
    /// </summary>
    private static IEnumerable<string> EnumerateTaskPaths(){using var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Schedule\\TaskCache\\Tree",false);return key is null?Array.Empty<string>():EnumerateTaskPaths(key,string.Empty).ToArray();}
    /// <summary>
    /// Each path is built as parent plus a backslash and the subkey name, so a top-level "Foo"
    /// becomes "\Foo" and a nested one "\Folder\Foo". A subkey with an Id value is reported as a
    /// task and still descended; a subkey without one is only descended, and one that cannot be
    /// opened is skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateTaskPaths(RegistryKey key,string parent){foreach(string nameValue in key.GetSubKeyNames()){string? name=nameValue;
        using var child=key.OpenSubKey(name,false);if(child is null)continue;string path=parent+"\\"+name;if(child.GetValue("Id")is not null)yield return path;foreach(var nested in EnumerateTaskPaths(child,path))yield return nested;}}
    private static bool? ReadTaskEnabled(string taskPath)=>ReadTaskEnabledCompatibility(taskPath);
    internal static bool? ReadTaskEnabledReadOnlyAudit(
        string taskPath,
        Action<ApplicationTaskReadChannel>? observeChannel)=>
        TaskState.ReadEnabled(taskPath,observeChannel:observeChannel);
    /// <summary>
    /// Each call opens its own scheduler session and disposes it once the single read returns.
    /// </summary>
    private static Molds.Platform.Windows.Interop.WindowsScheduledTaskState ReadNativeTaskState(
        string path,
        CancellationToken cancellationToken)
    {
        using var session=Molds.Platform.Windows.Interop.WindowsTaskSchedulerSession.Open();
        return session.Read(path,cancellationToken);
    }
    internal static bool? ReadTaskEnabledCompatibility(string taskPath)
    {
        var result=RunWindowsTool("schtasks.exe",["/Query","/TN",taskPath,"/XML"]);
        // A failing exit code or blank XML gives null (unknown) rather than false, leaving the
        // enabled state to the XML parser only when output exists.
        if(result.ExitCode!=0||string.IsNullOrWhiteSpace(result.Output))return null;
        return ApplicationTaskXmlStateParser.ParseEnabled(result.Output);
    }
    /// <summary>
    /// Success is judged by exit code 0 alone; the tool's text output is ignored.
    /// </summary>
    private static bool SetTaskEnabled(string taskPath,bool enabled)=>RunWindowsTool("schtasks.exe",["/Change","/TN",taskPath,enabled?"/Enable":"/Disable"]).ExitCode==0;
    /// <summary>
    /// The default route uses a fresh WindowsCommandRunner with a ten-second deadline.
    /// </summary>
    private static ToolResult RunWindowsTool(string fileName,IReadOnlyList<string> arguments)=>RunWindowsTool(fileName,arguments,new Molds.Platform.Windows.Processes.WindowsCommandRunner().RunAsync,TimeSpan.FromSeconds(10));
    internal static ToolResult RunWindowsTool(
        string fileName,
        IReadOnlyList<string> arguments,
        Func<string,IReadOnlyList<string>,CancellationToken,ValueTask<Molds.Platform.Windows.Processes.WindowsCommandResult>> runCommand,
        TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(runCommand);
        // The tool is resolved against the system directory, so a bare name like "sc.exe" is not
        // looked up on PATH.
        string executable=Path.Combine(Environment.SystemDirectory,fileName);
        using var deadline=new CancellationTokenSource(timeout);

        try
        {
            // The async runner is started on the thread pool and waited synchronously, which lets
            // the synchronous callers here use it.
            var result=Task.Run(async()=>await runCommand(executable,arguments,deadline.Token)
                .ConfigureAwait(false)).GetAwaiter().GetResult();
            // Output joins standard output and standard error with a newline and trims the ends;
            // standard output is also kept on its own for callers that need only that stream.
            return new(result.ExitCode,(result.StandardOutput+"\n"+result.StandardError).Trim(),result.StandardOutput);
        }
        catch(OperationCanceledException) when(deadline.IsCancellationRequested)
        {
            // Only cancellation from this method's own deadline becomes the -1 timeout result,
            // which carries no standard output; other exceptions propagate.
            return new(-1,"The Windows tool timed out.",null);
        }
    }
    private IReadOnlyList<string> ExpandPathPattern(string pattern)=>_paths.Expand(pattern);
    private string CreateQuarantinePath(Guid transactionId,string originalPath)
    {
        // The root sits under local application data, then a folder for the transaction id as 32
        // hex digits with no hyphens, then the definition id with dots turned into hyphens, so
        // "a.b" becomes "a-b".
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MoldsTweaksSuite","AppQuarantine",transactionId.ToString("N",CultureInfo.InvariantCulture),_definition.Id.Replace('.', '-'));
        // The first 16 hex digits of the SHA-256 of the original path's UTF-8 bytes separate
        // same-named items from different folders; the path is hashed as given, so spelling
        // differences give different folders.
        string parent=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(originalPath)))[..16];
        return Path.Combine(root,parent,Path.GetFileName(originalPath));
    }
    private static void MoveToQuarantine(ApplicationQuarantineSnapshot item)
    {
        // A missing original is a no-op, so nothing is moved and no error is raised.
        if(!PathExists(item.OriginalPath))return;
        // An existing destination stops the move instead of overwriting or merging with earlier
        // quarantined content.
        if(PathExists(item.QuarantinePath))throw new IOException("Quarantine destination already exists for '"+item.OriginalPath+"'.");
        Directory.CreateDirectory(Path.GetDirectoryName(item.QuarantinePath)??throw new InvalidDataException("The quarantine destination has no parent directory."));
        // The snapshot's IsDirectory flag, not the current file system, chooses between a
        // directory move and a file move.
        if(item.IsDirectory)Directory.Move(item.OriginalPath,item.QuarantinePath);else File.Move(item.OriginalPath,item.QuarantinePath);
    }
    private static void RestoreFromQuarantine(ApplicationQuarantineSnapshot item)
    {
        // The original parent folder is recreated first because it may have been removed while the
        // item was quarantined.
        Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)??throw new InvalidDataException("The original application path has no parent directory."));
        if(item.IsDirectory)Directory.Move(item.QuarantinePath,item.OriginalPath);else File.Move(item.QuarantinePath,item.OriginalPath);
    }
    /// <summary>
    /// The extension is stripped first, so "de-DE.pak" is tested as "de-DE". With a UI culture of
    /// de-DE, names en-US, de-DE, de-AT and de are preserved, while fr-FR is not.
    /// </summary>
    private static bool IsPreservedLocale(string path)
    {
        string name=Path.GetFileNameWithoutExtension(path);
        string culture=CultureInfo.CurrentUICulture.Name;
        string iso=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return name.StartsWith("en",StringComparison.OrdinalIgnoreCase)||name.Equals(culture,StringComparison.OrdinalIgnoreCase)||name.StartsWith(iso+"-",StringComparison.OrdinalIgnoreCase)||name.Equals(iso,StringComparison.OrdinalIgnoreCase);
    }
    private static bool IsDescendant(string candidate,string parent)
    {
        // A trailing separator is appended so "C:\App" does not claim "C:\Apples", and the parent
        // folder itself is not its own descendant; both sides are made full paths and compared
        // ignoring case.
        string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent))+Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(root,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Uses the Windows simple wildcard rules for * and ?, ignoring case by default.
    /// </summary>
    private static bool Matches(string pattern,string value)=>FileSystemName.MatchesSimpleExpression(pattern,value);
    private static bool PathExists(string path)=>File.Exists(path)||Directory.Exists(path);
    /// <summary>
    /// InvalidDataException derives from IOException and ObjectDisposedException from
    /// InvalidOperationException, so both also count as expected here.
    /// </summary>
    private static bool IsExpectedMutationException(Exception exception)=>
        exception is UnauthorizedAccessException or System.Security.SecurityException
        or IOException or InvalidOperationException or TimeoutException or Win32Exception or NotSupportedException;
    internal static (int ExitCode,string Output)SelectServiceQueryObservation(
        ToolResult result)=>(result.ExitCode,result.StandardOutput??string.Empty);
    private static (int ExitCode,string Output)ReadServiceCompatibilityQuery(
        string serviceName)
    {
        return SelectServiceQueryObservation(RunWindowsTool(
            "sc.exe",[ "query",serviceName ]));
    }
    /// <summary>
    /// Wires the audit to the native status probe, ServiceRuntime.ReadState, an "sc query" run and
    /// the UTC clock.
    /// </summary>
    internal static ApplicationServiceRuntimeReadAudit ObserveServiceRuntimeReadOnly(
        string serviceName,CancellationToken token=default)=>
        ObserveServiceRuntimeReadOnly(
            serviceName,
            Molds.Platform.Windows.Interop.WindowsServiceStatusProbe.ReadObservation,
            ServiceRuntime.ReadState,ReadServiceCompatibilityQuery,
            ()=>DateTimeOffset.UtcNow,token);

    internal static ApplicationServiceRuntimeReadAudit ObserveServiceRuntimeReadOnly(
        string serviceName,
        Func<string,Molds.Platform.Windows.Interop.ServiceStatusObservation> native,
        Func<string,int> runtime,
        Func<string,(int ExitCode,string Output)> compatibility,
        Func<DateTimeOffset> clock,
        CancellationToken token=default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        ArgumentNullException.ThrowIfNull(native);ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(compatibility);ArgumentNullException.ThrowIfNull(clock);
        token.ThrowIfCancellationRequested();
        // The overall start is taken before any read, so the validity check can require the end to
        // come at or after it.
        DateTimeOffset started=clock();
        // Each call takes its own start and end timestamps so the ordering check can compare
        // reads. A native or runtime failure never escapes: error 1060 becomes "ConfirmedAbsent",
        // other Win32 errors keep their error code, and any other exception becomes a plain
        // "Failed" point. The runtime route reads only the state, so it accepts no controls and
        // its state is judged by the same rules as a native one.
        ApplicationServiceReadPoint First(
            bool assertCancellation,bool populateQueryFault,bool runtimeRoute=false)
        {
            if(assertCancellation)token.ThrowIfCancellationRequested();
            DateTimeOffset readStarted=clock(),readEnded;
            ApplicationServiceReadPoint point;
            try
            {
                // The runtime route builds an observation from the integer state alone, with both
                // timestamps equal to readStarted, a Complete stage and every other field zero.
                // The cast to uint is checked, so a negative runtime state throws
                // OverflowException and is recorded as Failed.
                var observation=runtimeRoute
                    ? new Molds.Platform.Windows.Interop.ServiceStatusObservation(serviceName,readStarted,readStarted,
                        Molds.Platform.Windows.Interop.ServiceStatusReadStage.Complete,
                        new(0,checked((uint)runtime(serviceName)),0,0,0,0,0,0,0),null)
                    : native(serviceName);
                readEnded=clock();
                point=new(readStarted,readEnded,observation.RawState,
                    observation.EffectiveState,null,observation.RawState,
                    observation.CanStart,observation.CanContinue,
                    observation.CanPause,observation.CanStop,null);
            }
            catch(Win32Exception exception)when(exception.NativeErrorCode==1060)
            {
                readEnded=clock();
                point=new(readStarted,readEnded,null,"ConfirmedAbsent",1060,
                    extendedErrorCode:exception.ErrorCode);
            }
            catch(Win32Exception exception)
            {
                readEnded=clock();
                point=new(readStarted,readEnded,null,"Failed",null,
                    extendedErrorCode:exception.ErrorCode);
            }
            catch
            {
                readEnded=clock();
                point=new(readStarted,readEnded,null,"Failed",null);
            }
            // Only the queryFault read goes on to run the compatibility query; the other three
            // return here after a final cancellation check.
            if(!populateQueryFault)
                {
                    token.ThrowIfCancellationRequested();
                    return point;
                }
            token.ThrowIfCancellationRequested();
            // An exception from the compatibility call is not caught here and ends the audit; its
            // text output is discarded.
            var compatibilityResult=compatibility(serviceName);token.ThrowIfCancellationRequested();
            // The end time is taken again so the point's span covers the tool run, and the tool's
            // exit code is stored as the point's query code.
            readEnded=clock();
            var (query,_)=compatibilityResult;
            point=new(readStarted,readEnded,point.RawState,point.Status,
                query,point.TransitionState,point.CanStart,
                point.CanContinue,point.CanPause,point.CanStop,
                point.ExtendedErrorCode);
            return point;
        }
        // Reads run in the order before, runtime-only, native plus compatibility query, after;
        // only the first and last check cancellation before they start.
        ApplicationServiceReadPoint before=First(true,false);
        ApplicationServiceReadPoint query=First(false,false,true);
        ApplicationServiceReadPoint queryFault=First(false,true);
        ApplicationServiceReadPoint after=First(true,false);
        token.ThrowIfCancellationRequested();
        DateTimeOffset ended=clock();
        var points=new[]{before,query,queryFault,after};
        // Valid means the overall span and every point's span run forward, and each point ends no
        // later than the next one starts.
        bool valid=ended>=started&&points.All(static point=>
            point.EndedUtc>=point.StartedUtc)
            &&points.Zip(points.Skip(1)).All(static pair=>
                pair.First.EndedUtc<=pair.Second.StartedUtc);
        // Stable requires all four points to report "Stable" with CanStart set and no continue,
        // pause or stop control.
        bool stable=valid&&points.All(static point=>
            point.Status=="Stable"
                &&point.CanStart&&!point.CanContinue
                &&!point.CanPause&&!point.CanStop);
        // This pattern describes a service that does not exist: the native reads return 1060, the
        // runtime-only read fails, and the compatibility query exits with 1060.
        bool queryFaultValid=valid&&before.Status=="ConfirmedAbsent"
            &&after.Status=="ConfirmedAbsent"
            &&query.Status=="Failed"
            &&queryFault.Status=="ConfirmedAbsent"
            &&queryFault.QueryExitCode==1060;
        // Stable wins over the absence pattern, and anything else is reported as
        // "IncompleteOrChanged".
        return new ApplicationServiceRuntimeReadAudit(
            serviceName,started,ended,
            stable?"ObservedStableAcrossReadRoutes"
                : queryFaultValid?"NativeAbsenceObservedAndRejectedByRuntime"
                : "IncompleteOrChanged",
            before,query,queryFault,after);
    }
    /// <summary>
    /// Accepts a definition only if it touches services alone; every one of the six service
    /// delegates must be non-null.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,Func<ApplicationOptimizationLevel,Guid,ApplicationOptimizationBackup> captureBackupState,ApplicationServiceOperations serviceOperations):this(definition,captureBackupState)
    {
        _serviceOperations=serviceOperations??throw new ArgumentNullException(nameof(serviceOperations));
        ArgumentNullException.ThrowIfNull(serviceOperations.ReadStart);ArgumentNullException.ThrowIfNull(serviceOperations.ReadRunning);
        ArgumentNullException.ThrowIfNull(serviceOperations.WriteStart);ArgumentNullException.ThrowIfNull(serviceOperations.RestoreStart);
        ArgumentNullException.ThrowIfNull(serviceOperations.RequestRuntime);ArgumentNullException.ThrowIfNull(serviceOperations.WaitForState);
        _syntheticServiceTransport=true;
        // Any process, registry, task, INI or quarantine target makes construction fail, so the
        // injected transport never meets a route it cannot serve.
        if(definition.ProcessNames.Count!=0||definition.RegistryTargets.Count!=0||definition.TaskTargets.Count!=0||definition.IniTargets.Count!=0||definition.QuarantineTargets.Count!=0)throw new InvalidDataException("Synthetic service transport is service-only.");
    }
    /// <summary>
    /// The registry and service routes are injected here; task operations are optional, and when
    /// they are given, the definition may also carry task targets.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,Func<ApplicationOptimizationLevel,Guid,ApplicationOptimizationBackup> captureBackupState,Func<ApplicationRegistrySnapshot,bool> matchesOriginal,Func<ApplicationRegistrySnapshot,bool> equalsDesired,Action<ApplicationRegistrySnapshot> writeRegistry,Action<ApplicationRegistrySnapshot> restoreRegistry,ApplicationServiceOperations services,ApplicationTaskOperations? tasks=null):this(definition,captureBackupState)
    {
        _rollbackRegistryMatchesSnapshot=matchesOriginal??throw new ArgumentNullException(nameof(matchesOriginal));_rollbackRegistryEqualsDesired=equalsDesired??throw new ArgumentNullException(nameof(equalsDesired));_applyWriteRegistry=writeRegistry??throw new ArgumentNullException(nameof(writeRegistry));_rollbackRestoreRegistry=restoreRegistry??throw new ArgumentNullException(nameof(restoreRegistry));_serviceOperations=services??throw new ArgumentNullException(nameof(services));
        ArgumentNullException.ThrowIfNull(services.ReadStart);ArgumentNullException.ThrowIfNull(services.ReadRunning);ArgumentNullException.ThrowIfNull(services.WriteStart);ArgumentNullException.ThrowIfNull(services.RestoreStart);ArgumentNullException.ThrowIfNull(services.RequestRuntime);ArgumentNullException.ThrowIfNull(services.WaitForState);
        if(tasks is not null)
            {ArgumentNullException.ThrowIfNull(tasks.ReadEnabled);ArgumentNullException.ThrowIfNull(tasks.SetEnabled);_taskOperations=tasks;_syntheticTaskTransport=true;}
        if(definition.ProcessNames.Count!=0||(tasks is null&&definition.TaskTargets.Count!=0)||definition.IniTargets.Count!=0||definition.QuarantineTargets.Count!=0)throw new InvalidDataException("Synthetic Registry/service transport excludes other resource routes.");
        // Clearing the native-forward reason marks forward dispatch as available through the
        // injected routes.
        _syntheticRegistryServiceTransport=true;_nativeForwardUnavailableReason=null;
    }
    /// <summary>
    /// When configuration changes are unsupported, a service needs an unavailable change unless its
    /// original Start value existed, already equalled the disabled value and it was not running;
    /// one such service is enough to return true.
    /// </summary>
    private bool RequiresUnavailableServiceMutation(ApplicationOptimizationBackup backup)
    { if(_serviceOperations.ConfigurationMutationSupported)return false;
      return backup.Services.Any(static service=>!service.StartValueExisted||
        service.StartValue!=Molds.Platform.Windows.Interop.ServiceConfigurationNativeApi.ServiceDisabled||service.WasRunning); }
    private void ValidateTaskOriginal(ApplicationTaskSnapshot original,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool? enabled=_taskOperations.ReadEnabled(original.TaskPath);
        cancellationToken.ThrowIfCancellationRequested();
        // An unreadable state (null) is treated the same as a changed one, and both block
        // dispatch.
        if(enabled is null||enabled.Value!=original.WasEnabled)
            throw new InvalidOperationException("The captured task Enabled original changed or could not be read before dispatch.");
    }
    private void ValidateRegistryOriginal(ApplicationRegistrySnapshot original,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked on both sides of the injected comparison, so a cancelled
        // dispatch stops before and after this read.
        bool matches=_rollbackRegistryMatchesSnapshot(original);
        cancellationToken.ThrowIfCancellationRequested();
        if(!matches)
            throw new InvalidOperationException("The captured Registry original changed before dispatch.");
    }
}
