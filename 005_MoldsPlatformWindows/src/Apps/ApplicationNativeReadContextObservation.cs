/*
 * Builds a read-only logical context from the machine name and an account observation. The host
 * name is read before and after the account observation, and the execution SID hash is read again
 * at the end; all of these must agree. The scope is the SHA-256 hex of JSON holding the purpose
 * constant, the normalized host name and the domain SID hash, and it is paired with the execution
 * SID hash. Origin keeps the hashed host name and the domain hash for diagnostics.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Molds.Core.Contracts;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationNativeReadContextObservation(
    ApplicationIniFileContext FileContext,
    DateTimeOffset StartedUtc,
    DateTimeOffset FinishedUtc,
    long StartedTimestamp,
    long FinishedTimestamp)
{
    internal const string Scope = "apps-read-only-logical-host-account-domain-v1";
    public ApplicationLogicalHostAccountOrigin Origin { get; init; } = null!;

    /// <summary>
    /// Read-only host plus domain-SID subject; not physical machine or
    /// signed-in account identity. Admits no lease, quota, progress,
    /// maintenance, ownership or mutation request.
    /// </summary>
    public string ContextScope => Scope;
    public bool PhysicalMachineIdentityObserved => false;
    public bool InteractiveAccountIdentityObserved => false;
    public bool MutationQualified => false;
    /// <summary>
    /// Diagnostic only; hashed host and account-domain values remain available on
    /// <see cref="Origin"/> without making this scope a lease or ownership key.
    /// </summary>
    public override string ToString() => "Read-only logical host/account observation (not mutation authority)";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ApplicationLogicalHostAccountOrigin(
    string MachineNameSha256,
    string AccountDomainSidSha256)
{
    /// <summary>
    /// Both values must satisfy RegistryAccountContextObservation.Hash; otherwise the origin is
    /// rejected as incomplete.
    /// </summary>
    internal void Validate()
    {
        if (!RegistryAccountContextObservation.Hash(MachineNameSha256) ||
            !RegistryAccountContextObservation.Hash(AccountDomainSidSha256))
            throw new InvalidDataException("Logical host/account origin is incomplete.");
    }

    public override string ToString() => "Logical host/account origin (not physical identity)";
}

/// <summary>
/// Acquires a read-only logical host/account-domain context from host
/// observations taken around an account observation. The resulting scope
/// stops at those two boundaries and is not a machine or interactive-account claim.
/// </summary>
internal static class ApplicationNativeReadContextReader
{
    internal static ApplicationNativeReadContextObservation AcquireNative(
        IClock clock,
        CancellationToken token)
        => Acquire(
            clock,
            () => Environment.MachineName,
            RegistryAccountContextReader.AcquireNative,
            RegistryAccountContextReader.ReadExecutionSidSha256,
            token);

    internal static ApplicationNativeReadContextObservation Acquire(
        IClock clock,
        Func<string> host,
        Func<RegistryAccountContextObservation> account,
        Func<string> actor,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(actor);
        token.ThrowIfCancellationRequested();
        // A monotonic Stopwatch timestamp is recorded alongside the clock time, so the interval
        // does not depend on wall-clock changes.
        var stopwatch = Stopwatch.GetTimestamp();
        var started = clock.UtcNow;
        // The host is read on both sides of the account observation; if the two normalized names
        // differ, acquisition throws.
        var before = Host(host());
        token.ThrowIfCancellationRequested();
        var observation = account() ?? throw new InvalidDataException(
            "Read-only account context is missing.");
        observation.Validate();
        token.ThrowIfCancellationRequested();
        var after = Host(host());
        token.ThrowIfCancellationRequested();
        var sid = actor();
        token.ThrowIfCancellationRequested();
        // The SID read separately must pass the Hash check and equal the account observation's
        // ExecutionSidSha256, so a change of identity during acquisition is rejected.
        if (before != after || !RegistryAccountContextObservation.Hash(sid) ||
            sid != observation.ExecutionSidSha256)
            throw new InvalidDataException(
                "Read-only logical host/account context changed during acquisition.");
        // The serialized anonymous object fixes the hashed text, so changing the Scope constant
        // changes every derived scope.
        var scope = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                new
                {
                    purpose = ApplicationNativeReadContextObservation.Scope,
                    machine = before,
                    domain = observation.AccountDomainSidSha256
                }))));
        // Two accounts on the same host and domain share the scope but still differ in the
        // execution SID part.
        var context = new ApplicationIniFileContext(scope, observation.ExecutionSidSha256);
        ApplicationIniFileBinding.ValidateContext(context);
        var finished = clock.UtcNow;
        token.ThrowIfCancellationRequested();
        return new ApplicationNativeReadContextObservation(
            context,
            started,
            finished,
            stopwatch,
            Stopwatch.GetTimestamp())
        {
            Origin = new ApplicationLogicalHostAccountOrigin(
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(before))),
                observation.AccountDomainSidSha256)
        };
    }

    /// <summary>
    /// Rejects empty names, padded names, names longer than 255 characters, and names with control
    /// characters or slashes. Upper-casing makes "host-a" and "HOST-A" produce the same scope.
    /// </summary>
    private static string Host(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name != name.Trim() ||
            name.Any(c => char.IsControl(c) || c is '/' or '\\'))
            throw new InvalidDataException(
                "Read-only logical host observation is missing or unsupported.");
        return name.ToUpperInvariant();
    }
}
