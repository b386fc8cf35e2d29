/*
 * Wraps two preference-file session factories so that every open, read and write runs under an
 * execution context that is captured once and rechecked around each step. The observe methods read
 * the context, open a read session through Open, and get back a ContextSession that checks the
 * context before and after every delegated call. The streams and security variants also read
 * streams and permissions before and after the content read, then validate evidence built from
 * those reads against a binding of the observed bytes and identity. AcquireOriginal reuses Observe
 * to confirm that prepared bytes still match the file. Update gives
 * ApplicationPreferenceFileUpdate.Run an update-session opener and callbacks, each wrapped in
 * context checks.
 */
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Apps;

internal sealed class ApplicationIniSessionResourceTransport :
    IApplicationIniFileResourceTransport,
    IApplicationIniFileStreamsTransport,
    IApplicationIniFileSecurityTransport
{
    /// <summary>
    /// Invoked again on every check, so one operation calls it many times; each result is compared
    /// with != against the value captured when the operation started.
    /// </summary>
    private readonly Func<CancellationToken, ApplicationIniFileContext> _context;
    private readonly Func<string, CancellationToken, IApplicationPreferenceFileSession> _openRead;
    private readonly Func<string, CancellationToken, IApplicationPreferenceFileSession> _openUpdate;

    internal ApplicationIniSessionResourceTransport(
        Func<CancellationToken, ApplicationIniFileContext> context,
        Func<string, CancellationToken, IApplicationPreferenceFileSession> openRead,
        Func<string, CancellationToken, IApplicationPreferenceFileSession> openUpdate)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _openRead = openRead ?? throw new ArgumentNullException(nameof(openRead));
        _openUpdate = openUpdate ?? throw new ArgumentNullException(nameof(openUpdate));
    }

    /// <summary>
    /// Checks cancellation both before and after the delegate runs. A null context becomes
    /// InvalidDataException, and any value must pass ValidateContext before it is returned.
    /// </summary>
    private ApplicationIniFileContext ReadContext(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var value = _context(token)
            ?? throw new InvalidDataException("Preference execution context was not acquired.");
        ApplicationIniFileBinding.ValidateContext(value);
        token.ThrowIfCancellationRequested();
        return value;
    }

    /// <summary>
    /// Re-reads the context rather than trusting a cached value, so a change made between two steps
    /// is caught at the next check.
    /// </summary>
    private void RequireContext(ApplicationIniFileContext expected, CancellationToken token)
    {
        if (ReadContext(token) != expected)
            throw new InvalidDataException("Preference execution context changed.");
    }

    /// <summary>
    /// Checks the context before calling the factory and again after, so a change that happens
    /// while the session opens is rejected. If anything fails after the session is acquired, the
    /// raw session is disposed before the rethrow; on success it is owned by the returned wrapper.
    /// </summary>
    private IApplicationPreferenceFileSession Open(
        string path,
        ApplicationIniFileContext expected,
        Func<string, CancellationToken, IApplicationPreferenceFileSession> factory,
        CancellationToken token)
    {
        RequireContext(expected, token);
        var session = factory(path, token)
            ?? throw new InvalidDataException("Preference session was not acquired.");
        try
        {
            RequireContext(expected, token);
            // The closure compares against the same expected context but uses whichever token the
            // wrapper's caller passes.
            return new ContextSession(session, current => RequireContext(expected, current));
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public ApplicationIniFileObservation Observe(string path, CancellationToken token)
    {
        var expected = ReadContext(token);
        using var session = Open(path, expected, _openRead, token);
        // Only the callback below assigns this; if Observe never invokes it, the null check
        // further down throws.
        WindowsTrustFileInformationRead? information = null;
        var observed = ApplicationPreferenceFileUpdate.Observe(
            session,
            current => information = current,
            token);
        // A final check after the session work, so content read under a context that has since
        // changed is never returned.
        RequireContext(expected, token);
        return new ApplicationIniFileObservation(
            expected,
            information ?? throw new InvalidDataException("Preference identity is missing."),
            observed.Item2);
    }


    public ApplicationIniFileStreamsObservation ObserveWithStreams(
        string path,
        CancellationToken token)
    {
        var expected = ReadContext(token);
        using var session = Open(path, expected, _openRead, token);
        // Open always returns a ContextSession, so this cast succeeds; an inner session without
        // stream support surfaces as NotSupportedException from ReadStreams instead.
        var streamSession = (IApplicationPreferenceFileStreamsSession)session;
        // Streams are read before and after the content observation, so the evidence covers the
        // whole read interval.
        var before = streamSession.ReadStreams(token);
        WindowsTrustFileInformationRead? information = null;
        var observed = ApplicationPreferenceFileUpdate.Observe(
            session,
            current => information = current,
            token);
        var after = streamSession.ReadStreams(token);
        RequireContext(expected, token);
        var inner = new ApplicationIniFileObservation(
            expected,
            information ?? throw new InvalidDataException("Preference identity is missing."),
            observed.Item2);
        var result = new ApplicationIniFileStreamsObservation(inner, before, after);
        // The binding is built from the bytes and identity just observed; the stream evidence from
        // the two reads must validate against it before the result is returned.
        var binding = ApplicationIniFileBinding.BindAcquired(expected, path, inner.Bytes, inner.Information);
        ApplicationQuarantineStreamEvidence.Acquire(result, path).Validate(binding);
        token.ThrowIfCancellationRequested();
        return result;
    }

    public ApplicationIniFileSecurityObservation ObserveWithSecurity(
        string path,
        CancellationToken token)
    {
        var expected = ReadContext(token);
        using var session = Open(path, expected, _openRead, token);
        var securitySession = (IApplicationPreferenceFileSecuritySession)session;
        var streamSession = (IApplicationPreferenceFileStreamsSession)session;
        // The reads run in the order permissions, streams, content, streams, permissions, so the
        // permission reads bracket the stream interval that ValidateStreamInterval checks below.
        var permissionsBefore = securitySession.ReadSecurity(token);
        var before = streamSession.ReadStreams(token);
        WindowsTrustFileInformationRead? information = null;
        var observed = ApplicationPreferenceFileUpdate.Observe(
            session,
            current => information = current,
            token);
        var after = streamSession.ReadStreams(token);
        var permissionsAfter = securitySession.ReadSecurity(token);
        RequireContext(expected, token);
        var inner = new ApplicationIniFileObservation(
            expected,
            information ?? throw new InvalidDataException("Preference identity is missing."),
            observed.Item2);
        var binding = ApplicationIniFileBinding.BindAcquired(expected, path, inner.Bytes, inner.Information);
        var streams = new ApplicationIniFileStreamsObservation(inner, before, after);
        var stream = ApplicationQuarantineStreamEvidence.Acquire(streams, path);
        stream.Validate(binding);
        var result = new ApplicationIniFileSecurityObservation(streams, permissionsBefore, permissionsAfter);
        var permission = ApplicationQuarantineSecurityEvidence.Acquire(result, binding);
        permission.Validate(binding);
        permission.ValidateStreamInterval(stream);
        token.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Native no-write acquisition of a prepared preference. The presented
    /// selection is consumed rather than trusted: bounded original content
    /// is reacquired from the resolved file and must equal the prepared
    /// bytes before the live identity replaces the preserved path proof.
    /// </summary>
    internal ApplicationIniFileSnapshot AcquireOriginal(
        ApplicationIniFileSnapshot selection,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Only an unbound selection is accepted; a selection that already carries a binding throws
        // instead of being rebound.
        if (selection.FileBinding is not null)
            throw new InvalidDataException(
                "A preserved file binding cannot be refreshed.");
        byte[] expected;
        try
        {
            expected = Convert.FromBase64String(selection.OriginalBase64);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                "Selected original bytes are malformed.",
                exception);
        }
        // FromBase64String ignores whitespace, so "QUJD\n" decodes to the same bytes as "QUJD".
        // Re-encoding yields "QUJD", which differs from the input, so the non-canonical form is
        // rejected.
        if (Convert.ToBase64String(expected) != selection.OriginalBase64)
            throw new InvalidDataException("Selected original bytes are not canonical.");
        var observation = Observe(selection.FilePath, token);
        // Content is compared byte for byte; any difference, including a different length, rejects
        // the selection.
        if (!observation.Bytes.AsSpan().SequenceEqual(expected))
            throw new InvalidDataException(
                "Current file bytes differ from the newly prepared selection.");
        // Copying into a new array keeps the returned record from sharing the selection's
        // collection instance.
        var preferences = selection.Preferences.ToArray();
        token.ThrowIfCancellationRequested();
        return selection with
        {
            Preferences = preferences,
            FileBinding = ApplicationIniFileBinding.BindAcquired(
                observation.Context,
                selection.FilePath,
                observation.Bytes,
                observation.Information),
        };
    }

    /// <summary>
    /// Checks the context and both callbacks before anything runs. The update session is opened
    /// only when Run calls the opener, and that open goes through the same context checks as the
    /// read paths.
    /// </summary>
    public ApplicationPreferenceFileUpdateResult Update(
        string path,
        ApplicationIniFileContext context,
        ApplicationPreferenceFileOriginal original,
        byte[] current,
        byte[] replacement,
        Action persistBeforeWrite,
        Action nativeEntering,
        CancellationToken token)
    {
        ApplicationIniFileBinding.ValidateContext(context);
        ArgumentNullException.ThrowIfNull(persistBeforeWrite);
        ArgumentNullException.ThrowIfNull(nativeEntering);
        RequireContext(context, token);
        return ApplicationPreferenceFileUpdate.Run(
            original,
            current,
            replacement,
            () => Open(path, context, _openUpdate, token),
            () =>
            {
                // Checking before and after persistBeforeWrite means a context change made during
                // that callback stops Run before it continues.
                RequireContext(context, token);
                persistBeforeWrite();
                RequireContext(context, token);
            },
            token,
            () =>
            {
                // The same bracketing applies to nativeEntering, so Run never proceeds past it
                // under a changed context.
                RequireContext(context, token);
                nativeEntering();
                RequireContext(context, token);
            });
    }

    /// <summary>
    /// Every delegated call except Dispose runs the context check before and after. The byte and
    /// write methods take no token, so they check with CancellationToken.None: cancellation cannot
    /// interrupt them, but a context change still throws.
    /// </summary>
    private sealed class ContextSession : IApplicationPreferenceFileSession,
        IApplicationPreferenceFileStreamsSession, IApplicationPreferenceFileSecuritySession
    {
        private IApplicationPreferenceFileSession _session;
        private Action<CancellationToken> _check;
        public ContextSession(IApplicationPreferenceFileSession session, Action<CancellationToken> check)
        {
            _session = session;
            _check = check;
        }

        public WindowsTrustFileSecurityRead ReadSecurity(CancellationToken token)
        {
            _check(token);
            if (_session is not IApplicationPreferenceFileSecuritySession security)
                throw new NotSupportedException(
                    "This retained session has no qualified security observation capability.");
            var value = security.ReadSecurity(token);
            if (value?.Queries is null)
                throw new InvalidDataException("Security query outcomes were not acquired.");
            // Taking one item past the bound of 4 finds an oversized enumeration without
            // enumerating it fully. For example, 6 queries give 5 items, and 5 > 4 throws.
            // Requiring the length to equal Count also rejects a collection whose enumeration
            // disagrees with its reported count.
            var queries = value.Queries.Take(5).ToArray();
            if (queries.Length > 4 || queries.Length != value.Queries.Count)
                throw new InvalidDataException("Security query enumeration exceeds its declared bound.");
            // The returned value holds copied read-only arrays, so later changes to the source
            // collections do not reach it.
            value = value with
            {
                Queries = Array.AsReadOnly(queries),
                Before = FreezeInformation(value.Before),
                After = FreezeInformation(value.After)
            };
            _check(token);
            return value;
        }

        public WindowsTrustFileStreamsRead ReadStreams(CancellationToken token)
        {
            _check(token);
            if (_session is not IApplicationPreferenceFileStreamsSession streams)
                throw new NotSupportedException(
                    "This retained session has no qualified stream observation capability.");
            var value = streams.ReadStreams(token);
            if (value?.Streams is null || value.Queries is null)
                throw new InvalidDataException("Stream observation collections were not acquired.");
            // The same one-past-the-bound check as for security reads, with bounds of 256 streams
            // and 5 queries.
            var entries = value.Streams.Take(257).ToArray();
            var queries = value.Queries.Take(6).ToArray();
            if (entries.Length > 256 || queries.Length > 5 ||
                entries.Length != value.Streams.Count ||
                queries.Length != value.Queries.Count)
                throw new InvalidDataException("Stream observation exceeds its declared bound or enumeration.");
            value = value with
            {
                Streams = Array.AsReadOnly(entries),
                Queries = Array.AsReadOnly(queries),
                Before = FreezeInformation(value.Before),
                After = FreezeInformation(value.After)
            };
            _check(token);
            return value;
        }

        /// <summary>
        /// A null value passes through unchanged. Steps beyond the first 4 are dropped without an
        /// error, unlike the collections above, which throw when they exceed their bound.
        /// </summary>
        private static WindowsTrustFileInformationRead? FreezeInformation(
            WindowsTrustFileInformationRead? value)
        {
            if (value is null)
                return null;
            if (value.Steps is null)
                throw new InvalidDataException("File observation steps were not acquired.");
            return value with
            {
                Steps = Array.AsReadOnly(value.Steps.Take(4).ToArray())
            };
        }

        public WindowsTrustFileInformationRead ReadInformation(CancellationToken token)
        {
            _check(token);
            var value = _session.ReadInformation(token);
            _check(token);
            return value;
        }

        public byte[] ReadExactBytes(int length)
        {
            _check(CancellationToken.None);
            var value = _session.ReadExactBytes(length);
            _check(CancellationToken.None);
            return value;
        }

        public void WriteContent(ReadOnlySpan<byte> content)
        {
            _check(CancellationToken.None);
            _session.WriteContent(content);
            _check(CancellationToken.None);
        }

        public void SetLength(int length)
        {
            _check(CancellationToken.None);
            _session.SetLength(length);
            _check(CancellationToken.None);
        }

        public void FlushToDisk()
        {
            _check(CancellationToken.None);
            _session.FlushToDisk();
            _check(CancellationToken.None);
        }

        /// <summary>
        /// Dispose skips the context check, so the session can still be released after the context
        /// has changed.
        /// </summary>
        public void Dispose() => _session.Dispose();
    }
}
