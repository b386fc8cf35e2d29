using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Catalog;

/// <summary>
/// Turns the catalog registry recipes into tweaks on the existing preference transports: machine
/// recipes on the local-machine DWORD store, user recipes on the current-user DWORD or string
/// store. Each transport keeps exact originals and restores only what MOLDS still owns, and its
/// backup is the shape the restore confirmation validates for catalog recipes.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class CatalogRegistryRecipeFactory
{
    private const string NvidiaDriverServicePath = @"SYSTEM\CurrentControlSet\Services\nvlddmkm";

    /// <summary>
    /// The installed memory comes from the native call unless a probe is given (the catalog's
    /// testing factory hands one in).
    /// </summary>
    internal static IReadOnlyList<ITweak> CreateAll(Func<int?>? installedMemoryKilobytes = null) =>
        CatalogRegistryRecipeDefinitions.All.Select(recipe => Create(recipe, installedMemoryKilobytes)).ToArray();

    internal static ITweak Create(CatalogRegistryRecipe recipe, Func<int?>? installedMemoryKilobytes = null)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        var metadata = CreateMetadata(recipe);
        var compliant = $"{recipe.ScopeLabel}: every catalog value is already set.";
        var applicable = $"{recipe.ScopeLabel}: not every catalog value is set.";
        var applied = $"{recipe.ScopeLabel}: catalog values written." +
            (recipe.RequiresRestart ? " Takes effect after restart." : string.Empty);
        string? memoryReason = null;
        if (recipe.Hive == CatalogRegistryHive.LocalMachine)
        {
            var targets = recipe.Values.Select(value =>
            {
                if (value.Text is not null)
                    throw new InvalidDataException($"The machine recipe '{recipe.Id}' holds only DWORD values.");
                var dword = value.Dword;
                if (value.DwordIsInstalledMemoryKilobytes)
                {
                    // The literal stays the target only while the tweak is blocked by the reason.
                    if ((installedMemoryKilobytes ?? ReadInstalledMemoryKilobytes)() is { } kilobytes) dword = kilobytes;
                    else memoryReason = "The installed memory of this PC could not be read.";
                }
                return new LocalMachineRegistryPreferenceTarget(value.KeyPath, value.ValueName, dword);
            }).ToArray();
            return new LocalMachineRegistryPreferenceTweak(metadata, targets, compliant, applicable, applied,
                unsupportedReasonProvider: () => memoryReason ?? UnsupportedReason(recipe));
        }
        if (recipe.IsString)
        {
            var targets = recipe.Values.Select(value => new CurrentUserRegistryStringPreferenceTarget(
                value.KeyPath, value.ValueName,
                value.Text ?? throw new InvalidDataException($"The string recipe '{recipe.Id}' holds only string values."))).ToArray();
            return new CurrentUserRegistryStringPreferenceTweak(metadata, targets, compliant, applicable, applied,
                unsupportedReasonProvider: () => UnsupportedReason(recipe));
        }
        return new CurrentUserRegistryPreferenceTweak(metadata,
            recipe.Values.Select(value => new CurrentUserRegistryPreferenceTarget(value.KeyPath, value.ValueName, value.Dword)).ToArray(),
            compliant, applicable, applied,
            unsupportedReasonProvider: () => UnsupportedReason(recipe));
    }

    /// <summary>
    /// Level X rows are benchmark experiments (Advanced, Experimental and VersionSensitive), level S
    /// rows are core recommendations, and the rest are advanced but documented.
    /// </summary>
    internal static TweakMetadata CreateMetadata(CatalogRegistryRecipe recipe) => new()
    {
        Id = recipe.Id,
        Name = recipe.Name,
        Description = recipe.Description,
        Classification = recipe.Level == 'X'
            ? TweakClassification.Experimental | TweakClassification.VersionSensitive
            : TweakClassification.SafeAndDocumented,
        Decision = recipe.Level == 'S' ? ProductDecision.Core : ProductDecision.Advanced,
        Reversibility = Reversibility.Simple,
        RequiresRestart = recipe.RequiresRestart,
        Evidence = recipe.Evidence,
    };

    /// <summary>The build gate first, then the NVIDIA driver gate; null when the recipe may run.</summary>
    private static string? UnsupportedReason(CatalogRegistryRecipe recipe)
    {
        if (recipe.MinimumBuild is { } minimum)
        {
            var (build, _) = WindowsEditionInfo.ReadBuild();
            if (build == 0) return "The Windows build could not be read.";
            if (build < minimum) return $"This setting needs Windows build {minimum.ToString(CultureInfo.InvariantCulture)} or later.";
        }
        if (recipe.RequiresNvidia)
        {
            try
            {
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = machine.OpenSubKey(NvidiaDriverServicePath, false);
                if (key is null) return "No NVIDIA display driver is installed on this PC.";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
            {
                return "The NVIDIA display driver registration could not be read.";
            }
        }
        return null;
    }

    /// <summary>Installed RAM in KB, or null when it cannot be read or does not fit a DWORD value.</summary>
    private static int? ReadInstalledMemoryKilobytes()
        => GetPhysicallyInstalledSystemMemory(out var kilobytes) && kilobytes is > 0 and <= int.MaxValue
            ? (int)kilobytes
            : null;

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);
}
