/*
 * Static helpers that validate quarantine snapshots, copy them, compare them and fingerprint them,
 * for either a single file or a directory tree chosen by IsDirectory. Every public entry point
 * calls Validate first, so the schema versions and required parent material are in place before
 * any nested member is read. Root, Interval and ParentBindings pull the identity, time window and
 * parent bindings out of the right branch. OriginalMatches compares a retained original with a
 * later snapshot. Expected and Observed both feed Fingerprint, so a stored expectation and a fresh
 * observation produce the same digest when the content agrees.
 */
using System.Text.Json;
namespace Molds.Platform.Windows.Apps;
internal static class ApplicationQuarantineState
{
 /// <summary>
 /// The copy is rebuilt from UTF-8 JSON, so it holds only what the serializer writes and reads
 /// back. A null result throws, and the copy is validated again, so any required material lost in
 /// the round trip surfaces as an exception instead of a half-empty snapshot.
 /// </summary>
 internal static ApplicationQuarantineSnapshot FreezeAcquired(ApplicationQuarantineSnapshot item)
 {Validate(item);var copy=JsonSerializer.Deserialize<ApplicationQuarantineSnapshot>((ReadOnlySpan<byte>)JsonSerializer.SerializeToUtf8Bytes(item))??throw new InvalidDataException("Acquired tree snapshot was not retained.");Validate(copy);return copy;}
 internal static void Validate(ApplicationQuarantineSnapshot item)
 {
  if(item.IsDirectory)
  {
   var tree=item.TreeOriginal;
   // The property pattern also fails when TreeOriginal or Protection is null, so a missing branch
   // raises the same exception as a wrong schema version.
   if(tree is not {SchemaVersion:3,Protection:{SchemaVersion:2,SourceParentBefore:not null,SourceParentAfter:not null}})throw new InvalidDataException("Directory phase requires a newly acquired source-parent original.");
   tree.ValidateMaterial(item);return;
  }
  var file=item.FileOriginal;
  if(file is not {SchemaVersion:4,Namespace:not null})throw new InvalidDataException("File phase requires newly acquired parent-bound namespace material.");
  file.ValidateMaterial(item);
 }
 /// <summary>
 /// For directories the root is the single tree entry whose RelativePath is "."; Single throws if
 /// there are zero such entries or more than one.
 /// </summary>
 internal static ApplicationQuarantineRootReference Root(ApplicationQuarantineSnapshot item)
 {
  Validate(item);
  if(item.IsDirectory){var root=item.TreeOriginal.Directories.Single(d=>d.RelativePath==".").Before;return new(root.MachineSha256,root.ActorSha256,root.ResourceDigest(),root.ContextDigest());}
  var binding=item.FileOriginal.FileBinding;return new(binding.MachineSha256,binding.ActorSha256,binding.ResourceDigest(),binding.ContextDigest());
 }
 internal static (long,long) Interval(ApplicationQuarantineSnapshot item)
 {Validate(item);return item.IsDirectory?(item.TreeOriginal.Protection.StartedTimestamp,item.TreeOriginal.Protection.EndedTimestamp):(item.FileOriginal.Namespace.StartedTimestamp,item.FileOriginal.Namespace.EndedTimestamp);}
 /// <summary>
 /// Does no validation of its own; every caller validates first.
 /// </summary>
 private static (ApplicationQuarantineSourceParentEvidence,ApplicationQuarantineDestinationEvidence) Parents(ApplicationQuarantineSnapshot item)
  =>item.IsDirectory?(item.TreeOriginal.Protection.SourceParentAfter,item.TreeOriginal.Protection.DestinationAfter):(item.FileOriginal.Namespace.SourceAfter,item.FileOriginal.Namespace.DestinationAfter);
 internal static (ApplicationDirectoryFileBinding,ApplicationDirectoryFileBinding) ParentBindings(ApplicationQuarantineSnapshot item)
 {Validate(item);var parents=Parents(item);return (parents.Item1.Parent,parents.Item2.Parent);}
 /// <summary>
 /// For directories without parentMatches, any difference fails. With a comparer, only SourceParent
 /// or DestinationParent differences are tolerated, and then only if the comparer accepts both
 /// parent pairs. For example, differences [SourceParent] with a comparer returning true gives
 /// true, but any other difference kind gives false.
 /// </summary>
 internal static bool OriginalMatches(ApplicationQuarantineSnapshot original,ApplicationQuarantineSnapshot current,Func<ApplicationDirectoryFileBinding,ApplicationDirectoryFileBinding,bool>? parentMatches=null)
 {
  Validate(original);Validate(current);
  if(original.IsDirectory!=current.IsDirectory)return false;
  if(original.IsDirectory)
  {
   var differences=ApplicationQuarantineTreeOriginal.CompareObservedMaterial(original,current);
   if(parentMatches==null)return differences.Count==0;
   if(differences.Any(d=>d is not (ApplicationQuarantineTreeDifference.SourceParent or ApplicationQuarantineTreeDifference.DestinationParent)))return false;
   var beforeParents=Parents(original);var afterParents=Parents(current);
   return parentMatches(beforeParents.Item1.Parent,afterParents.Item1.Parent)&&parentMatches(beforeParents.Item2.Parent,afterParents.Item2.Parent);
  }
  var a=original.FileOriginal;var b=current.FileOriginal;var before=Parents(original);var after=Parents(current);
  // Current must start no earlier than the original completed. Stream entries are sorted by
  // ordinal name before comparing, so enumeration order does not matter. Parent security
  // descriptors are always compared exactly, even when a parent comparer is supplied.
  return original.OriginalPath==current.OriginalPath&&original.QuarantinePath==current.QuarantinePath&&b.StartedAtUtc>=a.CompletedAtUtc&&a.FileBinding==b.FileBinding&&a.OriginalBase64==b.OriginalBase64
   &&a.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal).SequenceEqual(b.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal))
   &&a.SecurityEvidence.BeforeContent.DescriptorBase64==b.SecurityEvidence.BeforeContent.DescriptorBase64
   &&(parentMatches!=null?parentMatches(before.Item1.Parent,after.Item1.Parent):before.Item1.Parent==after.Item1.Parent)
   &&(parentMatches!=null?parentMatches(before.Item2.Parent,after.Item2.Parent):before.Item2.Parent==after.Item2.Parent)
   &&before.Item1.ParentSecurity.BeforeContent.DescriptorBase64==after.Item1.ParentSecurity.BeforeContent.DescriptorBase64
   &&before.Item2.ParentSecurity.BeforeContent.DescriptorBase64==after.Item2.ParentSecurity.BeforeContent.DescriptorBase64;
 }
 /// <summary>
 /// The raw descriptor is replaced by its digest in the fingerprint.
 /// </summary>
 private static object Security(ApplicationQuarantineSecurityEvidence evidence)
  =>new{evidence.BeforeContent.RequestedInformation,evidence.BeforeContent.DescriptorControl,Descriptor=ApplicationIniFileBinding.Digest(evidence.BeforeContent.DescriptorBase64)};
 private static object Parent(ApplicationDirectoryFileBinding parent,ApplicationQuarantineSecurityEvidence security)
  =>new{Resource=parent.ResourceDigest(),Context=parent.ContextDigest(),parent.PathSha256,parent.Attributes,Security=Security(security)};
 /// <summary>
 /// With atDestination false, source is OriginalPath and target is QuarantinePath, with parents in
 /// their original order. With true, both paths and parents are exchanged, which matches what
 /// Observed produces when the current snapshot's paths are the swapped pair.
 /// </summary>
 internal static string Expected(ApplicationQuarantineSnapshot original,bool atDestination)
 {
  Validate(original);var parents=Parents(original);
  var atSource=Parent(parents.Item1.Parent,parents.Item1.ParentSecurity);var atTarget=Parent(parents.Item2.Parent,parents.Item2.ParentSecurity);
  return Fingerprint(original,atDestination?original.QuarantinePath:original.OriginalPath,atDestination?original.OriginalPath:original.QuarantinePath,atDestination?atTarget:atSource,atDestination?atSource:atTarget);
 }
 internal static string Observed(ApplicationQuarantineSnapshot original,ApplicationQuarantineSnapshot current,Action? observedConflict=null)
 {
  Validate(original);Validate(current);
  var sameNamespace=current.OriginalPath==original.OriginalPath&&current.QuarantinePath==original.QuarantinePath;
  var swappedNamespace=current.OriginalPath==original.QuarantinePath&&current.QuarantinePath==original.OriginalPath;
  // observedConflict runs before the throw. The throw happens when the kind differs, the paths are
  // neither the same nor exactly swapped, directory limits differ, or the root resource or context
  // digest differs.
  if(original.IsDirectory!=current.IsDirectory||(!sameNamespace&&!swappedNamespace)||(original.IsDirectory&&current.TreeOriginal.Limits!=original.TreeOriginal.Limits)||Root(current).ResourceDigest()!=Root(original).ResourceDigest()||Root(current).ContextDigest()!=Root(original).ContextDigest())
  {observedConflict?.Invoke();throw new InvalidDataException("Observed resource differs from its selected kind,namespace,incarnation or context.");}
  var parents=Parents(current);
  return Fingerprint(current,current.OriginalPath,current.QuarantinePath,Parent(parents.Item1.Parent,parents.Item1.ParentSecurity),Parent(parents.Item2.Parent,parents.Item2.ParentSecurity));
 }
 /// <summary>
 /// Serializes an anonymous object carrying a schema tag and digests the JSON. Every collection is
 /// ordered with ordinal comparison, so equal content gives the same string whatever order it was
 /// gathered in.
 /// </summary>
 private static string Fingerprint(ApplicationQuarantineSnapshot item,string source,string target,object sourceParent,object targetParent)
 {
  if(!item.IsDirectory)
  {
   var file=item.FileOriginal;var binding=file.FileBinding;
   return ApplicationIniFileBinding.Digest(JsonSerializer.Serialize(new{Schema="apps-quarantine-file-namespace-content-v1",Source=ApplicationIniFileBinding.Digest(source),Target=ApplicationIniFileBinding.Digest(target),SourceParent=sourceParent,TargetParent=targetParent,Resource=binding.ResourceDigest(),Context=binding.ContextDigest(),binding.OriginalContentSha256,binding.Attributes,binding.HardLinkCount,binding.Length,binding.AllocationSize,Streams=file.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal),Security=Security(file.SecurityEvidence)}));
  }
  var tree=item.TreeOriginal;
  // ToDictionary throws on a duplicate RelativePath. The lookup below throws if a tree directory
  // has no protection entry.
  var security=tree.Protection.Directories.ToDictionary(d=>d.RelativePath,StringComparer.Ordinal);
  return ApplicationIniFileBinding.Digest(JsonSerializer.Serialize(new{Schema="apps-quarantine-namespace-content-v1",Source=ApplicationIniFileBinding.Digest(source),Target=ApplicationIniFileBinding.Digest(target),SourceParent=sourceParent,TargetParent=targetParent,
   Directories=tree.Directories.OrderBy(d=>d.RelativePath,StringComparer.Ordinal).Select(d=>new{d.RelativePath,Resource=d.Before.ResourceDigest(),Context=d.Before.ContextDigest(),d.Before.Attributes,d.Before.HardLinkCount,d.Before.AllocationSize,d.Before.EndOfFile,Members=d.Members.OrderBy(m=>m.RelativePath,StringComparer.Ordinal),Security=Security(security[d.RelativePath].Security)}),
   Files=tree.Files.OrderBy(f=>f.RelativePath,StringComparer.Ordinal).Select(f=>new{f.RelativePath,Resource=f.Original.FileBinding.ResourceDigest(),Context=f.Original.FileBinding.ContextDigest(),f.Original.FileBinding.OriginalContentSha256,f.Original.FileBinding.Attributes,f.Original.FileBinding.HardLinkCount,f.Original.FileBinding.Length,f.Original.FileBinding.AllocationSize,Streams=f.Original.StreamEvidence.BeforeContent.Entries.OrderBy(s=>s.Name,StringComparer.Ordinal),Security=Security(f.Original.SecurityEvidence)})}));
 }
}
