/*
 * Holds three 64-character strings and a feature name as one identity record. Validate checks them
 * on demand and throws InvalidDataException unless every string is exactly 64 characters of digits
 * or uppercase A–F and the feature equals the caller's expected value.
 */
using System.Runtime.CompilerServices;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

internal sealed record MMAgentResourceIdentity(
    string MachineSha256,
    string ActorSha256,
    string ProviderSha256,
    string Feature)
{
    internal void Validate(string expectedFeature)
    {
        // A null string fails the length pattern, so it is rejected here. Lowercase hex letters
        // are rejected as well, so "ab…" fails where "AB…" passes.
        if (MachineSha256 is not { Length: 64 } || ActorSha256 is not { Length: 64 } || ProviderSha256 is not { Length: 64 } ||
            MachineSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
            ActorSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
            ProviderSha256.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
        {
            throw new InvalidDataException("MMAgent identity evidence is incomplete or noncanonical.");
        }
        if (Feature != expectedFeature)
        {
            throw new InvalidDataException("MMAgent identity names another feature.");
        }
    }
}
