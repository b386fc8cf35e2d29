using Molds.Core.Domain;
using System;
using System.Collections.Generic;
namespace Molds.Platform.Windows.Recipes
{
    internal sealed record MoldsMitigationPairBackup(Registry.RegistryValueSnapshot Override, Registry.RegistryValueSnapshot Mask);
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    internal sealed class MoldsCpuMitigationTweak : Molds.Core.Contracts.ITweak
    {
        private const string QualificationRequired = "The shared CPU-mitigation mechanism is not qualified: FeatureSettingsOverrideMask=3 can accompany enabled or disabled mitigations, and Registry intent does not establish effective CPU/OS/microcode protection. Exact pair ownership and recovery must be qualified before mutation. No Registry value was read or changed.";
        public MoldsCpuMitigationTweak(TweakMetadata metadata, MoldsCpuMitigationKind kind)
        {
            ArgumentNullException.ThrowIfNull(metadata);
            if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            TweakMetadata source = metadata with { Classification = TweakClassification.Experimental, Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple }; var values = new List<string>(); values.AddRange(System.Linq.Enumerable.Where(metadata.Evidence, static value => !string.Equals(value, "MOLDS exact-state restore", System.StringComparison.Ordinal))); values.Add("Evidence-gated CPU/OS/microcode mitigation semantics; shared pair ownership and recovery are unqualified."); values.Add("https://support.microsoft.com/en-us/help/4073119");
            Metadata = source with { Evidence = values.AsReadOnly() };
        }
        public TweakMetadata Metadata { get; }
        public System.Threading.Tasks.ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, System.Threading.CancellationToken cancellationToken)
        { cancellationToken.ThrowIfCancellationRequested(); return System.Threading.Tasks.ValueTask.FromResult(TweakDetection.Blocked(QualificationRequired)); }
        public System.Threading.Tasks.ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, System.Threading.CancellationToken cancellationToken)
        { cancellationToken.ThrowIfCancellationRequested(); throw new InvalidOperationException("A new CPU-mitigation backup cannot be acquired by this unqualified mechanism. " + QualificationRequired); }
        public System.Threading.Tasks.ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, System.Threading.CancellationToken cancellationToken)
        { cancellationToken.ThrowIfCancellationRequested(); return System.Threading.Tasks.ValueTask.FromResult(OperationResult.Blocked("Apply blocked before mutation. " + QualificationRequired)); }
        public System.Threading.Tasks.ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, System.Threading.CancellationToken cancellationToken)
        { cancellationToken.ThrowIfCancellationRequested(); return System.Threading.Tasks.ValueTask.FromResult(OperationResult.Blocked("Effective mitigation verification is unqualified. " + QualificationRequired)); }
        public System.Threading.Tasks.ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, System.Threading.CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(backup); cancellationToken.ThrowIfCancellationRequested();
            if (!string.Equals(backup.TweakId, Metadata.Id, System.StringComparison.Ordinal)) return System.Threading.Tasks.ValueTask.FromResult(OperationResult.Fail("The CPU-mitigation backup belongs to a different tweak; no Registry value was read or changed."));
            if (backup.SchemaVersion != 1) return System.Threading.Tasks.ValueTask.FromResult(OperationResult.Fail("The CPU-mitigation backup schema is unsupported; no Registry value was read or changed."));
            return System.Threading.Tasks.ValueTask.FromResult(OperationResult.Blocked("Restore blocked before mutation. The historical schema-1 backup is retained; the pair payload has not been promoted to verified ownership or recovery authority. " + QualificationRequired));
        }
    }
    internal interface IMoldsServiceRegistryKey : IDisposable { MoldsDynamicRegistryKeySnapshot Read(); void WriteStart(int value); void RestoreStart(Registry.RegistryValueSnapshot original); void Flush(); void WriteStart(int value, System.Threading.CancellationToken token) { token.ThrowIfCancellationRequested(); WriteStart(value); } }
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    internal sealed class NativeMoldsServiceRegistryBackend : IMoldsServiceRegistryBackend
    {
        public string ReadContext() { using var root=OpenRoot(); var binding=Binding(root); var account=Registry.RegistryAccountContextReader.AcquireNative(); binding.ValidateServicesRoot(root.Name,Registry.NativeRegistryKeyNameReader.Read(root.Handle,System.Threading.CancellationToken.None)); return binding.SerializeContext(Environment.Is64BitProcess,Environment.Is64BitOperatingSystem,account); }
        private static Microsoft.Win32.RegistryKey OpenRoot() => Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services",false) ?? throw new System.IO.InvalidDataException("The Services root could not be acquired.");
        private static Registry.NativeSystemRegistryNameBinding Binding(Microsoft.Win32.RegistryKey root)=>Registry.NativeSystemRegistryNameBinding.Acquire(@"SYSTEM\CurrentControlSet\Services",root);
        private static void Validate(Microsoft.Win32.RegistryKey root,Microsoft.Win32.RegistryKey? key,string path,Registry.NativeSystemRegistryNameBinding binding){binding.ValidateServicesRoot(root.Name,Registry.NativeRegistryKeyNameReader.Read(root.Handle,System.Threading.CancellationToken.None));if(key!=null)binding.ValidateLeaf(path,key.Name,Registry.NativeRegistryKeyNameReader.Read(key.Handle,System.Threading.CancellationToken.None));}
        public MoldsDynamicRegistryKeySnapshot Read(string path) { using var root=OpenRoot();var binding=Binding(root);string leaf=binding.RelativeLeaf(path);using var key=root.OpenSubKey(leaf,false); return Snapshot(path,root,key,binding); }
        public IMoldsServiceRegistryKey? OpenExisting(string path) { string execution=Registry.RegistryAccountContextReader.ReadExecutionSidSha256();var root=OpenRoot();try{var binding=Binding(root);string leaf=binding.RelativeLeaf(path);var key=root.OpenSubKey(leaf,true); if(key==null){root.Dispose();return null;}try{Validate(root,key,path,binding);Registry.RegistryAccountContextReader.RequireExecutionSid(execution);return new Handle(path,root,key,binding,execution);}catch{key.Dispose();throw;}} catch{root.Dispose();throw;} }
        private static MoldsDynamicRegistryKeySnapshot Snapshot(string path,Microsoft.Win32.RegistryKey root,Microsoft.Win32.RegistryKey? key,Registry.NativeSystemRegistryNameBinding binding){binding.RelativeLeaf(path);Validate(root,key,path,binding);var snapshot=new MoldsDynamicRegistryKeySnapshot(path,key!=null,new[]{new MoldsRegistryValueState("Start",key==null?new Registry.RegistryValueSnapshot(false,null,null):Registry.ExactRegistryValueStore.Capture(key,"Start"))},null,null);Validate(root,key,path,binding);return snapshot;}
        private sealed class Handle:IMoldsServiceRegistryKey { private string servicePath; private Microsoft.Win32.RegistryKey rootKey,serviceKey;private Registry.NativeSystemRegistryNameBinding nameBinding;private string expectedSid; public Handle(string path,Microsoft.Win32.RegistryKey root,Microsoft.Win32.RegistryKey key,Registry.NativeSystemRegistryNameBinding binding,string executionSid){servicePath=path;rootKey=root;serviceKey=key;nameBinding=binding;expectedSid=executionSid;} public MoldsDynamicRegistryKeySnapshot Read(){Registry.RegistryAccountContextReader.RequireExecutionSid(expectedSid);var value=NativeMoldsServiceRegistryBackend.Snapshot(servicePath,rootKey,serviceKey,nameBinding);Registry.RegistryAccountContextReader.RequireExecutionSid(expectedSid);return value;} public void WriteStart(int value){NativeMoldsServiceRegistryBackend.Validate(rootKey,serviceKey,servicePath,nameBinding);Registry.RegistryAccountContextReader.RequireExecutionSid(expectedSid);serviceKey.SetValue("Start",value,Microsoft.Win32.RegistryValueKind.DWord);} public void RestoreStart(Registry.RegistryValueSnapshot original){NativeMoldsServiceRegistryBackend.Validate(rootKey,serviceKey,servicePath,nameBinding);Registry.RegistryAccountContextReader.RequireExecutionSid(expectedSid);Registry.ExactRegistryValueStore.Restore(serviceKey,"Start",original);} public void Flush(){NativeMoldsServiceRegistryBackend.Validate(rootKey,serviceKey,servicePath,nameBinding);Registry.RegistryAccountContextReader.RequireExecutionSid(expectedSid);serviceKey.Flush();} public void Dispose(){try{serviceKey.Dispose();}finally{rootKey.Dispose();}} }
    }
    internal sealed record MoldsNetBtInventory(bool RootExisted, IReadOnlyList<MoldsDynamicRegistryKeySnapshot> Keys);
}
