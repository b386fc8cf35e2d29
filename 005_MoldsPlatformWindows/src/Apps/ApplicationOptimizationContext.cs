/*
 * Reads the optimization level from a property bag, using the fallback when the value is missing
 * or invalid.
 */
namespace Molds.Platform.Windows.Apps;

public static class ApplicationOptimizationContext
{
    public const string LevelProperty = "apps.optimization-level";

    public static ApplicationOptimizationLevel GetSelectedLevel(
        IReadOnlyDictionary<string, string>? properties,
        ApplicationOptimizationLevel fallback = ApplicationOptimizationLevel.Balanced)
    {
        ArgumentNullException.ThrowIfNull(properties);
        // Parsing ignores case. IsDefined rejects numeric strings such as "42", which parse but
        // name no member.
        return properties.TryGetValue(LevelProperty, out var value) &&
               Enum.TryParse<ApplicationOptimizationLevel>(value, true, out var level) &&
               Enum.IsDefined(level)
            ? level
            : fallback;
    }
}
