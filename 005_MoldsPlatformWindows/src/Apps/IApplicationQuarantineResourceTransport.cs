namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Observes a selected file or tree and moves it once between its original path and its
/// quarantine path, each call bound to one acquired machine/account context.
/// </summary>
internal interface IApplicationQuarantineResourceTransport
{
    ApplicationQuarantineObservation Observe(string source, string target,
        ApplicationQuarantineReadScope limits, CancellationToken token);

    /// <summary>
    /// Observes the source, runs <paramref name="preflight"/> on that observation and
    /// <paramref name="nativeEntering"/> right before the one rename, then observes the output.
    /// </summary>
    ApplicationQuarantineMoveResult Move(string source, string target, ApplicationIniFileContext expected,
        ApplicationQuarantineReadScope limits, Action<ApplicationQuarantineObservation> preflight,
        Action nativeEntering, CancellationToken token);
}

/// <summary>
/// One session over a selected source and its parents: one source observation, at most one
/// rename, then one observation of the entered output.
/// </summary>
internal interface IApplicationQuarantineResourceSession : IDisposable
{
    ApplicationQuarantineObservation ObserveSource(CancellationToken token);

    ApplicationQuarantineRenameDispatch RenameToSelectedLeafNoReplace();

    ApplicationQuarantineObservation ObserveEnteredOutput(CancellationToken token);
}
