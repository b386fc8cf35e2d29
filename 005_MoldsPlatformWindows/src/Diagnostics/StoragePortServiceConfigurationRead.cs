/*
 * Carries the result of reading one service's configuration twice, with a selected binding checked
 * before and after; the records only hold values and derive one summary flag from them.
 */
namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Immutable single-service configuration transcript that must prove the
/// registry-selected StorPort identity is unchanged before and after an SCM read.
/// </summary>
public sealed record StoragePortServiceConfigurationRead(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string SelectedDeviceInstanceSha256,
    StoragePortServiceBinding SelectedBinding,
    StoragePortServiceRead BeforeBinding,
    StoragePortServiceRead AfterBinding,
    StoragePortServiceConfigurationPass BeforeConfiguration,
    StoragePortServiceConfigurationPass AfterConfiguration,
    bool SelectedBindingUnchanged,
    bool ConfigurationStable,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// True only when both flags hold and Issues is empty; a single issue makes it false even if
    /// both flags are true.
    /// </summary>
    public bool HasConsistentSelectedConfiguration =>
        SelectedBindingUnchanged && ConfigurationStable && Issues.Count == 0;

    /// <summary>
    /// This and the flags below are constant false, whatever the record holds.
    /// </summary>
    public bool MiniportConsumerProven => false;

    public bool RegistryOriginalAcquired => false;

    public bool RuntimeStateAcquired => false;

    public bool NativeQualified => false;

    public bool MutationAuthorized => false;

    public bool Atomic => false;
}

/// <summary>
/// One configuration read; its nullable numeric fields may be absent, alongside an optional native
/// error and failure code.
/// </summary>
public sealed record StoragePortServiceConfigurationPass(
    string ServiceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string Stage,
    int? NativeError,
    string? FailureCode,
    uint? ServiceType,
    uint? StartType,
    uint? ErrorControl,
    uint? TagId,
    string ConfigurationQuerySha256);
