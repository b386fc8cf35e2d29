/*
 * Builds a backend for one declared service startup bundle by giving each member service its own
 * scoped backend, keyed by that member's Registry path. Template members get a user-service
 * template backend, and the other members get a Win32 startup backend scoped to WindowsSearch. All
 * members share the one read-only backend passed in. The result routes Read and OpenExisting by
 * exact path and rejects any path not declared by the bundle. The native entry point and the
 * testing entry point converge on the same composition step and differ only in the metadata,
 * qualification and start-type change functions they supply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Composes exactly one scoped backend for each declared bundle member.
/// </summary>
internal static class ScmServiceStartupBundleFactory
{
    internal static IMoldsServiceRegistryBackend CreateNative(ServiceStartupBundleDefinition bundle)
    {
        var backend = new NativeMoldsServiceRegistryBackend();
        return Create(
            bundle,
            backend,
            selection => ScopedWin32ServiceStartupFactory.ReadNativeMetadata(backend, selection),
            () => NativeFamilyQualifications.ScmStartup,
            WindowsServiceStartTypeTransport.Change,
            selection => UserServiceTemplateStartupFactory.ReadNativeMetadata(
                backend, selection.ServiceName, selection.KeyPath),
            () => NativeFamilyQualifications.ServiceRegistryStartup);
    }

    /// <summary>
    /// openService is routed through the same start-type transport the native path uses. Without a
    /// template port, any template member fails only when its metadata is captured. Without a
    /// template qualification, the general qualification reason is used.
    /// </summary>
    internal static IMoldsServiceRegistryBackend CreateForTesting(
        ServiceStartupBundleDefinition bundle,
        IMoldsServiceRegistryBackend readOnlyBackend,
        Func<Win32ServiceStartupSelection, Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason,
        Func<string, IServiceStartTypeSession> openService,
        Func<UserServiceTemplateSelection, UserServiceTemplateMetadata>? captureTemplate = null,
        Func<string>? templateQualification = null)
    {
        ArgumentNullException.ThrowIfNull(openService);
        return Create(
            bundle,
            readOnlyBackend,
            captureMetadata,
            qualificationReason,
            (name, expected, requested, token) =>
                WindowsServiceStartTypeTransport.Change(
                    name, expected, requested, openService, token),
            captureTemplate ?? (_ => throw new InvalidDataException(
                "No template metadata port was supplied.")),
            templateQualification ?? qualificationReason);
    }

    private static IMoldsServiceRegistryBackend Create(
        ServiceStartupBundleDefinition bundle,
        IMoldsServiceRegistryBackend backend,
        Func<Win32ServiceStartupSelection, Win32ServiceStartupMetadata> captureMetadata,
        Func<string> qualificationReason,
        Func<string, ServiceConfigurationScalars, uint, System.Threading.CancellationToken,
            ServiceStartTypeChangeObservation> changeStart,
        Func<UserServiceTemplateSelection, UserServiceTemplateMetadata> captureTemplate,
        Func<string> templateQualification)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(captureMetadata);
        ArgumentNullException.ThrowIfNull(qualificationReason);
        ArgumentNullException.ThrowIfNull(captureTemplate);
        ArgumentNullException.ThrowIfNull(templateQualification);
        // Reference equality with the registered definition for the same Id means an equal-looking
        // copy of a declared bundle is rejected too.
        if (!ReferenceEquals(
            ServiceStartupBundleDefinitions.Find(bundle.Id), bundle))
        {
            throw new ArgumentException(
                "Only a declared startup bundle can be composed.", nameof(bundle));
        }

        // Keys compare ordinally, and Add throws if two members resolve to the same key path.
        var backends = new Dictionary<string, IMoldsServiceRegistryBackend>(StringComparer.Ordinal);
        foreach (string name in bundle.ServiceNames)
        {
            if (bundle.IsTemplateMember(name))
            {
                // The template backend captures this member's selection, so its metadata call
                // always describes this member.
                var template = UserServiceTemplateSelection.BundleMember(bundle, name);
                backends.Add(template.KeyPath, new UserServiceTemplateRegistryBackend(
                    backend, template, () => captureTemplate(template), templateQualification));
                continue;
            }

            var selection = new Win32ServiceStartupSelection(
                bundle.Id,
                name,
                bundle.KeyPath(name),
                "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.");
            // Every non-template member is scoped to WindowsSearch, and its metadata delegate
            // captures this member's selection.
            backends.Add(selection.KeyPath, new ScopedWin32ServiceStartupBackend(
                backend,
                () => captureMetadata(selection),
                qualificationReason,
                Win32ServiceStartupScope.WindowsSearch,
                changeStart,
                selection));
        }
        return new FixedSelectionBackend(backends);
    }

    /// <summary>
    /// Routes each call to the member backend registered for that exact path.
    /// </summary>
    private sealed class FixedSelectionBackend : IMoldsServiceRegistryBackend
    {
        private readonly IReadOnlyDictionary<string, IMoldsServiceRegistryBackend> backends;

        public FixedSelectionBackend(
            IReadOnlyDictionary<string, IMoldsServiceRegistryBackend> backends)
        {
            this.backends = backends;
        }

        /// <summary>
        /// Returns a JSON array of key path and context pairs, calling ReadContext on every member
        /// in dictionary order.
        /// </summary>
        public string ReadContext()
        {
            return System.Text.Json.JsonSerializer.Serialize(
                backends.Select(item => new
                {
                    item.Key,
                    Context = item.Value.ReadContext()
                }).ToArray());
        }

        public MoldsDynamicRegistryKeySnapshot Read(string path)
        {
            return Select(path).Read(path);
        }

        public IMoldsServiceRegistryKey? OpenExisting(string path)
        {
            return Select(path).OpenExisting(path);
        }

        /// <summary>
        /// Lookup is exact and case-sensitive, so a path differing only in case from a declared key
        /// is refused.
        /// </summary>
        private IMoldsServiceRegistryBackend Select(string path)
        {
            if (!backends.TryGetValue(path, out IMoldsServiceRegistryBackend? selected))
            {
                throw new InvalidDataException(
                    "The service path is outside the fixed bundle declaration.");
            }

            return selected;
        }
    }
}
