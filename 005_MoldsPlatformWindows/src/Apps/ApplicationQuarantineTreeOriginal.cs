/*
 * Captures a bounded, verified record of a source directory tree before it is quarantined, and
 * later compares a fresh capture against that record. The acquisition entry points all run
 * AcquireCore, which walks the source twice and reads every file's default stream contents and
 * stream metadata between the walks. In the protected modes it also collects owner/group/DACL
 * subsets and reads the destination, and optionally the source parent, before and after the walks.
 * Any change seen during the capture fails it. The result is an observation holding either a
 * snapshot whose TreeOriginal is set or a failure naming the stage reached. ValidateMaterial
 * re-checks a record's schema, bounds, paths, identities and membership, both right after
 * acquisition and when loading JSON through ValidateOptional; ObserveCurrent and
 * CompareObservedMaterial re-acquire and classify differences.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>Acquired bounded tree.
/// Coverage explicitly includes directory membership, default data stream contents, stream metadata and, when protected, owner/group/DACL subsets; SACLs and named stream contents are not acquired.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationQuarantineTreeOriginal
{
    /// <summary>
    /// Coverage label for schema 1; ValidateMaterial accepts it only with SchemaVersion 1 and no
    /// Protection.
    /// </summary>
    internal const string AcquiredCoverage = "TreeMembershipAndDefaultDataStreamContentsAndStreamMetadata";

    /// <summary>
    /// Coverage label for schema 2; ValidateMaterial accepts it only together with a Protection
    /// record whose SchemaVersion is 1.
    /// </summary>
    internal const string ProtectedCoverage = "TreeMembershipAndDefaultDataStreamContentsAndStreamMetadataAndOwnerGroupDaclAndDestinationObservations";

    /// <summary>
    /// Coverage label for schema 3; ValidateMaterial accepts it only together with a Protection
    /// record whose SchemaVersion is 2.
    /// </summary>
    internal const string SourceParentCoverage = "TreeMembershipAndDefaultDataStreamContentsAndStreamMetadataAndOwnerGroupDaclAndSourceParentAndDestinationObservations";

    /// <summary>
    /// Unprotected capture: with no destination or source-parent reader, AcquireCore collects no
    /// directory security, reads files with streams only and produces a schema 1 record.
    /// </summary>
    internal static ApplicationQuarantineTreeObservation Acquire(ApplicationQuarantineSnapshot item,
        ApplicationPathPatternReader paths,
        Func<string, CancellationToken, ApplicationDirectoryObservation> readDirectory,
        IApplicationIniFileStreamsTransport files, IClock clock, ApplicationQuarantineTreeLimits limits,
        CancellationToken token)
    { return AcquireCore(item, paths, readDirectory, files, clock, limits, null, null, token); }

    /// <summary>
    /// Protected capture producing a schema 2 record. The interface check runs before any reads
    /// because AcquireCore casts files to the security transport whenever a destination reader is
    /// present; failing here keeps that cast from throwing partway through a walk.
    /// </summary>
    internal static ApplicationQuarantineTreeObservation AcquireProtected(ApplicationQuarantineSnapshot item,
        ApplicationPathPatternReader paths,
        Func<string, CancellationToken, ApplicationDirectoryObservation> readDirectory,
        IApplicationIniFileStreamsTransport files,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> readDestination, IClock clock,
        ApplicationQuarantineTreeLimits limits, CancellationToken token)
    { ArgumentNullException.ThrowIfNull(readDestination); if (files is not IApplicationIniFileSecurityTransport) throw new NotSupportedException("Protected tree acquisition requires explicit retained-file security observations."); return AcquireCore(item, paths, readDirectory, files, clock, limits, readDestination, null, token); }

    /// <summary>
    /// Protected capture that also reads the source parent, producing a schema 3 record. The source
    /// parent is read before the destination at the start and after it at the end, and both readers
    /// must be supplied.
    /// </summary>
    internal static ApplicationQuarantineTreeObservation AcquireWithSourceParent(ApplicationQuarantineSnapshot item, ApplicationPathPatternReader paths, Func<string, CancellationToken, ApplicationDirectoryObservation> readDirectory, IApplicationIniFileStreamsTransport files, Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> readDestination, Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> readSourceParent, IClock clock, ApplicationQuarantineTreeLimits limits, CancellationToken token) { ArgumentNullException.ThrowIfNull(readDestination); ArgumentNullException.ThrowIfNull(readSourceParent); if (files is not IApplicationIniFileSecurityTransport) throw new NotSupportedException("Source-parent acquisition requires explicit retained-file security observations."); return AcquireCore(item, paths, readDirectory, files, clock, limits, readDestination, readSourceParent, token); }

    /// <summary>
    /// Shared acquisition: checks inputs, optionally reads source parent and destination, walks the
    /// tree, acquires files in ordinal order, re-reads them, walks again and compares, then builds
    /// and validates the record. Expected I/O, data, access, argument and Win32 failures become a
    /// failure observation tagged with the current stage instead of an exception. Cancellation
    /// still throws.
    /// </summary>
    private static ApplicationQuarantineTreeObservation AcquireCore(ApplicationQuarantineSnapshot item,
        ApplicationPathPatternReader paths,
        Func<string, CancellationToken, ApplicationDirectoryObservation> readDirectory,
        IApplicationIniFileStreamsTransport files, IClock clock, ApplicationQuarantineTreeLimits limits,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation>? readDestination,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation>? readSourceParent,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(item); ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(readDirectory); ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(clock); ArgumentNullException.ThrowIfNull(limits);
        // Acquisition only creates a record; ObserveCurrent re-acquires by building a fresh
        // snapshot that has no TreeOriginal, so it never hits this check.
        if (item.TreeOriginal is not null) throw new InvalidDataException("A preserved tree original cannot be refreshed.");
        ValidateRoots(item);
        // Limits are checked before any directory or file is touched, so a bad bound fails without
        // I/O.
        limits.Validate(); token.ThrowIfCancellationRequested();
        DateTimeOffset started = clock.UtcNow;
        // The clock must report UTC and a time after the Unix epoch; ValidateMaterial applies the
        // same rule to StartedAtUtc, so a record built from another clock could never validate.
        if (started <= DateTimeOffset.UnixEpoch || started.Offset != TimeSpan.Zero)
            throw new InvalidDataException("Tree acquisition clock is unsupported.");
        // Both previews stay null until their walk finishes; Observe passes them with a
        // null-forgiving operator, so an observation that failed early carries null previews.
        ApplicationDirectoryPreview? before = null;
        ApplicationDirectoryPreview? after = null;
        var acquired = new List<ApplicationQuarantineTreeFileOriginal>();
        var reads = new List<ApplicationQuarantineDirectoryRead>();
        // Updated before each phase and copied into any failure, so a caller can tell which phase
        // stopped the capture.
        string stage = "BeforeMembership";
        var destinationReads = new List<ApplicationQuarantineDestinationObservation>();
        var sourceParentReads = new List<ApplicationQuarantineDestinationObservation>();
        // Keyed by the absolute path passed to Read, ignoring case. Read allows at most four
        // security subsets per directory and the protection step demands exactly four, so every
        // directory must be read four times in total across the before and after walks.
        var directorySecurity = new Dictionary<string, List<ApplicationQuarantineSecuritySubset>>(StringComparer.OrdinalIgnoreCase);
        // Directory callback used by both walks. It records each observation and binds its file
        // identity. In protected mode it also insists that every security subset for one directory
        // has the same descriptor, resource hash and context hash; any change, or a fifth read,
        // aborts the capture.
        ApplicationDirectoryFileBinding Read(string path, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var observation = readDirectory(path, cancellation) ?? throw new InvalidDataException("Directory observation is missing.");
            var information = observation.Information;
            // Only the first four Steps entries are kept in what is recorded and bound.
            if (information?.Steps is not null) observation = observation with { Information = information with { Steps = Array.AsReadOnly(information.Steps.Take(4).ToArray()) } };
            if (readDestination is not null && observation.Security is not null) observation = observation with { Security = ApplicationQuarantineDestinationEvidence.FreezeSecurity(observation.Security) };
            // Relative to the source root, so the root itself is recorded as ".".
            var relative = Path.GetRelativePath(item.OriginalPath, path);
            // The observation is stored before binding, so a read whose binding or security check
            // fails still appears in the returned reads.
            reads.Add(new(relative, observation));
            cancellation.ThrowIfCancellationRequested();
            var bound = ApplicationDirectoryFileBinding.Bind(path, observation);
            if (readDestination is not null)
            {
                var subset = ApplicationQuarantineSecuritySubset.FromDirectory(observation.Security ?? throw new InvalidDataException("Directory security was not acquired."), bound, path);
                if (!directorySecurity.TryGetValue(path, out var list)) directorySecurity.Add(path, list = []);
                // Compares the new subset with every earlier one for the same directory, not only
                // the last. For example, if the descriptor differs on the third read, the capture
                // fails even though the first two reads matched.
                if (list.Count >= 4 || list.Any(p => p.DescriptorBase64 != subset.DescriptorBase64 || p.ResourceSha256 != subset.ResourceSha256 || p.ContextSha256 != subset.ContextSha256)) throw new InvalidDataException("Directory security or query cohort changed during tree acquisition.");
                list.Add(subset);
            }
            return bound;
        }
        // Reads the destination for QuarantinePath and turns the frozen reading into evidence.
        // Callers only reach it when readDestination is set.
        ApplicationQuarantineDestinationEvidence FreezeDestination()
        {
            token.ThrowIfCancellationRequested();
            var observation = readDestination!(item.QuarantinePath, token) ?? throw new InvalidDataException("Destination observation was not acquired.");
            // The raw reading is appended first and then overwritten with its frozen form, so if
            // Freeze throws, the failure observation still carries what was read.
            destinationReads.Add(observation);
            observation = ApplicationQuarantineDestinationEvidence.Freeze(observation);
            destinationReads[^1] = observation;
            token.ThrowIfCancellationRequested();
            return ApplicationQuarantineDestinationEvidence.Acquire(item.QuarantinePath, observation);
        }
        // Records the frozen source-parent reading without building evidence. The first reading is
        // turned into evidence after the before walk, and the second when the protection record is
        // built.
        void FreezeSourceParent()
        {
            token.ThrowIfCancellationRequested();
            var observation = readSourceParent!(item.OriginalPath, token) ?? throw new InvalidDataException("Source parent observation was not acquired.");
            sourceParentReads.Add(observation);
            observation = ApplicationQuarantineDestinationEvidence.Freeze(observation);
            sourceParentReads[^1] = observation;
            token.ThrowIfCancellationRequested();
        }
        // Builds the returned observation from the start time, the current time and array copies
        // of the lists. A successful capture passes the updated snapshot; a failed one passes a
        // failure.
        ApplicationQuarantineTreeObservation Observe(ApplicationQuarantineSnapshot? original = null,
            ApplicationQuarantineAcquisitionFailure? failure = null)
            => new(started, clock.UtcNow, before!, after!, Array.AsReadOnly([.. acquired]),
                Array.AsReadOnly([.. reads]), failure, original) { DestinationReads = Array.AsReadOnly([.. destinationReads]), SourceParentReads = Array.AsReadOnly([.. sourceParentReads]) };
        // Failure used when a walk reports an incomplete tree or a missing root: the kind is
        // "IncompleteObservation", the code is zero and there is no native code.
        ApplicationQuarantineTreeObservation Incomplete()
            => Observe(failure: new(stage, "IncompleteObservation", 0, null));
        // Monotonic Stopwatch ticks bracketing the walks; they are stored only in the protection
        // record and are not comparable with the UTC times.
        long startedTimestamp = Stopwatch.GetTimestamp();
        long beforeWalkStarted = 0, beforeWalkEnded = 0, afterWalkStarted = 0, afterWalkEnded = 0;
        ApplicationQuarantineDestinationEvidence? beforeDestination = null, afterDestination = null;
        ApplicationQuarantineSourceParentEvidence? beforeSourceParent = null;
        try
        {
            // The source parent and destination are read before the first walk and again after the
            // second, so both walks fall between the two readings.
            if (readSourceParent is not null) { stage = "BeforeSourceParent"; FreezeSourceParent(); }
            if (readDestination is not null) { stage = "BeforeDestination"; beforeDestination = FreezeDestination(); }
            stage = "BeforeMembership";
            beforeWalkStarted = Stopwatch.GetTimestamp();
            // Walks every entry under the source root within limits.Preview(), sending each
            // directory through Read.
            before = paths.PreviewDirectoryWithIdentity(item.OriginalPath, "*",
                limits.Preview(), Read, token);
            beforeWalkEnded = Stopwatch.GetTimestamp();
            // An incomplete walk or a missing root is reported as an incomplete observation, not
            // as an exception.
            if (!before.IsComplete || before.RootAbsent)return Incomplete();
            // Every directory the walk attempted must have produced a branch, and the file count
            // must not exceed MaxFiles before any contents are read.
            if (before.Branches.Count!=before.DirectoriesAttempted||before.Files.Count>limits.MaxFiles)
                throw new InvalidDataException("Tree file or branch acquisition exceeds its declared coverage.");
            // The root branch's identity is the reference that every file's execution context and
            // volume are checked against below.
            var beforeRoot=before.Branches.Single(b=>b.RelativePath==".").Before;
            // Ties the first source-parent reading to the root identity seen in the before walk.
            if(readSourceParent is not null){stage="BeforeSourceParentValidation";beforeSourceParent=ApplicationQuarantineSourceParentEvidence.Acquire(item.OriginalPath,beforeRoot,sourceParentReads[0]);}
            long contentBytes = 0;
            // Ordinal order makes the order of the acquired list, and of the stored Files,
            // independent of the walk's order.
            foreach (var file in before.Files.OrderBy(f=>f.RelativePath,StringComparer.Ordinal))
            {
                stage="FileOriginal";
                token.ThrowIfCancellationRequested();
                // Rejects files marked offline, reparse points and two further raw attribute bits,
                // so no file is read through indirection or recall.
                if ((file.Attributes&(FileAttributes.Offline|(FileAttributes)0x00400000
                        |FileAttributes.ReparsePoint|(FileAttributes)0x00040000)) is not 0)
                    throw new InvalidDataException("Tree file material requires unsupported indirection or recall.");
                // Maps the relative path to matching source and quarantine children; ChildPath
                // rejects anything that is not a plain relative path inside both roots.
                var child=FileItem(item,file.RelativePath);
                // The cast succeeds here because the only entry points that pass a destination
                // reader check for the security transport first.
                var original=(readDestination is null
                        ? ApplicationQuarantineFileOriginal.AcquireWithStreams(child,files,clock,token)
                        : ApplicationQuarantineFileOriginal.AcquireWithSecurity(child, (IApplicationIniFileSecurityTransport)files, clock, token))
                    .FileOriginal;
                // Added before the checks below, so a file that fails them still appears in the
                // failure observation.
                acquired.Add(new(){RelativePath=file.RelativePath,Original=original});
                var binding=original.FileBinding;
                // Each file must share the root's execution-context digest and volume serial, and
                // its bound attributes must equal the attributes the walk reported for it.
                if(binding.ContextDigest()!=beforeRoot.ContextDigest()||binding.VolumeSerialNumber!=beforeRoot.VolumeSerialNumber||binding.Attributes!=(uint)file.Attributes)
                    throw new InvalidDataException("Tree file differs from its observed execution context,volume or attributes.");
                // Running total of default-stream lengths with checked arithmetic, so an overflow
                // raises OverflowException instead of wrapping. With MaxContentBytes 100 and files
                // of 60 and 50 bytes, the total reaches 110 on the second file and the capture
                // stops.
                contentBytes=checked(contentBytes+binding.Length);
                if(contentBytes>limits.MaxContentBytes)
                    throw new InvalidDataException("Tree acquired content exceeds its declared bound.");
            }
            // Second pass over every acquired file, run after all contents are read. It catches
            // any file that changed while its siblings were being read.
            stage="FileRevalidation";
            foreach(var acquisition in acquired)
            {
                token.ThrowIfCancellationRequested();
                var path=ChildPath(item.OriginalPath,acquisition.RelativePath);
                // In protected mode one security read also supplies the streams, so security and
                // stream data come from the same observation.
                var security = readDestination is null ? null : ((IApplicationIniFileSecurityTransport)files).ObserveWithSecurity(path, token);
                var streamObservation = security?.Streams ?? files.ObserveWithStreams(path, token);
                var observation=streamObservation.File;
                var binding=ApplicationIniFileBinding.BindAcquired(observation.Context,path,observation.Bytes,observation.Information);
                var streamEvidence=ApplicationQuarantineStreamEvidence.Acquire(streamObservation,path);
                streamEvidence.Validate(binding);
                // Binding, exact bytes and stream entries sorted by name must all equal what was
                // acquired; any difference fails the capture.
                if(binding!=acquisition.Original.FileBinding||
                        Convert.ToBase64String(observation.Bytes)!=acquisition.Original.OriginalBase64||
                        !streamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal)
                            .SequenceEqual(acquisition.Original.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal)))
                    throw new InvalidDataException("Acquired file content or stream identity changed during tree preparation.");
                if (security is not null)
                {
                    var current = ApplicationQuarantineSecurityEvidence.Acquire(security, binding);
                    current.Validate(binding);
                    // Checks the current security evidence against the stream evidence from the
                    // same read before the descriptor is compared with the acquired one.
                    current.ValidateStreamInterval(streamEvidence);
                    if (current.BeforeContent.DescriptorBase64 != acquisition.Original.SecurityEvidence.BeforeContent.DescriptorBase64) throw new InvalidDataException("Acquired file security changed during tree preparation.");
                }
            }
            stage="AfterMembership";
            afterWalkStarted=Stopwatch.GetTimestamp();
            // Second walk over the same root with the same limits and callback; Read keeps adding
            // security subsets for each directory.
            after=paths.PreviewDirectoryWithIdentity(item.OriginalPath,"*",limits.Preview(),Read,token);
            afterWalkEnded=Stopwatch.GetTimestamp();
            if(!after.IsComplete||after.RootAbsent)return Incomplete();
            // Keys ignore case; two branches whose paths differ only in case make ToDictionary
            // throw ArgumentException, which is reported as a failure.
            var afterBranches=after.Branches.ToDictionary(b=>b.RelativePath,
                StringComparer.OrdinalIgnoreCase);
            // Equal counts, together with the per-branch lookup below, mean the two walks saw the
            // same set of directories.
            if(before.Branches.Count!=afterBranches.Count)
                throw new InvalidDataException("Tree directory membership changed.");
            var directories=new List<ApplicationQuarantineDirectoryOriginal>();
            foreach(var b in before.Branches)
            {
                // Each directory's identity at the end of the first walk must equal its identity
                // at the end of the second, and its children must match in ordinal order.
                if(!afterBranches.TryGetValue(b.RelativePath,out var a)||b.Before!=a.After||
                        !b.Children.OrderBy(e=>e.RelativePath,StringComparer.Ordinal)
                            .SequenceEqual(a.Children.OrderBy(e=>e.RelativePath,StringComparer.Ordinal)))
                    throw new InvalidDataException("Tree membership or directory identity changed across content acquisition.");
                // Before comes from the first walk and After from the second; ValidateMaterial
                // later requires them to be equal.
                directories.Add(new(){RelativePath=b.RelativePath,Before=b.Before,After=a.After,
                    Members=Array.AsReadOnly([.. b.Children.Select(e=>new ApplicationQuarantineTreeEntry
                        {RelativePath=e.RelativePath,Attributes=e.Attributes})])});
            }
            ApplicationQuarantineTreeProtection? protection = null;
            if (readDestination is not null)
            {
                stage="AfterDestination";
                // The destination is read again only after both walks, then the source parent,
                // mirroring the order used at the start.
                afterDestination = FreezeDestination();
                if (readSourceParent is not null) { stage = "AfterSourceParent"; FreezeSourceParent(); }
                var dirs = new List<ApplicationQuarantineDirectoryProtection>();
                foreach (var dir in directories)
                {
                    // ChildPath with directory set maps "." back to the root, producing the same
                    // absolute path Read used as the key.
                    var list = directorySecurity[ChildPath(item.OriginalPath, dir.RelativePath, true)];
                    if (list.Count != 4) throw new InvalidDataException("Directory security phase coverage is incomplete.");
                    // Of the four identical subsets collected for the directory, the first and the
                    // last are stored as before and after.
                    dirs.Add(new() { RelativePath = dir.RelativePath, Security = new() { SchemaVersion = 1, Coverage = "OwnerGroupDaclOnly", BeforeContent = list[0], AfterContent = list[^1] } });
                }
                // Protection schema 1 records destination readings only; schema 2 also records the
                // source parent, using the second reading for the after evidence.
                protection = new() { SchemaVersion = readSourceParent is null ? 1 : 2, Coverage = readSourceParent is null ? "OwnerGroupDaclSubsetsAndRepeatedDestinationAbsence" : "OwnerGroupDaclSubsetsAndSourceParentAndDestinationObservations", StartedTimestamp = startedTimestamp, BeforeWalkStartedTimestamp = beforeWalkStarted, BeforeWalkEndedTimestamp = beforeWalkEnded, AfterWalkStartedTimestamp = afterWalkStarted, AfterWalkEndedTimestamp = afterWalkEnded, EndedTimestamp = Stopwatch.GetTimestamp(), Directories = Array.AsReadOnly(dirs.ToArray()), DestinationBefore = beforeDestination, DestinationAfter = afterDestination, SourceParentBefore = beforeSourceParent, SourceParentAfter = readSourceParent is null ? null : ApplicationQuarantineSourceParentEvidence.Acquire(item.OriginalPath, beforeRoot, sourceParentReads[1]) };
            }
            stage="Envelope";
            // Schema 1, 2 or 3 follows from whether protection and a source-parent reader were
            // used, matching the pairs ValidateMaterial accepts.
            var treeOriginal = new ApplicationQuarantineTreeOriginal
            {
                SchemaVersion = protection is null ? 1 : readSourceParent is null ? 2 : 3,
                Coverage = protection is null ? AcquiredCoverage : readSourceParent is null ? ProtectedCoverage : SourceParentCoverage,
                StartedAtUtc = started,
                CompletedAtUtc = clock.UtcNow,
                Limits = limits,
                Directories = Array.AsReadOnly([.. directories]),
                Files = Array.AsReadOnly([.. acquired])
            };
            treeOriginal = treeOriginal with { Protection = protection };
            // The freshly built record passes through the same validation used when loading, so a
            // record that could never be reloaded is reported as a failure at stage "Envelope".
            treeOriginal.ValidateMaterial(item);
            token.ThrowIfCancellationRequested();
            // Success returns a copy of the input snapshot carrying the new record.
            return Observe(item with { TreeOriginal = treeOriginal });
        }
        catch(Exception exception) when(exception is IOException
                                            or InvalidDataException
                                            or UnauthorizedAccessException
                                            or SecurityException
                                            or ArgumentException
                                            or Win32Exception)
        {
            // A cancelled token turns any caught failure into a cancellation exception instead of
            // a failure observation.
            token.ThrowIfCancellationRequested();
            // Win32 exceptions give their native code directly. Otherwise, when the upper 16 bits
            // of HResult are 0x8007, the low 16 bits are used, so 0x80070005 yields 5. The
            // unsigned shift keeps a negative HResult from sign-extending before the comparison.
            int? nativeCode=exception is Win32Exception native
                ? native.NativeErrorCode
                :exception.HResult>>>16 == 0x8007
                    ? exception.HResult&0xFFFF
                    :null;
            return Observe(failure:new(stage,exception.GetType().Name,
                exception.HResult,nativeCode));
        }
    }

    /// <summary>
    /// Re-captures the same roots under the stored limits and compares the result with the
    /// preserved record. Only schema 2 and 3 records are accepted, and schema 3 also needs a
    /// source-parent reader. An observation that is not complete yields just the ObservationOrder
    /// difference.
    /// </summary>
    internal static ApplicationQuarantineTreeComparison ObserveCurrent(
        ApplicationQuarantineSnapshot original,
        ApplicationPathPatternReader paths,
        Func<string, CancellationToken, ApplicationDirectoryObservation> readDirectory,
        IApplicationIniFileStreamsTransport files,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation> readDestination,
        IClock clock, CancellationToken token,
        Func<string, CancellationToken, ApplicationQuarantineDestinationObservation>? readSourceParent = null)
    {
        ArgumentNullException.ThrowIfNull(original);RequireProtectedMaterial(original);
        // A JSON round trip gives an independent copy that has passed deserialization, which
        // rejects unmapped members; the copy is validated again and used for the comparison.
        var material = JsonSerializer.Deserialize<ApplicationQuarantineSnapshot>(
            JsonSerializer.Serialize(original)) ?? throw new InvalidDataException("The preserved tree original is missing.");
        RequireProtectedMaterial(material); if(material.TreeOriginal!.SchemaVersion==3&&readSourceParent is null)throw new InvalidDataException("The current phase requires its preserved source-parent observation capability.");token.ThrowIfCancellationRequested();
        var current = new ApplicationQuarantineSnapshot { OriginalPath = material.OriginalPath,
            QuarantinePath = material.QuarantinePath, IsDirectory = true };
        // Chooses the acquisition that matches the stored schema; for schema 2 records any
        // supplied source-parent reader is ignored.
        var observation = material.TreeOriginal!.SchemaVersion==3
            ? AcquireWithSourceParent(current,paths,readDirectory,files,readDestination,readSourceParent!,clock,material.TreeOriginal.Limits,token)
            : AcquireProtected(current,paths,readDirectory,files,readDestination,clock,material.TreeOriginal.Limits,token);
        return new(observation,
            observation.IsComplete
                ? CompareObservedMaterial(material,observation.Original!)
                :[ApplicationQuarantineTreeDifference.ObservationOrder]);
    }

    /// <summary>
    /// Rejects schema 1 records and any record without Protection, then fully validates it against
    /// its snapshot.
    /// </summary>
    private static void RequireProtectedMaterial(ApplicationQuarantineSnapshot item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.TreeOriginal is not { SchemaVersion: 2 or 3, Protection: not null } tree)
            throw new InvalidDataException("The selected original lacks acquired tree protection coverage.");
        tree.ValidateMaterial(item);
    }

    /// <summary>
    /// Both records must be valid protected material. Differences go into a set, so each category
    /// appears at most once, and are returned in enum order.
    /// </summary>
    internal static IReadOnlyList<ApplicationQuarantineTreeDifference> CompareObservedMaterial(
        ApplicationQuarantineSnapshot original,
        ApplicationQuarantineSnapshot current)
    {
        RequireProtectedMaterial(original);RequireProtectedMaterial(current);
        var differences=new HashSet<ApplicationQuarantineTreeDifference>();
        void Changed(bool changed,ApplicationQuarantineTreeDifference reason){if(changed)differences.Add(reason);}
        var oldTree=original.TreeOriginal!;
        var newTree=current.TreeOriginal!;
        // A different root, limits or schema means the records describe different selections, so
        // the comparison stops below and per-path checks are skipped.
        Changed(original.OriginalPath!=current.OriginalPath||
            original.QuarantinePath!=current.QuarantinePath||oldTree.Limits!=newTree.Limits||oldTree.SchemaVersion!=newTree.SchemaVersion,
            ApplicationQuarantineTreeDifference.Selection);
        // The new capture must start no earlier than the old one completed; an old completion at
        // 10:00:05 and a new start at 10:00:03 report ObservationOrder.
        Changed(newTree.StartedAtUtc<oldTree.CompletedAtUtc,
            ApplicationQuarantineTreeDifference.ObservationOrder);
        if(differences.Contains(ApplicationQuarantineTreeDifference.Selection))
            return Array.AsReadOnly([.. differences.Order()]);
        // Unlike ValidateMaterial, these lookups compare case exactly, so a directory renamed only
        // in case shows up as a membership change.
        var newDirectories=newTree.Directories.ToDictionary(d=>d.RelativePath,StringComparer.Ordinal);
        var oldProtection = oldTree.Protection!.Directories.ToDictionary(d=>d.RelativePath, StringComparer.Ordinal);
        var newProtection = newTree.Protection!.Directories.ToDictionary(d=>d.RelativePath, StringComparer.Ordinal);
        Changed(!oldTree.Directories.Select(d=>d.RelativePath).Order(StringComparer.Ordinal).SequenceEqual(
            newDirectories.Keys.Order(StringComparer.Ordinal),StringComparer.Ordinal),
            ApplicationQuarantineTreeDifference.SourceMembership);
        // Only directories present in both records are compared in detail; directories added or
        // removed are already reported through SourceMembership.
        foreach(var dir in oldTree.Directories)if(newDirectories.TryGetValue(dir.RelativePath,out var candidate)){
            Changed(dir.Before!=candidate.Before,ApplicationQuarantineTreeDifference.DirectoryMaterial);
            Changed(!dir.Members.OrderBy(m=>m.RelativePath,StringComparer.Ordinal).SequenceEqual(
                candidate.Members.OrderBy(m=>m.RelativePath,StringComparer.Ordinal)),
                ApplicationQuarantineTreeDifference.SourceMembership);
            Changed(!SameSecurity(oldProtection[dir.RelativePath].Security,newProtection[dir.RelativePath].Security),ApplicationQuarantineTreeDifference.SecuritySubset);
        }
        // Files are compared the same way: an exact-case membership check first, then a detailed
        // comparison for the shared paths only.
        var newFiles=newTree.Files.ToDictionary(f=>f.RelativePath,StringComparer.Ordinal);
        Changed(!oldTree.Files.Select(f=>f.RelativePath).Order(StringComparer.Ordinal).SequenceEqual(
            newFiles.Keys.Order(StringComparer.Ordinal),StringComparer.Ordinal),
            ApplicationQuarantineTreeDifference.SourceMembership);
        foreach(var file in oldTree.Files)if(newFiles.TryGetValue(file.RelativePath,out var candidate)){
            var old=file.Original;var now=candidate.Original;
            // The binding and the Base64 contents together cover identity and bytes; stream
            // metadata and security are reported as separate categories.
            Changed(old.FileBinding!=now.FileBinding||old.OriginalBase64!=now.OriginalBase64,
                ApplicationQuarantineTreeDifference.FileMaterial);
            Changed(!old.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal)
                    .SequenceEqual(now.StreamEvidence.BeforeContent.Entries.OrderBy(e=>e.Name,StringComparer.Ordinal)),
                ApplicationQuarantineTreeDifference.StreamMetadata);
            Changed(!SameSecurity(old.SecurityEvidence,now.SecurityEvidence),ApplicationQuarantineTreeDifference.SecuritySubset);
        }
        // Only the after-walk destination readings are compared: path hash, parent identity and
        // parent security.
        var oldPost=oldTree.Protection.DestinationAfter;var newPost=newTree.Protection.DestinationAfter;
        Changed(oldPost.DestinationPathSha256!=newPost.DestinationPathSha256||oldPost.Parent!=newPost.Parent||
            !SameSecurity(oldPost.ParentSecurity,newPost.ParentSecurity),ApplicationQuarantineTreeDifference.DestinationParent);
        // The source parent is compared only when both records carry an after reading.
        if(oldTree.Protection.SourceParentAfter is {} oldParent && newTree.Protection.SourceParentAfter is {} newParent)
            Changed(oldParent.Parent!=newParent.Parent||oldParent.SourcePathSha256!=newParent.SourcePathSha256||
                oldParent.SourceResourceSha256!=newParent.SourceResourceSha256||
                !SameSecurity(oldParent.ParentSecurity,newParent.ParentSecurity),ApplicationQuarantineTreeDifference.SourceParent);
        // Sorting gives the same output order whatever order the differences were found in.
        return Array.AsReadOnly([.. differences.Order()]);
    }

    /// <summary>
    /// Compares only the before contents of two security records: requested information, resource,
    /// context and path hashes, descriptor and control flags.
    /// </summary>
    private static bool SameSecurity(ApplicationQuarantineSecurityEvidence a, ApplicationQuarantineSecurityEvidence b)
    { var left=a.BeforeContent;var right=b.BeforeContent; return left.RequestedInformation==right.RequestedInformation&&left.ResourceSha256==right.ResourceSha256&&left.ContextSha256==right.ContextSha256&&left.PathSha256==right.PathSha256&&left.DescriptorBase64==right.DescriptorBase64&&left.DescriptorControl==right.DescriptorControl; }

    /// <summary>
    /// Must be 1, 2 or 3, each paired with one coverage label and a Protection schema, as checked
    /// in ValidateMaterial.
    /// </summary>
    public required int SchemaVersion { get; init; }

    public required string Coverage { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    public required DateTimeOffset CompletedAtUtc { get; init; }

    public required ApplicationQuarantineTreeLimits Limits { get; init; }

    public required IReadOnlyList<ApplicationQuarantineDirectoryOriginal> Directories { get; init; }

    public required IReadOnlyList<ApplicationQuarantineTreeFileOriginal> Files { get; init; }

    /// <summary>
    /// Left out of the JSON when null, which is always the case for schema 1 records.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationQuarantineTreeProtection? Protection { get; init; }

    /// <summary>
    /// The item must be a directory with no file original. Both paths must pass TryReadFilePath and
    /// already be in normalized preview-root form, and the paths must not overlap.
    /// </summary>
    internal static void ValidateRoots(ApplicationQuarantineSnapshot item)
    {
        if (!item.IsDirectory || item.FileOriginal is not null||!WindowsTrustVerifier.TryReadFilePath(item.OriginalPath,out _)||!WindowsTrustVerifier.TryReadFilePath(item.QuarantinePath,out _)||ApplicationPathPatternReader.NormalizePreviewRoot(item.OriginalPath)!=item.OriginalPath||ApplicationPathPatternReader.NormalizePreviewRoot(item.QuarantinePath)!=item.QuarantinePath||Overlap(item.OriginalPath,item.QuarantinePath))
            throw new InvalidDataException("Quarantine tree requires explicit distinct non-overlapping ordinary directory paths.");
    }

    /// <summary>
    /// Paths overlap when they are equal ignoring case or one lies inside the other. C:\a and
    /// C:\a\b overlap, while C:\a and C:\ab do not, because of the appended backslash.
    /// </summary>
    internal static bool Overlap(string a, string b)
        => a.Equals(b,StringComparison.OrdinalIgnoreCase)||
            a.StartsWith(b+@"\",StringComparison.OrdinalIgnoreCase)||
            b.StartsWith(a+@"\",StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns a stored relative path into an absolute path under root. For example, "sub\f.txt"
    /// under C:\src gives C:\src\sub\f.txt. Rooted paths, slashes, colons, wildcards, percent signs
    /// and empty, "." or ".." segments are rejected, and "." is allowed only for directories.
    /// </summary>
    internal static string ChildPath(string root,string relative,bool directory=false)
    {
        if(directory&&relative==".")return root;
        if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||
                relative.IndexOfAny(['/',':','*','?','%'])>=0||
                relative.Split('\\').Any(p=>p.Length==0||p is "."or".."))
            throw new InvalidDataException("Tree member is not an explicit relative selection.");
        var combined=Path.Combine(root,relative);
        // Even after the checks above, the combined path must pass TryReadFilePath and start with
        // the root plus a backslash.
        if(!WindowsTrustVerifier.TryReadFilePath(combined,out _)||
                !combined.StartsWith(root+@"\",StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Tree member escapes its selected root.");
        return combined;
    }

    /// <summary>
    /// Parent of a stored relative path: "a\b.txt" gives "a", while "b.txt" has an empty directory
    /// name and maps to the root ".".
    /// </summary>
    internal static string Parent(string relative)=>Path.GetDirectoryName(relative) is {Length:>0} parent?parent:".";

    internal static ApplicationQuarantineSnapshot FileItem(ApplicationQuarantineSnapshot root,
        string relative, ApplicationQuarantineFileOriginal? original = null)
        => new() { OriginalPath = ChildPath(root.OriginalPath, relative),
            QuarantinePath = ChildPath(root.QuarantinePath, relative), IsDirectory = false,
            FileOriginal = original };

    /// <summary>
    /// Checks a record against its snapshot: schema and coverage pairing, UTC interval, counts, a
    /// single root, one context and volume, no aliased objects, depth, entry and byte bounds,
    /// parent links and exact per-directory membership. The per-file, cross-file and protection
    /// checks run last.
    /// </summary>
    internal void ValidateMaterial(ApplicationQuarantineSnapshot item)
    {
        ValidateRoots(item);Limits?.Validate();
        bool supported = SchemaVersion == 1 && Coverage == AcquiredCoverage && Protection is null
            || SchemaVersion == 2 && Coverage == ProtectedCoverage && Protection?.SchemaVersion == 1
            || SchemaVersion == 3 && Coverage == SourceParentCoverage && Protection?.SchemaVersion == 2;
        // At least one and at most 128 directories, also bounded by MaxDirectories, and files
        // bounded by MaxFiles.
        if (!supported || Limits is null || Directories is null || Files is null
            || StartedAtUtc <= DateTimeOffset.UnixEpoch || StartedAtUtc.Offset != TimeSpan.Zero
            || CompletedAtUtc < StartedAtUtc || CompletedAtUtc.Offset != TimeSpan.Zero
            || Directories.Count is < 1 or > 128 || Directories.Count > Limits.MaxDirectories
            || Files.Count > Limits.MaxFiles)
            throw new InvalidDataException("Quarantine tree coverage,interval or bounds are incomplete.");
        var roots = Directories.Where(d => d?.RelativePath == ".").ToArray();
        if (roots.Length != 1 || roots[0].Before is null) throw new InvalidDataException("Tree root identity is missing or duplicated.");
        var rootIdentity = roots[0].Before!;
        // Every non-root directory and file path, ignoring case; a second entry equal up to case
        // fails TryAdd, whether it is a file or a directory.
        var paths = new Dictionary<string, (FileAttributes Attributes, bool Directory)>(StringComparer.OrdinalIgnoreCase);
        var directories = new Dictionary<string, ApplicationQuarantineDirectoryOriginal>(StringComparer.OrdinalIgnoreCase);
        // Resource digests already seen; a directory or file resolving to an object already
        // recorded makes the record invalid.
        var objects = new HashSet<string>(StringComparer.Ordinal);
        long contentBytes = 0;
        int entries = 0;
        // Registers one object and requires it to share the root's execution context and volume.
        void AddSpan(string digest, string context, ulong volume)
        {
            if (!objects.Add(digest) || context != rootIdentity.ContextDigest() || volume != rootIdentity.VolumeSerialNumber)
                throw new InvalidDataException("Tree spans aliased objects,different execution contexts or volumes.");
        }
        foreach (var directory in Directories)
        {
            if (directory is null || string.IsNullOrEmpty(directory.RelativePath) ||
                directory.Before is null || directory.After is null ||
                directory.Members is null || !directories.TryAdd(directory.RelativePath, directory))
                throw new InvalidDataException("Directory material is missing or duplicated.");
            var directoryItem = ChildPath(item.OriginalPath, directory.RelativePath, true);
            directory.Before.Validate(directoryItem);
            directory.After.Validate(directoryItem);
            // Depth counts path segments, so "a\b" is depth 2 and the root is 0; the result must
            // not exceed MaxDepth.
            if (!directory.Before.Equals(directory.After) ||
                (directory.RelativePath == "." ? 0 : directory.RelativePath.Split('\\').Length) > Limits.MaxDepth)
                throw new InvalidDataException("Directory identity/material changed or exceeds depth.");
            AddSpan(directory.Before.ResourceDigest(), directory.Before.ContextDigest(), directory.Before.VolumeSerialNumber);
            if (directory.RelativePath != "." &&
                !paths.TryAdd(directory.RelativePath, ((FileAttributes)directory.Before.Attributes, true)))
                throw new InvalidDataException("Tree paths are ambiguous.");
            // Sums the member counts of every directory with checked arithmetic and compares the
            // total with MaxEntries.
            entries = checked(entries + directory.Members.Count);
            if (entries > Limits.MaxEntries) throw new InvalidDataException("Tree membership exceeds its declared bound.");
        }
        foreach (var file in Files)
        {
            // A file's depth is its segment count minus one, so "a\b\c.txt" has depth 2, the same
            // as its parent directory "a\b".
            if (file?.Original is null || string.IsNullOrEmpty(file.RelativePath) ||
                file.Original.SchemaVersion is not 2 and not 3 || file.Original.StreamEvidence is null ||
                file.RelativePath.Split('\\').Length - 1 > Limits.MaxDepth)
                throw new InvalidDataException("Tree file original or stream coverage is missing.");
            var child = FileItem(item, file.RelativePath, file.Original);
            file.Original.ValidateMaterial(child);
            // Each file's own capture interval must lie inside the tree's interval.
            if (file.Original.StartedAtUtc < StartedAtUtc || file.Original.CompletedAtUtc > CompletedAtUtc ||
                !paths.TryAdd(file.RelativePath, ((FileAttributes)file.Original.FileBinding.Attributes, false)))
                throw new InvalidDataException("Tree file interval/path is inconsistent.");
            var binding = file.Original.FileBinding;
            AddSpan(binding.ResourceDigest(), binding.ContextDigest(), binding.VolumeSerialNumber);
            contentBytes = checked(contentBytes + binding.Length);
            if (contentBytes > Limits.MaxContentBytes)
                throw new InvalidDataException("Tree content exceeds its declared bound.");
        }
        // Every recorded path needs its parent among the recorded directories, so no orphan file
        // or directory is accepted.
        foreach (var path in paths)
        {
            if (!directories.ContainsKey(Parent(path.Key))) throw new InvalidDataException("Tree member has no acquired parent.");
        }
        // A directory's members must be exactly the recorded paths whose parent is that directory,
        // with the same attributes. Members therefore hold full relative paths, for example
        // "a\x.txt" under directory "a".
        foreach (var dir in Directories)
        {
            var acquired = paths.Where(e => Parent(e.Key).Equals(dir.RelativePath,
                    StringComparison.OrdinalIgnoreCase)).ToDictionary(e => e.Key, e => e.Value.Attributes,
                StringComparer.OrdinalIgnoreCase);
            var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in dir.Members)
            {
                if (e is null || string.IsNullOrEmpty(e.RelativePath) || !observed.Add(e.RelativePath) ||
                    !acquired.TryGetValue(e.RelativePath, out var attributes) || attributes != e.Attributes)
                    throw new InvalidDataException("Acquired directory membership is partial,foreign or contradictory.");
            }
            if (observed.Count != acquired.Count) throw new InvalidDataException("Directory membership omits an acquired child.");
        }
        // Runs the cross-file identity check over all file items built from this record.
        ApplicationQuarantineFileOriginal.ValidateSelectionIdentities([.. Files.Select(f => FileItem(item, f.RelativePath, f.Original))]);
        // Protection is checked last, against this tree and its snapshot.
        Protection?.Validate(this, item);
    }

    /// <summary>
    /// Validates the optional TreeOriginal field of a raw JSON snapshot item. The field may be
    /// absent or null. Its name must match exactly and be unique ignoring case, and an object value
    /// is allowed only when the outer schema is 3. The tree must be valid and must complete no
    /// later than the parent capture time, which must be in UTC.
    /// </summary>
    internal static void ValidateOptional(JsonElement item,int outerSchema,DateTimeOffset parentCapturedAtUtc)
    {
        if(item.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Quarantine tree item is not an object.");
        var fields=item.EnumerateObject().Where(p=>p.Name.Equals("TreeOriginal",StringComparison.OrdinalIgnoreCase)).ToArray();
        if(fields.Length==0)return;
        if(fields.Length!=1||fields[0].Name!="TreeOriginal")throw new InvalidDataException("Tree original field is ambiguous.");
        if(fields[0].Value.ValueKind==JsonValueKind.Null)return;
        if(outerSchema!=3||fields[0].Value.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Historical envelopes cannot claim an acquired tree.");
        try
        {
            // The whole item is deserialized, not just the field, because ValidateMaterial checks
            // the tree against its snapshot's roots.
            var snapshot=JsonSerializer.Deserialize<ApplicationQuarantineSnapshot>(item)??throw new InvalidDataException("Tree snapshot is absent.");
            var tree=snapshot.TreeOriginal??throw new InvalidDataException("Tree original is absent.");
            tree.ValidateMaterial(snapshot);
            if(parentCapturedAtUtc.Offset!=TimeSpan.Zero||
                    parentCapturedAtUtc<tree.CompletedAtUtc)
                throw new InvalidDataException("Tree original follows its parent backup capture.");
        }
        catch(JsonException exception)
        {
            // Malformed or missing JSON fields are reported as InvalidDataException, keeping the
            // original exception as the inner exception.
            throw new InvalidDataException("Tree original fields are missing or malformed.",exception);
        }
    }

    /// <summary>
    /// Fixed text, so formatting a record never shows paths or contents.
    /// </summary>
    public override string ToString()
        => "Acquired bounded tree (coverage explicit;SACL/named stream contents not acquired;not recovery authority)";
}
