/*
 * Captures a selected set of Windows application folder roots for one account context and resolves
 * path patterns against them. The producer reads the account context, reads four special folders,
 * reads the context again, and rejects the result if the context changed or either clock went
 * backwards. The roots class checks each root name and path, keeps them in ordinal order, and
 * digests them together with the machine and actor hashes. Resolve then expands a leading %NAME%
 * token to one of those roots, and SameScope compares digests.
 */
using System.Diagnostics;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

/// <summary>Fresh selected AppData/ProgramFiles roots tied to the account file context; not mutation-qualified.</summary>
internal sealed class ApplicationFileRecipeRoots
{
    private readonly IReadOnlyDictionary<string, string> _roots;
    internal ApplicationIniFileContext Context { get; }
    internal string ScopeDigest { get; }
    internal ApplicationFileRecipeRoots(
        ApplicationIniFileContext context,
        IReadOnlyDictionary<string, string> roots)
    {
        ApplicationIniFileBinding.ValidateContext(context);
        ArgumentNullException.ThrowIfNull(roots);
        // Between one and four roots are accepted. Names are uppercased, so "AppData" and
        // "APPDATA" both become APPDATA and the second TryAdd fails as a duplicate. A path is kept
        // only if TryReadFilePath accepts it and returns it unchanged.
        if (roots.Count is < 1 or > 4) throw new InvalidDataException("Selected application root scope is unsupported.");
        // Ordinal sorting makes the serialized roots, and so the digest, the same whatever order
        // the caller supplied them in.
        SortedDictionary<string, string> copy = new(StringComparer.Ordinal);
        foreach (var pair in roots)
        {
            string? key = pair.Key?.ToUpperInvariant();
            if (key is not ("APPDATA" or "LOCALAPPDATA" or "PROGRAMFILES" or "PROGRAMFILES(X86)") ||
                !WindowsTrustVerifier.TryReadFilePath(pair.Value, out string path) || path != pair.Value ||
                !copy.TryAdd(key, path))
                throw new InvalidDataException("Selected application root is missing,ambiguous or outside the supported local namespace.");
        }

        Context = context; _roots = copy;
        // The machine and actor hashes are part of the digest, so identical folders seen under a
        // different account give a different ScopeDigest.
        ScopeDigest = ApplicationIniFileBinding.Digest(JsonSerializer.Serialize(new
        {
            scopeVersion = "apps-file-recipe-selected-roots-v1",
            context.MachineSha256,context.ActorSha256,roots=copy
        }));
    }

    /// <summary>
    /// The lookup is case-insensitive because names are stored uppercased; an unknown name throws
    /// instead of returning null.
    /// </summary>
    internal string Root(string name) => _roots.TryGetValue(name.ToUpperInvariant(), out string? value)
        ? value : throw new InvalidDataException("A required selected application root was not acquired.");
    internal string Resolve(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) throw new InvalidDataException("Application path declaration is missing.");
        string expanded;
        if (pattern[0] == '%')
        {
            int close = pattern.IndexOf('%',1);
            // Take "%APPDATA%\Foo\a.ini": close is 8 and the character at index 9 is a backslash,
            // so it passes. A missing closing % gives -1, and "%%" gives 1, so both fail the
            // close<2 test.
            if (close<2 || close+1<pattern.Length && pattern[close+1]!='\\') throw new InvalidDataException("Application root token is unsupported.");
            // A bare "%APPDATA%" yields an empty suffix; otherwise the suffix starts after the
            // separator, giving "Foo\a.ini" in the example.
            string suffix = close+1==pattern.Length?string.Empty:pattern[(close+2)..];
            // This rejects a second token, a doubled separator and forward slashes in the
            // remainder.
            if (suffix.Contains('%') || suffix.StartsWith('\\') || suffix.Contains('/')) throw new InvalidDataException("Nested application root expansion is unsupported.");
            expanded = suffix.Length==0?Root(pattern[1..close]):Path.Combine(Root(pattern[1..close]),suffix);
        }
        else if (pattern.Contains('%')) throw new InvalidDataException("Undeclared environment expansion is unsupported.");
        else expanded = pattern;
        // Wildcards become 'x' only for the path check; the returned value still contains them.
        var exact = expanded.Replace('*','x').Replace('?','x');
        if (!WindowsTrustVerifier.TryReadFilePath(exact, out string path) || path != exact) throw new InvalidDataException("Resolved application pattern is not a restricted absolute local selection.");
        return expanded;
    }
    /// <summary>
    /// A null scope never matches.
    /// </summary>
    internal bool SameScope(ApplicationFileRecipeRoots? current) =>
        current is not null && ScopeDigest == current.ScopeDigest;
    public override string ToString() => "Selected application roots (not installation or mutation authority)";
}

