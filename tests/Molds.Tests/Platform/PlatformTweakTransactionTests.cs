using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Application.Licensing;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Licensing;
using Molds.Platform.Windows.Presentation;
using Molds.Platform.Windows.Security;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Tests.Platform;

public sealed class PlatformTweakTransactionTests : IDisposable
{
    /// <summary>
    /// The original state every restore and rollback must return to.
    /// </summary>
    private static readonly WindowsAnimationState AllOn = new(true, true, true);
    private readonly string _root = Directory.CreateTempSubdirectory("molds-platform-").FullName;
    private readonly MemoryBackupStore _backups = new();
    private WindowsAnimationState _animations = AllOn;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Only the apply setter varies between tests; reading and restoring always go straight to
    /// _animations.
    /// </summary>
    private ReduceWindowsAnimationsTweak Animations(Action<WindowsAnimationState> set) =>
        new(() => _animations, set, original => _animations = original);

    private Task<TransactionReport> ApplyAsync(ITweak tweak, ITweakExecutionAuthorizer? authorizer = null) =>
        new TweakTransactionEngine(_backups, authorizer: authorizer)
            .ExecuteAsync([tweak], TestSystem.Profile(), new ExecutionOptions { Mode = ExecutionMode.Apply }).AsTask();

    [Fact]
    public async Task Reducing_animations_is_applied_verified_and_restored_from_its_backup()
    {
        var tweak = Animations(desired => _animations = desired);

        var report = await ApplyAsync(tweak);

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        Assert.True(_animations.IsReduced);
        var restore = await new TweakRestoreEngine(_backups)
            .RestoreAsync(tweak, TestSystem.Profile(), report.Tweaks.Single().Backup!);
        Assert.Equal(RestoreStatus.Succeeded, restore.Status);
        Assert.Equal(AllOn, _animations);
    }

    [Fact]
    public async Task A_setter_that_fails_partway_is_rolled_back_to_the_original()
    {
        // The first of the three writes lands, then Windows refuses the next one.
        var tweak = Animations(_ =>
        {
            // One field changes before the throw, so rollback has a real partial change to undo.
            _animations = _animations with { MinimizeRestore = false };
            throw new InvalidOperationException("SystemParametersInfo failed.");
        });

        var report = await ApplyAsync(tweak);

        Assert.Equal(TransactionStatus.FailedAndRolledBack, report.Status);
        Assert.Equal(AllOn, _animations);
    }

    /// <summary>
    /// With an empty vault, a control that requires Premium is rejected before anything changes,
    /// while a Free control applies.
    /// </summary>
    [Theory]
    [InlineData(MoldsTier.Premium, TransactionStatus.Rejected, false)]
    [InlineData(MoldsTier.Free, TransactionStatus.Succeeded, true)]
    public async Task The_licence_authorizer_refuses_a_premium_control_with_an_empty_vault(
        MoldsTier required, TransactionStatus expected, bool changed)
    {
        var identity = new MoldsHardwareIdentity(Convert.ToHexString(SHA256.HashData("test-pc"u8)), "TEST", 3);
        // No vault file exists yet under the fresh root, so the vault holds no licence.
        var vault = new LicenseVaultStore(Path.Combine(_root, "license.vault"), () => identity.Digest);
        var authorizer = new MoldsLicensedExecutionAuthorizer(_ => required, vault, () => identity);

        var report = await ApplyAsync(Animations(desired => _animations = desired), authorizer);

        Assert.Equal(expected, report.Status);
        Assert.Equal(changed, _animations.IsReduced);
    }

    [Fact]
    public void Release_integrity_is_verified_only_against_the_signed_manifest()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var program = Path.Combine(_root, "Molds.dll");
        File.WriteAllText(program, "release");
        // The manifest maps a file name to the uppercase hex SHA-256 of its content, and the
        // signature covers these exact bytes.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["Molds.dll"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("release"))),
        });
        File.WriteAllBytes(Path.Combine(_root, "molds-release.manifest.json"), manifest);
        File.WriteAllText(Path.Combine(_root, "molds-release.manifest.sig"),
            Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

        // Without a public key the result is Unverifiable, never Verified, even though the file
        // matches.
        Assert.Equal(MoldsReleaseIntegrity.Unverifiable, MoldsSecurityShield.VerifyRelease(null, _root));
        Assert.Equal(MoldsReleaseIntegrity.Verified, MoldsSecurityShield.VerifyRelease(publicKey, _root));
        // Manifest and signature stay untouched, so only the changed file content is detected.
        File.WriteAllText(program, "patched");
        Assert.Equal(MoldsReleaseIntegrity.TamperedFile, MoldsSecurityShield.VerifyRelease(publicKey, _root));
    }

    /// <summary>Keeps saved backups in memory, keyed by their reference.</summary>
    private sealed class MemoryBackupStore : IBackupStore
    {
        private readonly Dictionary<BackupReference, BackupArtifact> _saved = [];

        public ValueTask<BackupReference> SaveAsync(Guid transactionId, BackupArtifact artifact, CancellationToken cancellationToken)
        {
            // The reference carries a hash of the payload, so the same tweak saved twice with
            // different payloads gets two entries.
            var reference = new BackupReference(transactionId, artifact.TweakId, artifact.TweakId + ".json",
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(artifact.PayloadJson))));
            _saved[reference] = artifact;
            return ValueTask.FromResult(reference);
        }

        /// <summary>
        /// An unknown reference throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public ValueTask<BackupArtifact> LoadAndVerifyAsync(BackupReference reference, CancellationToken cancellationToken) =>
            ValueTask.FromResult(_saved[reference]);
    }
}
