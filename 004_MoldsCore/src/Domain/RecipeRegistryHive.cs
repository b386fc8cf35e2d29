/*
 * The registry hive a recipe targets, with the same members and values as CatalogRegistryHive.
 */
namespace Molds.Core.Domain;

public enum RecipeRegistryHive
{
    LocalMachine = 0,
    CurrentUser = 1,
}
