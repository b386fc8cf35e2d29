/*
 * Implements a tweak that exercises the backup, apply, verify and rollback pipeline against a
 * canary value held by RegistryCanaryStore. CaptureBackupAsync must run before ApplyAsync, because
 * it records the store's current snapshot as JSON in the artifact, and RollbackAsync depends on
 * that payload alone. ApplyAsync writes the context's transaction ID, and VerifyAsync checks that
 * same ID, so both need the same TweakExecutionContext.TransactionId.
 */
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Tweaks;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class RegistryCanaryTweak:ITweak
{
    public const string Id="dev.registry-canary";private readonly RegistryCanaryStore store;
    public RegistryCanaryTweak(RegistryCanaryStore store){this.store=store;Metadata=new(){Id=Id,Name="Registry transaction canary",Description="Temporarily writes one app-owned HKCU value to validate backup and rollback.",Classification=TweakClassification.SafeAndDocumented,Decision=ProductDecision.Core,Reversibility=Reversibility.Simple,RequiresRestart=false,Evidence=["Internal integration test; app-owned HKCU path only."]};}
    public TweakMetadata Metadata{get;}
    /// <summary>
    /// Reports applicable unconditionally without consulting the store, so the canary never gets
    /// skipped.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();return ValueTask.FromResult(TweakDetection.Applicable("The app-owned Registry canary is ready for transactional testing."));}
    /// <summary>
    /// The registryPath and valueName entries only label the artifact; rollback ignores them and
    /// restores solely from PayloadJson.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();var snapshot=store.Capture();return ValueTask.FromResult(new BackupArtifact{TweakId=Metadata.Id,SchemaVersion=1,CapturedAtUtc=DateTimeOffset.UtcNow,PayloadJson=JsonSerializer.Serialize(snapshot),Metadata=new Dictionary<string,string>(StringComparer.Ordinal){["registryPath"]="HKCU\\Software\\MoldsTweaksSuite\\IntegrationTest",["valueName"]="TransactionCanary"}});}
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();store.WriteCanary(context.TransactionId);return ValueTask.FromResult(OperationResult.Ok("The Registry canary value was written."));}
    /// <summary>
    /// Fails rather than throwing on a mismatch, for example when another transaction's ID was
    /// written in between.
    /// </summary>
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,TweakDetection detection,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();return ValueTask.FromResult(store.VerifyCanary(context.TransactionId)?OperationResult.Ok("The Registry canary value was verified."):OperationResult.Fail("The Registry canary value did not match the transaction ID."));}
    /// <summary>
    /// A payload of the JSON literal null deserializes to null and throws InvalidDataException;
    /// after restoring, the store is compared with the snapshot so the result reflects the actual
    /// state.
    /// </summary>
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,BackupArtifact backup,CancellationToken cancellationToken)
    {var snapshot=JsonSerializer.Deserialize<RegistryCanarySnapshot>(backup.PayloadJson)??throw new InvalidDataException("The Registry canary backup could not be read.");store.Restore(snapshot);return ValueTask.FromResult(store.Matches(snapshot)?OperationResult.Ok("The previous Registry state was restored and verified."):OperationResult.Fail("The previous Registry state could not be verified."));}
}
