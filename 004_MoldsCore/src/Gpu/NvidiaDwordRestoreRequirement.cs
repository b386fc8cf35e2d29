namespace Molds.Core.Gpu;

/// <summary>
/// Decision owned by Core after it classifies the value origin. User-slot DWORD descriptors
/// carry only Unresolved/RecordedLocalUserValue; inherited or absent values are handled by
/// slice-specific revalidation contracts rather than being collapsed into a false direct write.
/// </summary>
public enum NvidiaDwordRestoreRequirement
{
    /// <summary>
    /// Unresolved is the default and allows no restore write.
    /// </summary>
    Unresolved,
    RecordedLocalUserValue,
    RemoveOwnedLocalOverrideAndRevalidateInheritance
}