internal sealed record ApplicationFileRecipeRootsObservation(
    ApplicationFileRecipeRoots Roots,ApplicationIniFileContext ContextBefore,
    ApplicationIniFileContext ContextAfter,DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,long StartedAtTimestamp,long CompletedAtTimestamp)
{
    /// <summary>
    /// These flags are constant false, whatever was observed.
    /// </summary>
    public bool PhysicalMachineIdentityObserved => false;
    public bool InteractiveAccountIdentityObserved => false;
    public bool MutationQualified => false;
    public override string ToString()=>"Selected application folder observation (not installation or mutation authority)";
}

internal sealed class ApplicationFileRecipeRootsProducer
{
    private readonly Func<CancellationToken,ApplicationIniFileContext> _readContext;
    private readonly Func<Environment.SpecialFolder,string> _getFolder;
    private readonly IClock _clock;
    internal ApplicationFileRecipeRootsProducer(Func<CancellationToken,ApplicationIniFileContext> readContext,Func<Environment.SpecialFolder,string> getFolder,IClock clock)
    {_readContext=readContext??throw new ArgumentNullException(nameof(readContext));_getFolder=getFolder??throw new ArgumentNullException(nameof(getFolder));_clock=clock??throw new ArgumentNullException(nameof(clock));}
    internal static ApplicationFileRecipeRootsProducer Native(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // The native producer reads the file context from the native reader and the folders from
        // Environment.GetFolderPath.
        return new(token=>ApplicationNativeReadContextReader.AcquireNative(clock,token).FileContext,folder=>Environment.GetFolderPath(folder),clock);
    }
    internal static ApplicationFileRecipeRoots ObserveNative(IClock clock,CancellationToken token)=>Native(clock).Observe(token);
    internal ApplicationFileRecipeRoots Observe(CancellationToken token)=>Acquire(token).Roots;
    internal ApplicationFileRecipeRootsObservation Acquire(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        long started=Stopwatch.GetTimestamp();
        DateTimeOffset startedAtUtc=_clock.UtcNow.ToUniversalTime();
        if(startedAtUtc==default)throw new InvalidDataException("The application-folder observation start is missing.");
        var first=Context(token);var selected=new Dictionary<string,string>(StringComparer.Ordinal);
        // Cancellation is checked before and after each folder read, and an empty or whitespace
        // folder path aborts the whole acquisition.
        void Add(string name,Environment.SpecialFolder folder){token.ThrowIfCancellationRequested();string value=_getFolder(folder);token.ThrowIfCancellationRequested();if(string.IsNullOrWhiteSpace(value))throw new InvalidDataException("A required selected application folder was not acquired.");selected.Add(name,value);}
        // All four roots are always requested, so the roots object always receives four entries.
        Add("APPDATA",Environment.SpecialFolder.ApplicationData);Add("LOCALAPPDATA",Environment.SpecialFolder.LocalApplicationData);Add("PROGRAMFILES",Environment.SpecialFolder.ProgramFiles);Add("PROGRAMFILES(X86)",Environment.SpecialFolder.ProgramFilesX86);
        var roots=new ApplicationFileRecipeRoots(first,selected);
        // The context is read a second time only after the roots are built, so the check below
        // covers the whole folder read.
        var second=Context(token);DateTimeOffset completedAtUtc=_clock.UtcNow.ToUniversalTime();token.ThrowIfCancellationRequested();
        long completed=Stopwatch.GetTimestamp();
        // Record equality compares both hashes by value. A context change between the two reads,
        // or wall or monotonic time going backwards, rejects the observation.
        if(first!=second||started<0||completed<started||completedAtUtc==default||completedAtUtc<startedAtUtc)throw new InvalidDataException("The application account, roots observation or interval changed during acquisition.");
        return new(roots,first,second,startedAtUtc,completedAtUtc,started,completed);
    }
    /// <summary>
    /// Every context read is validated and bracketed by cancellation checks; a null result throws.
    /// </summary>
    private ApplicationIniFileContext Context(CancellationToken token){token.ThrowIfCancellationRequested();var value=_readContext(token)??throw new InvalidDataException("The selected application account context is missing.");ApplicationIniFileBinding.ValidateContext(value);token.ThrowIfCancellationRequested();return value;}
}
