using Molds.Core.Bios;

namespace Molds.Application.Bios;

/// <summary>
/// Builds, for every catalog entry, what this machine's providers can do with it: the current
/// value read through a documented mapping, the capability state and whether the firmware guide
/// is offered. Nothing is guessed: a value without a documented mapping is never shown as a
/// catalog value and never makes an entry writable.
/// </summary>
public static class BiosCapabilityBuilder
{
    public static IReadOnlyDictionary<string, BiosSettingAvailability> Build(
        BiosCatalogDocument catalog,
        BiosMachineContext context,
        IReadOnlyList<BiosProviderSnapshot> providers,
        IReadOnlyList<BiosAttributeMapping> mappings)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(mappings);
        var result = new Dictionary<string, BiosSettingAvailability>(StringComparer.Ordinal);
        foreach (var entry in catalog.Entries)
        {
            result[entry.Id] = Build(entry, context, providers, mappings);
        }
        return result;
    }

    private static BiosSettingAvailability Build(
        BiosSettingEntry entry,
        BiosMachineContext context,
        IReadOnlyList<BiosProviderSnapshot> providers,
        IReadOnlyList<BiosAttributeMapping> mappings)
    {
        var guide = entry.ApplicationRoutes.Contains(BiosApplicationRoute.GuideUefi);
        // A mapping counts only when it is scoped to this board and its provider was discovered
        // present in this refresh.
        var candidates = mappings
            .Where(m => m.EntryId == entry.Id && InScope(m, context))
            .Select(m => (Mapping: m, Provider: providers.FirstOrDefault(p =>
                p.Discovery.ProviderId == m.ProviderId && p.Discovery.IsPresent)))
            .Where(c => c.Provider is not null)
            .ToArray();
        if (candidates.Length == 0)
        {
            return new BiosSettingAvailability(new BiosSettingCapability
            {
                EntryId = entry.Id,
                State = guide ? BiosCapabilityState.GuideUefi : BiosCapabilityState.Unavailable,
                Reason = guide
                    ? "No documented firmware interface for this setting on this machine; the firmware setup guide is available."
                    : "No documented firmware interface or guide for this setting on this machine.",
            }, guide, null);
        }

        var (mapping, provider) = candidates[0];
        var discovery = provider!.Discovery;
        var read = provider.Read;
        // Two attributes with the same name make the read ambiguous, so neither is used.
        var matches = read is { Succeeded: true }
            ? read.Attributes.Where(a => a.Name == mapping.AttributeName).Take(2).ToArray()
            : [];
        var attribute = matches.Length == 1 ? matches[0] : null;
        var current = Observe(entry, mapping, discovery, read, attribute, matches.Length);

        // Only a documented catalog value whose provider value the firmware accepts is offered.
        var allowed = entry.Values
            .Where(v => mapping.Values.TryGetValue(v.Value, out var native)
                && (attribute is null || attribute.AllowedValues.Count == 0
                    || attribute.AllowedValues.Contains(native, StringComparer.OrdinalIgnoreCase)))
            .Select(v => v.Value)
            .ToArray();
        var writable = attribute is { IsReadOnly: false }
            && discovery.Capabilities.HasFlag(BiosProviderCapabilities.Stage)
            && allowed.Length > 0;
        var state = writable
            ? discovery.WritesQualified ? BiosCapabilityState.OemSupported : BiosCapabilityState.PendingValidation
            : guide ? BiosCapabilityState.GuideUefi
            : attribute is not null ? BiosCapabilityState.ReadOnly
            : BiosCapabilityState.Unavailable;
        var reason = state switch
        {
            BiosCapabilityState.OemSupported => $"{discovery.DisplayName} reads and stages this setting through a documented mapping.",
            BiosCapabilityState.PendingValidation => $"{discovery.DisplayName} documents this setting, but its writes are not qualified.",
            BiosCapabilityState.ReadOnly => $"{discovery.DisplayName} reads this setting but cannot change it.",
            BiosCapabilityState.GuideUefi => attribute is null
                ? $"{discovery.DisplayName} does not expose this setting now; the firmware setup guide is available."
                : $"{discovery.DisplayName} cannot change this setting; the firmware setup guide is available.",
            _ => $"{discovery.DisplayName} does not expose this setting now.",
        };
        return new BiosSettingAvailability(new BiosSettingCapability
        {
            EntryId = entry.Id,
            State = state,
            Current = current,
            ProviderId = discovery.ProviderId,
            ProviderAttribute = mapping.AttributeName,
            AllowedValues = allowed,
            Reason = reason,
        }, guide, mapping.AttributeName);
    }

    /// <summary>
    /// A mapping applies when its product scope names this board's product or manufacturer. An
    /// empty scope applies nowhere, so an unscoped mapping can never reach a real board.
    /// </summary>
    private static bool InScope(BiosAttributeMapping mapping, BiosMachineContext context) =>
        mapping.ProductScope.Any(scope =>
            string.Equals(scope, context.BoardProduct, StringComparison.OrdinalIgnoreCase)
            || string.Equals(scope, context.BoardManufacturer, StringComparison.OrdinalIgnoreCase));

    private static BiosObservedValue Observe(
        BiosSettingEntry entry,
        BiosAttributeMapping mapping,
        BiosProviderDiscovery discovery,
        BiosProviderReadResult? read,
        BiosProviderAttribute? attribute,
        int matchCount)
    {
        var provenance = discovery.IsSimulated ? BiosValueProvenance.Simulated : BiosValueProvenance.ProviderRead;
        if (read is null)
        {
            return BiosObservedValue.NotRead;
        }
        if (!read.Succeeded)
        {
            return new BiosObservedValue
            {
                State = read.Failure switch
                {
                    BiosProviderFailureKind.AccessDenied or BiosProviderFailureKind.AuthenticationRequired
                        => BiosValueState.AccessDenied,
                    BiosProviderFailureKind.NotSupported => BiosValueState.NotSupported,
                    _ => BiosValueState.Unknown,
                },
                Provenance = provenance,
                ProviderId = discovery.ProviderId,
                ObservedUtc = read.ReadUtc,
                Detail = read.Detail ?? $"The firmware interface read failed ({read.Failure}).",
            };
        }
        if (attribute is null)
        {
            return new BiosObservedValue
            {
                State = matchCount > 1 ? BiosValueState.Contradicted : BiosValueState.Absent,
                Provenance = provenance,
                ProviderId = discovery.ProviderId,
                ObservedUtc = read.ReadUtc,
                Detail = matchCount > 1
                    ? $"The firmware reports {mapping.AttributeName} more than once."
                    : $"The firmware does not report {mapping.AttributeName}.",
            };
        }
        // The provider's own wording is turned back into a catalog value only through the
        // documented mapping; anything else stays an unknown value with its native form kept.
        var catalogValue = attribute.CurrentValue is null
            ? null
            : entry.Values.FirstOrDefault(v => mapping.Values.TryGetValue(v.Value, out var native)
                && string.Equals(native, attribute.CurrentValue, StringComparison.OrdinalIgnoreCase))?.Value;
        return new BiosObservedValue
        {
            State = catalogValue is null ? BiosValueState.Unknown : BiosValueState.Observed,
            Value = catalogValue,
            NativeRepresentation = attribute.NativeRepresentation,
            Provenance = provenance,
            ProviderId = discovery.ProviderId,
            ObservedUtc = read.ReadUtc,
            Detail = catalogValue is null
                ? "The firmware value has no documented catalog meaning."
                : null,
        };
    }
}
