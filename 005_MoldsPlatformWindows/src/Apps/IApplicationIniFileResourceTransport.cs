namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Reads and updates selected application preference files, each call bound to one acquired
/// machine/account context.
/// </summary>
internal interface IApplicationIniFileResourceTransport
{
    ApplicationIniFileObservation Observe(string path, CancellationToken token);

    /// <summary>
    /// Replaces <paramref name="current"/> with <paramref name="replacement"/> only while the file
    /// still holds the expected object and bytes. <paramref name="persistBeforeWrite"/> runs
    /// before the first write and <paramref name="nativeEntering"/> right before it.
    /// </summary>
    ApplicationPreferenceFileUpdateResult Update(
        string path,
        ApplicationIniFileContext context,
        ApplicationPreferenceFileOriginal original,
        byte[] current,
        byte[] replacement,
        Action persistBeforeWrite,
        Action nativeEntering,
        CancellationToken token);
}

/// <summary>Observes a file together with two bracketing reads of its named streams.</summary>
internal interface IApplicationIniFileStreamsTransport
{
    ApplicationIniFileStreamsObservation ObserveWithStreams(string path, CancellationToken token);
}

/// <summary>Observes a file with its streams, bracketed by two reads of its security subset.</summary>
internal interface IApplicationIniFileSecurityTransport
{
    ApplicationIniFileSecurityObservation ObserveWithSecurity(string path, CancellationToken token);
}
