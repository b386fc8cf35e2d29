/*
 * Builds the dynamic machine registry tweak that sets the Start value under the
 * BluetoothUserService key to DWORD 4, and routes its service registry access through a
 * Bluetooth-specific wrapper backend. Create wires up the native backend and a metadata callback
 * that reads through that same backend. CreateForTesting takes those pieces as parameters, so any
 * backend and metadata source can be supplied. The wrapper fixes the template selection to
 * Bluetooth and forwards the inner backend, the metadata capture and the qualification reason to
 * its base class.
 */
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Recipes;

/// <summary>Native startup transport/recovery wrapper for BluetoothUserService's existing template Start value.</summary>
internal sealed class BluetoothUserTemplateRegistryBackend : UserServiceTemplateRegistryBackend
{
    /// <summary>
    /// Pins the selection to UserServiceTemplateSelection.Bluetooth, so callers supply only the
    /// inner backend and the two callbacks. Both callbacks are passed as delegates and are not
    /// evaluated here.
    /// </summary>
    public BluetoothUserTemplateRegistryBackend(IMoldsServiceRegistryBackend inner, Func<UserServiceTemplateMetadata> captureMetadata, Func<string> qualificationReason) : base(inner, UserServiceTemplateSelection.Bluetooth, captureMetadata, qualificationReason) { }
}

internal static class WindowsBluetoothUserTemplateStartupFactory
{
    /// <summary>
    /// Returns the shared native-family qualification text for service registry startup. The
    /// factory passes it on as a method group rather than as a captured string.
    /// </summary>
    internal static string QualificationReason() => NativeFamilyQualifications.ServiceRegistryStartup;

    internal static MoldsDynamicMachineRegistryTweak Create()
    {
        var native = new NativeMoldsServiceRegistryBackend();
        var selection = UserServiceTemplateSelection.Bluetooth;
        // The lambda captures this same native instance and the Bluetooth selection's service name
        // and key path, so metadata reads go through the backend that gets wrapped. Nothing is
        // read until the delegate is invoked.
        return CreateForTesting(native, () => UserServiceTemplateStartupFactory.ReadNativeMetadata(native, selection.ServiceName, selection.KeyPath), QualificationReason);
    }

    internal static MoldsDynamicMachineRegistryTweak CreateForTesting(
        IMoldsServiceRegistryBackend backend,
        Func<UserServiceTemplateMetadata> metadata,
        Func<string> qualificationReason)
    {
        // Only this wrapper reaches the tweak below as serviceBackend. The raw backend is used
        // nowhere else.
        var wrapped = new BluetoothUserTemplateRegistryBackend(backend, metadata, qualificationReason);
        var definition = new TweakMetadata
        {
            Id = "molds.services.bluetooth-user-template",
            Name = "Disable future Bluetooth user-service startup",
            Description = "Sets only the existing BluetoothUserService template startup to Disabled. Per-user instances created at later sign-ins start stopped and disabled; the current session instance, radios and drivers are unchanged. Bluetooth features can be affected in future sessions. Effective behavior and performance benefit are not verified.",
            Classification = (TweakClassification.Experimental | TweakClassification.VersionSensitive),
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence = ["https://learn.microsoft.com/windows/application-management/per-user-services-in-windows",
                "Only template Start DWORD4 is requested through the documented template Registry value. Type, UserServiceFlags (absent is the default) and the SCM template definition are eligibility/context facts, never mutation targets. No service stop, sign-out, sign-in or restart is performed, and the temporary per-session instance is never selected.",
                "Uses the existing service Start backup, attempt/durable parent evidence, readback verification and compare-before-restore. The template Registry Start transport and owned recovery are Native family-qualified by the owned-service probe. Configuration restore does not recreate earlier per-user instance history or guarantee Bluetooth function."]
        };
        // Targets one key path, supplied through a delegate so the list is produced when the tweak
        // asks for it, and one value: Start as DWORD 4, which the description above calls
        // Disabled.
        return new MoldsDynamicMachineRegistryTweak(
            definition,
            () => ["SYSTEM\\CurrentControlSet\\Services\\BluetoothUserService"],
            [new MoldsDynamicRegistryValue("Start", RegistryValueKind.DWord, 4)],
            1,
            MoldsDynamicRegistryTargetSemantics.Generic,
            ["BluetoothUserService"],
            serviceBackend: wrapped);
    }
}
