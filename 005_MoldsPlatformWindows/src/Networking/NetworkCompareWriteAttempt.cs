/*
 * Binds one RSS or TCP setting change to SHA-256 digests of its JSON-serialized selector, expected
 * state and desired state. The constructor also builds a refusal envelope. GuardScript embeds that
 * envelope in a PowerShell function that prints it and exits with the refusal code. After a
 * command runs, ReadNoEntryFailure recognizes exactly that output and returns an exception tied to
 * this instance, which Accepts later checks by reference. MatchesRss and MatchesTcp recompute the
 * digests to confirm that a later call describes the same change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// Compare-before-write token for one RSS or TCP setting change. Its guard
/// script defines a PowerShell function that prints a selector-bound
/// RejectedBeforeSetter envelope and exits with <see cref="RefusalExitCode"/>.
/// </summary>
internal sealed class NetworkCompareWriteAttempt
{
    /// <summary>
    /// GuardScript's exit statement and ReadNoEntryFailure's check both read this constant, so they
    /// stay in step.
    /// </summary>
    internal const int RefusalExitCode = 73;
    private readonly string _kind;
    private readonly string _resource;
    private readonly string _expected;
    private readonly string _desired;

    private NetworkCompareWriteAttempt(
        string kind,
        string resource,
        string expected,
        string desired)
    {
        _kind = kind;
        _resource = resource;
        _expected = expected;
        _desired = desired;
        // The envelope is built once with a fresh requestId, so two attempts with identical
        // digests still produce different envelopes, and each recognizes only its own script's
        // output.
        RefusalEnvelopeJson = JsonSerializer.Serialize(
            new
            {
                schemaVersion = 1,
                requestId = Guid.NewGuid().ToString("D"),
                kind,
                selectorSha256 = resource,
                expectedSha256 = expected,
                desiredSha256 = desired,
                result = "RejectedBeforeSetter",
                wroteDatagramBytes = false,
            });
    }

    internal static NetworkCompareWriteAttempt ForRss(
        ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired)
    {
        // The selector digest covers only the interface GUID, so two changes on one adapter share
        // a selector and differ only in their expected and desired digests.
        return new NetworkCompareWriteAttempt(
            "RSS",
            Hash(expected.InterfaceGuid),
            Hash(expected),
            Hash(desired));
    }

    internal static NetworkCompareWriteAttempt ForTcp(
        TcpAutoTuningSetting expected,
        TcpAutoTuningSetting desired)
    {
        return new NetworkCompareWriteAttempt(
            "TCP",
            Hash(expected.SettingName),
            Hash(expected),
            Hash(desired));
    }

    internal bool MatchesRss(
        ReceiveSideScalingAdapter expected,
        ReceiveSideScalingAdapter desired)
    {
        return Matches(
            "RSS",
            Hash(expected.InterfaceGuid),
            Hash(expected),
            Hash(desired));
    }

    internal bool MatchesTcp(
        TcpAutoTuningSetting expected,
        TcpAutoTuningSetting desired)
    {
        return Matches(
            "TCP",
            Hash(expected.SettingName),
            Hash(expected),
            Hash(desired));
    }

    private bool Matches(
        string kind,
        string resource,
        string expected,
        string desired)
    {
        // All four ordinal comparisons must hold; the kind keeps RSS and TCP attempts apart even
        // if their digests coincided.
        return _kind == kind
            && _resource == resource
            && _expected == expected
            && _desired == desired;
    }

    internal string RefusalEnvelopeJson { get; }

    internal string GuardScript
    {
        get
        {
            // Base64 keeps quotes in the JSON from ending the single-quoted PowerShell literal.
            string encoded = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(RefusalEnvelopeJson));
            return "function Stop-MoldsNetworkCompareBeforeSetter {\n" +
                $" [Console]::Out.WriteLine([System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('{encoded}')))\n" +
                $" exit {RefusalExitCode}\n" +
                "}\n";
        }
    }

    internal sealed class NetworkWriteNotEnteredException : InvalidOperationException
    {
        private readonly NetworkCompareWriteAttempt _attempt;

        internal NetworkWriteNotEnteredException(NetworkCompareWriteAttempt attempt)
            : base("The selected Network comparison refused before setter entry.")
        {
            _attempt = attempt;
        }

        internal bool IsFrom(NetworkCompareWriteAttempt attempt)
        {
            // Identity, not envelope equality, is checked, so a failure raised by another attempt
            // is rejected even when its contents match.
            return ReferenceEquals(_attempt, attempt);
        }
    }

    internal NetworkWriteNotEnteredException? ReadNoEntryFailure(
        WindowsCommandResult result)
    {
        // Stderr text, null or over-4096-character stdout, or any envelope mismatch returns null,
        // so an unrelated exit 73 is not taken as a refusal; Trim drops the newline that WriteLine
        // adds.
        if (result.ExitCode != RefusalExitCode
            || !string.IsNullOrWhiteSpace(result.StandardError)
            || result.StandardOutput is not { Length: <= 4096 } stdout
            || !string.Equals(stdout.Trim(), RefusalEnvelopeJson, StringComparison.Ordinal))
        {
            return null;
        }

        return new NetworkWriteNotEnteredException(this);
    }

    internal bool Accepts(NetworkWriteNotEnteredException failure)
    {
        return failure.IsFrom(this);
    }

    private static string Hash<T>(T value)
    {
        // The digest is 64 uppercase hex characters over System.Text.Json output; a string is
        // hashed in its quoted JSON form, and records depend on their serialized property names
        // and order.
        return Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(value)));
    }
}
