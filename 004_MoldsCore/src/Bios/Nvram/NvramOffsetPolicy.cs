namespace Molds.Core.Bios.Nvram;

/// <summary>
/// Reads one reviewed offset binding against a live variable. Only a complete read of the bound
/// variable, in the bound context, with the bound length and attributes, whose scalar is one of
/// the reviewed options, is interpreted: the target reads as "Enabled", any other reviewed option
/// as "Disabled". Everything else is refused rather than guessed at.
/// </summary>
public static class NvramOffsetPolicy
{
    /// <summary>Throws when the binding cannot describe a bounded scalar of a catalogued tweak.</summary>
    public static void ValidateBinding(NvramOffsetBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (NvramTweakCatalog.Find(binding.TweakId) is null)
            throw new ArgumentException("The binding names no catalogued tweak.", nameof(binding));
        if (string.IsNullOrWhiteSpace(binding.ContextIdentity) || binding.Variable is null
            || !NvramSetupVariables.All.Contains(binding.Variable))
            throw new ArgumentException("The binding needs a firmware context and a known setup variable.", nameof(binding));
        var width = (binding.TargetHex?.Length ?? 0) / 2;
        // A scalar is 1, 2 or 4 bytes and must lie wholly inside the variable.
        if (width is not (1 or 2 or 4) || binding.TargetHex!.Length != width * 2
            || binding.Offset < 0 || binding.VariableLength < 1 || binding.Offset > binding.VariableLength - width)
            throw new ArgumentException("The bound scalar lies outside the variable.", nameof(binding));
        // Every reviewed option has the target's width, and the target is one of them together with
        // at least one alternative, so "Disabled" always names a reviewed value.
        if (binding.AllowedHex is null
            || binding.AllowedHex.Any(hex => hex is null || hex.Length != width * 2 || !hex.All(Uri.IsHexDigit))
            || !binding.TargetHex.All(Uri.IsHexDigit)
            || !binding.AllowedHex.Contains(binding.TargetHex, StringComparer.OrdinalIgnoreCase)
            || binding.AllowedHex.All(hex => string.Equals(hex, binding.TargetHex, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("The reviewed option domain is malformed.", nameof(binding));
        if (string.IsNullOrWhiteSpace(binding.EvidenceReference))
            throw new ArgumentException("The binding needs its review evidence.", nameof(binding));
    }

    public static NvramLiveEvaluation Evaluate(NvramOffsetBinding binding, string contextIdentity, NvramVariableSnapshot? snapshot)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (!string.Equals(contextIdentity, binding.ContextIdentity, StringComparison.Ordinal))
            return new("Unmapped", "The firmware context differs from the reviewed binding; offset interpretation refused.");
        if (snapshot is not { IsComplete: true } || snapshot.Variable != binding.Variable)
            return new("Unreadable", binding.Variable.Name + " was not read completely; no stored state is inferred.");
        var bytes = snapshot.Bytes;
        if (bytes.Length != binding.VariableLength || snapshot.Attributes != binding.Attributes)
            return new("Unmapped", binding.Variable.Name + " length or attributes differ from the reviewed binding; offset interpretation refused.");
        var hex = Convert.ToHexString(bytes.AsSpan(binding.Offset, binding.TargetHex.Length / 2));
        if (string.Equals(hex, binding.TargetHex, StringComparison.OrdinalIgnoreCase))
            return new("Enabled", "Stored target at the reviewed offset; the hardware effect awaits a restart.");
        return binding.AllowedHex.Contains(hex, StringComparer.OrdinalIgnoreCase)
            ? new("Disabled", "Stored alternative at the reviewed offset.")
            : new("Unmapped", "Stored scalar outside the reviewed option domain; no mutation is enabled.", hex);
    }
}
