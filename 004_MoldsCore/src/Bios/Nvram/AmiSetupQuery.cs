/*
 * Records holding setup questions bound to a parsed script, and checks across all of them for
 * target state or a distinct alternative.
 */
namespace Molds.Core.Bios.Nvram;

public sealed record ScewinQuestion(
    string Key,
    string Question,
    string Token,
    string Current,
    string Target,
    string? Alternative,
    string OriginalText,
    string TargetText,
    string? AlternativeText,
    string SchemaSha256);

public sealed record ScewinBinding(
    AmiHiiScript Script,
    ScewinQuestion[] Questions,
    string OtherStateSha256)
{
    /// <summary>
    /// Both checks return true when Questions is empty.
    /// </summary>
    public bool IsTarget => Questions.All(q => q.Current == q.Target);
    public bool HasAlternative => Questions.All(q =>
        q.Alternative is not null &&
        !q.Alternative.Equals(q.Target, StringComparison.Ordinal));
}
