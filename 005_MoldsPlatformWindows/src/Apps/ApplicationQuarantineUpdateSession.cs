/*
 * Holds leases on the source, its parent and the target's parent so that one no-replace rename of
 * the source to the target leaf can be observed before and after. The calls must come in order:
 * Open, ObserveSource until complete, RenameToSelectedLeafNoReplace once, ObserveEnteredOutput
 * once if the native call was entered, then Dispose. Each step rechecks that the context still
 * equals the one captured at construction. The public steps run under _gate, and Close releases
 * the read phase and then every owned lease in reverse.
 */
using Molds.Core.Contracts;
namespace Molds.Platform.Windows.Apps;
internal sealed class ApplicationQuarantineUpdateSession : IApplicationQuarantineResourceSession,IDisposable
{ private readonly string _originalSource,_originalTarget;private readonly ApplicationQuarantineReadScope _scope;private readonly ApplicationPathPatternReader _paths;private readonly Func<CancellationToken,ApplicationIniFileContext> _context;private readonly ApplicationIniFileContext _expected;private readonly IApplicationQuarantineObjectApi _api;private readonly WindowsApplicationQuarantineRename.RenameCall _rename;private readonly IClock _clock;private readonly CancellationToken _operationToken;
 /// <summary>
 /// _currentSource starts at the source path and moves to the target path if the output phase finds
 /// the object there.
 /// </summary>
 private WindowsApplicationQuarantineObjectLease _source=null!,_targetParent=null!;private ApplicationQuarantineReadSession? _phase;private bool _closed,_sourceObserved,_attempted,_entered,_outputObserved;private string _currentSource;
 /// <summary>
 /// _owned keeps every lease in opening order so Close can dispose them in reverse. _parents maps
 /// directory paths to leases that the read phase reuses.
 /// </summary>
 private readonly object _gate=new();private readonly Dictionary<string,WindowsApplicationQuarantineObjectLease> _parents=new(StringComparer.Ordinal);private readonly List<WindowsApplicationQuarantineObjectLease> _owned=[];
 private ApplicationQuarantineUpdateSession(string source,string target,ApplicationQuarantineReadScope scope,ApplicationPathPatternReader paths,Func<CancellationToken,ApplicationIniFileContext> context,IApplicationQuarantineObjectApi api,WindowsApplicationQuarantineRename.RenameCall rename,IClock clock,CancellationToken token)
 { _originalSource=_currentSource=source;_originalTarget=target;_scope=scope;_paths=paths;_context=context;_api=api;_rename=rename;_clock=clock;_operationToken=token;
  // Paths are validated for the scope's kind before any lease exists, and the expected context is
  // captured last.
  scope.Validate();ApplicationQuarantineSnapshot roots=new(){OriginalPath=source,QuarantinePath=target,IsDirectory=scope.IsDirectory};
  if(scope.IsDirectory)ApplicationQuarantineTreeOriginal.ValidateRoots(roots);else ApplicationQuarantineFileOriginal.ValidatePaths(roots);
  _expected=Context(token);}
 internal static ApplicationQuarantineUpdateSession Open(string source,string target,ApplicationQuarantineReadScope scope,ApplicationPathPatternReader paths,Func<CancellationToken,ApplicationIniFileContext> context,IApplicationQuarantineObjectApi api,WindowsApplicationQuarantineRename.RenameCall rename,IClock clock,CancellationToken token)
 { ArgumentNullException.ThrowIfNull(paths);ArgumentNullException.ThrowIfNull(context);ArgumentNullException.ThrowIfNull(api);ArgumentNullException.ThrowIfNull(rename);ArgumentNullException.ThrowIfNull(clock);token.ThrowIfCancellationRequested();
  var x=new ApplicationQuarantineUpdateSession(source,target,scope,paths,context,api,rename,clock,token);
  // The target parent is leased first and registered. Path.GetDirectoryName returns null for a
  // root path, which is rejected here.
  try{var targetParent=Path.GetDirectoryName(target)??throw new InvalidDataException("Selected target parent is missing.");x._targetParent=x.Own(targetParent,scope.IsDirectory?ApplicationQuarantineObjectRole.TargetParentForDirectory:ApplicationQuarantineObjectRole.TargetParentForFile,token);x._parents.Add(targetParent,x._targetParent);
   // When source and target share a parent, the target-parent lease is reused instead of opening a
   // second one.
   var sourceParent=Path.GetDirectoryName(source)??throw new InvalidDataException("Selected source parent is missing.");if(!x._parents.ContainsKey(sourceParent))x._parents.Add(sourceParent,x.Own(sourceParent,ApplicationQuarantineObjectRole.ObservationDirectory,token));
   x._source=x.Own(source,scope.IsDirectory?ApplicationQuarantineObjectRole.SourceDirectory:ApplicationQuarantineObjectRole.SourceFile,token);x.Check(token);x._phase=x.ReadPhase(source,target,token);return x;}
  catch(Exception e) when(e is not OutOfMemoryException){var cleanup=x.Close();if(e is OperationCanceledException&&cleanup.Count==0)throw;throw new ApplicationQuarantineReadSessionFailure(null,Array.AsReadOnly<ApplicationQuarantineAcquisitionFailure>([Failure("OpenUpdate",e),..cleanup]),e is OperationCanceledException);}}
 internal static ApplicationQuarantineUpdateSession OpenNativeForQualification(string source,string target,ApplicationQuarantineReadScope scope,Func<CancellationToken,ApplicationIniFileContext> context,IClock clock,CancellationToken token)
  =>Open(source,target,scope,new ApplicationPathPatternReader(File.GetAttributes,Directory.EnumerateFileSystemEntries,null),context,WindowsApplicationQuarantineObjectLease.NativeApiForQualification,WindowsApplicationQuarantineRename.RenameNative,clock,token);
 /// <summary>
 /// Cancellation is checked on both sides of the delegate, and a null context is rejected before
 /// validation.
 /// </summary>
 private ApplicationIniFileContext Context(CancellationToken token){token.ThrowIfCancellationRequested();var c=_context(token);if(c==null)throw new InvalidDataException("Update context is missing.");ApplicationIniFileBinding.ValidateContext(c);token.ThrowIfCancellationRequested();return c;}
 private void Check(CancellationToken token){if(_closed)throw new ObjectDisposedException(nameof(ApplicationQuarantineUpdateSession));if(Context(token)!=_expected)throw new InvalidDataException("Retained update context changed.");}
 /// <summary>
 /// The lease is added to _owned before the second Check, so if that check throws, Close still
 /// disposes the lease.
 /// </summary>
 private WindowsApplicationQuarantineObjectLease Own(string path,ApplicationQuarantineObjectRole role,CancellationToken token){Check(token);var lease=WindowsApplicationQuarantineObjectLease.Open(path,_expected.ActorSha256,role,_api,token);_owned.Add(lease);Check(token);return lease;}
 /// <summary>
 /// Directory and file lookups reuse held leases, passing false to the borrow, for known parents
 /// and the current source. Any other path gets a freshly opened observation lease borrowed with
 /// true.
 /// </summary>
 private ApplicationQuarantineReadSession ReadPhase(string source,string target,CancellationToken token)
  =>ApplicationQuarantineReadSession.Open(source,target,_scope,_paths,Context,
   (path,ct)=>{Check(ct);if(_parents.TryGetValue(path,out var parent))return parent.BorrowDirectoryReadOnly(false);if(_scope.IsDirectory&&path==_currentSource)return _source.BorrowDirectoryReadOnly(false);return WindowsApplicationQuarantineObjectLease.Open(path,_expected.ActorSha256,ApplicationQuarantineObjectRole.ObservationDirectory,_api,ct).BorrowDirectoryReadOnly(true);},
   (path,ct)=>{Check(ct);if(!_scope.IsDirectory&&path==_currentSource)return _source.BorrowFileReadOnly(false);return WindowsApplicationQuarantineObjectLease.Open(path,_expected.ActorSha256,ApplicationQuarantineObjectRole.ObservationFile,_api,ct).BorrowFileReadOnly(true);},
   _clock,token);
 public ApplicationQuarantineObservation ObserveSource(CancellationToken token)
 {lock(_gate){Check(token);if(_sourceObserved||_attempted||_phase==null)throw new InvalidOperationException("Update source acquisition is not in its initial phase.");var observation=_phase.ObserveSource(token);Check(token);_sourceObserved=observation.IsComplete;return observation;}}
 public ApplicationQuarantineRenameDispatch RenameToSelectedLeafNoReplace()
 {lock(_gate){Check(_operationToken);if(!_sourceObserved||_attempted)throw new InvalidOperationException("One complete source acquisition is required before an update attempt.");_attempted=true;var phase=_phase;_phase=null;phase?.Dispose();Check(_operationToken);var dispatch=_source.RenameOnce(_targetParent,Path.GetFileName(_originalTarget),_rename,_operationToken);_entered=dispatch.NativeCallEntered;return dispatch;}}
 public ApplicationQuarantineObservation ObserveEnteredOutput(CancellationToken token)
 {lock(_gate){Check(token);if(!_entered||_outputObserved)throw new InvalidOperationException("One entered operation is required for the output phase.");_outputObserved=true;
  // The flag is already set, so a failure here still blocks a second output phase.
  ApplicationQuarantineHeldLocation held=_source.ObserveEnteredLocation(token);Check(token);
  // If the held object is at the selected target, the target becomes the current source and the
  // original source becomes the other path. Otherwise the roles stay as they were.
  _currentSource=held.Location==ApplicationQuarantineEnteredLocation.SelectedTarget?_originalTarget:_originalSource;var other=_currentSource==_originalSource?_originalTarget:_originalSource;
  _phase=ReadPhase(_currentSource,other,token);var observation=_phase.ObserveSource(token);Check(token);return observation;}}
 /// <summary>
 /// The native code comes from a Win32Exception, or from the low 16 bits of a Win32-facility
 /// HRESULT; for example, 0x80070005 gives 5. Any other exception yields null.
 /// </summary>
 private static ApplicationQuarantineAcquisitionFailure Failure(string stage,Exception e)
  =>new(stage,e.GetType().Name,e.HResult,e is System.ComponentModel.Win32Exception w?w.NativeErrorCode:e.HResult>>>16==0x8007?e.HResult&0xFFFF:(int?)null);
 /// <summary>
 /// A second call returns an empty list. Failures are collected instead of thrown, so every lease
 /// still gets its dispose attempt.
 /// </summary>
 private List<ApplicationQuarantineAcquisitionFailure> Close(){
  if(_closed)return [];
  _closed=true;
  List<ApplicationQuarantineAcquisitionFailure> failures=[];
  var phase=_phase;_phase=null;
  try{phase?.Dispose();}catch(Exception e) when(e is not OutOfMemoryException){failures.Add(Failure("CloseUpdateReadPhase",e));}
  for(var i=_owned.Count-1;i>=0;i--){try{_owned[i].Dispose();}catch(Exception e) when(e is not OutOfMemoryException){failures.Add(Failure("CloseUpdateObject",e));}}
  _owned.Clear();_parents.Clear();
  return failures;
 }
 /// <summary>
 /// Any cleanup failure is raised together after all resources have been attempted, and is not
 /// marked as a cancellation.
 /// </summary>
 public void Dispose(){lock(_gate){var f=Close();if(f.Count!=0)throw new ApplicationQuarantineReadSessionFailure(null,Array.AsReadOnly(f.ToArray()),false);}}
}
