/*
 * Decorates a service Registry backend so that a Services key with no Type value and no SCM
 * registration is reported as a missing key. Each Read or OpenExisting first gathers registration
 * facts for the path and checks that they agree with one another. Residue gets a synthetic absent
 * snapshot or a null handle, and every other path is passed to the inner backend unchanged. The
 * native fact reader opens the key read-only, verifies the committed Registry names of the root
 * and the leaf, and asks the SCM about the service only when the Type value is missing.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Registry;
using SystemRegistry = Microsoft.Win32.Registry;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Facts about one Services key: whether the key and its Type value exist, and whether the SCM
/// reported the service as absent or as registered.
/// </summary>
internal sealed record ServiceKeyRegistration(
    string ServiceName,
    bool KeyExisted,
    bool TypeExisted,
    bool ScmAbsent,
    bool ScmRegistered);

/// <summary>
/// Bounds a service whose Registry representation is present before its SCM
/// registration. A key without a Type value plus SCM absence is treated as the
/// residue of a failed CreateService. The residue is exposed as an absent key
/// with an absent Start value, and no handle is opened for it. Any other
/// indeterminate state is rejected.
/// </summary>
internal sealed class RegistryResidueGuardedServiceBackend : IMoldsServiceRegistryBackend
{
    private const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";

    private readonly IMoldsServiceRegistryBackend _inner;
    private readonly Func<string, ServiceKeyRegistration> _readRegistration;

    internal RegistryResidueGuardedServiceBackend(
        IMoldsServiceRegistryBackend inner,
        Func<string, ServiceKeyRegistration> readRegistration)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _readRegistration = readRegistration
            ?? throw new ArgumentNullException(nameof(readRegistration));
    }

    [SupportedOSPlatform("windows10.0.19041")]
    internal static RegistryResidueGuardedServiceBackend CreateNative()
    {
        return new RegistryResidueGuardedServiceBackend(
            new NativeMoldsServiceRegistryBackend(),
            ReadNativeRegistration);
    }

    public string ReadContext() => _inner.ReadContext();

    public MoldsDynamicRegistryKeySnapshot Read(string path)
    {
        if (!IsResidue(path))
        {
            return _inner.Read(path);
        }

        // For residue, the inner backend is never consulted: the snapshot reports the key as
        // absent and carries only a Start value built with no kind or data.
        return new MoldsDynamicRegistryKeySnapshot(
            path,
            false,
            new[]
            {
                new MoldsRegistryValueState(
                    "Start", new RegistryValueSnapshot(false, null, null))
            });
    }

    public IMoldsServiceRegistryKey? OpenExisting(string path)
    {
        if (!IsResidue(path))
        {
            return _inner.OpenExisting(path);
        }

        return null;
    }

    /// <summary>
    /// Requires a path under the Services root. The name after the root must match the reported
    /// ServiceName. Facts must be coherent: a missing key has every other flag false, an existing
    /// Type excludes both SCM flags, and the SCM cannot be both absent and registered. For example
    /// (key true, Type false, absent true, registered false) is residue, while (true, false, false,
    /// true) throws as ambiguous.
    /// </summary>
    internal bool IsResidue(string path)
    {
        if (string.IsNullOrEmpty(path)
            || !path.StartsWith(
                ServicesRoot + @"\",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("Only a declared Services key is checked for residue.");
        }

        string name = path[(ServicesRoot.Length + 1)..];
        ServiceKeyRegistration fact = _readRegistration(path)
            ?? throw new InvalidDataException("The service key registration was not acquired.");
        if (!string.Equals(fact.ServiceName, name, StringComparison.Ordinal)
            || (!fact.KeyExisted && (fact.TypeExisted || fact.ScmAbsent || fact.ScmRegistered)
                || (fact.TypeExisted && (fact.ScmAbsent || fact.ScmRegistered))
                || (fact.ScmAbsent && fact.ScmRegistered)))
        {
            throw new InvalidDataException("The service key registration facts are inconsistent.");
        }

        if (!fact.KeyExisted || fact.TypeExisted)
        {
            return false;
        }

        if (fact.ScmAbsent)
        {
            return true;
        }

        throw new InvalidDataException(
            fact.ScmRegistered
                ? "A service key without a Type value is registered by the SCM; its startup representation is ambiguous."
                : "The SCM registration of a service key without a Type value could not be established.");
    }

    [SupportedOSPlatform("windows10.0.19041")]
    internal static ServiceKeyRegistration ReadNativeRegistration(string path)
    {
        // Requires a 64-bit process; the leaf is opened with a plain read-only OpenSubKey under
        // the Services root.
        if (!Environment.Is64BitProcess)
        {
            throw new InvalidDataException("The Registry64 process context is required.");
        }

        NativeSystemRegistryNameBinding binding;
        RegistryKey? key;
        using RegistryKey root = SystemRegistry.LocalMachine.OpenSubKey(
            ServicesRoot, false)
            ?? throw new InvalidDataException("The Services root could not be acquired.");
        // Checks the Services root and, once opened, the leaf against the names the native reader
        // returns for their handles. The local function is called only after binding and key have
        // been assigned.
        void Validate()
        {
            binding.ValidateServicesRoot(
                root.Name, NativeRegistryKeyNameReader.Read(root.Handle, CancellationToken.None));
            if (key is not null)
            {
                binding.ValidateLeaf(
                    path,
                    key.Name,
                    NativeRegistryKeyNameReader.Read(key.Handle, CancellationToken.None));
            }
        }

        binding = NativeSystemRegistryNameBinding.Acquire(
            ServicesRoot, root);
        string name = binding.RelativeLeaf(path);
        key = root.OpenSubKey(name, false);
        try
        {
            // The acquired child must again return its exact input as its committed name.
            Validate();
            if (key is null)
            {
                return new ServiceKeyRegistration(
                    name, false, false, false, false);
            }

            // Validation runs again after reading Type, so the value is accepted only if the key
            // still resolves to the same name.
            bool typeExisted = ExactRegistryValueStore.Capture(key, "Type").Existed;
            Validate();
            if (typeExisted)
            {
                return new ServiceKeyRegistration(
                    name, true, true, false, false);
            }

            // The SCM is queried only for a key with no Type value. ReadSucceeded is recorded as
            // the registered flag, so a failed query that does not report absence leaves both
            // flags false, which IsResidue rejects.
            ServiceConfigurationObservation observation =
                WindowsServiceStatusProbe.ReadConfiguration(name);
            return new ServiceKeyRegistration(
                name, true, false, observation.ServiceAbsent, observation.ReadSucceeded);
        }
        finally
        {
            key?.Dispose();
        }
    }
}
