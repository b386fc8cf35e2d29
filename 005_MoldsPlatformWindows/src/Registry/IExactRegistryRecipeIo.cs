/*
 * Reads, writes and removes recipe Registry values within an acquired context string; the two
 * ancestor members default to finding nothing missing and removing nothing.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

internal interface IExactRegistryRecipeIo
{
    string AcquireContext(bool includesCurrentUser);
    (bool EndpointExisted, RegistryValueSnapshot Value) Read(string context, RecipeRegistryValue target);
    void Write(string context, RecipeRegistryValue target, RegistryValueSnapshot value);
    void RemoveKeyIfEmpty(string context, RecipeRegistryValue target);
    string? ReadMissingAncestor(string context, RecipeRegistryValue target) => null;
    bool RemoveEmptyAncestor(string context, RecipeRegistryValue target, string keyPath) => false;
}
