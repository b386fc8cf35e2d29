/*
 * Names a user-service template candidate and the registry and SCM facts collected about it, then
 * decides whether those facts rule the candidate out. A selection is either the fixed Bluetooth
 * template or a declared member of a declared bundle. Rejection runs the definition-specific
 * checks first, then SCM registration, then SCM/registry type agreement, and returns the first
 * reason found or null.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;

internal sealed record UserServiceTemplateMetadata(
    string ServiceName,
    bool KeyExisted,
    uint? Type,
    uint? UserServiceFlags,
    string RegistryContext)
{
    /// <summary>
    /// These init-only facts default to false or null when not set.
    /// </summary>
    public bool UserServiceFlagsMalformed { get; init; }

    public bool ScmAbsent { get; init; }

    public uint? ScmType { get; init; }

    public uint? ScmStart { get; init; }

    public string? ConfigurationSha256 { get; init; }
}

internal sealed record UserServiceTemplateSelection(
    string Id,
    string ServiceName,
    string KeyPath,
    bool AllowAbsent,
    string PendingReason)
{
    /// <summary>
    /// AllowAbsent is false here, while every bundle member sets it to true.
    /// </summary>
    internal static UserServiceTemplateSelection Bluetooth { get; } =
        new(
            "molds.services.bluetooth-user-template",
            "BluetoothUserService",
            "SYSTEM\\CurrentControlSet\\Services\\BluetoothUserService",
            false,
            "Bluetooth user-service template requires native identity, Type/flags/context, owned restore and future-instance qualification. No service or value will be changed.");

    internal static UserServiceTemplateSelection BundleMember(
        ServiceStartupBundleDefinition bundle,
        string serviceName)
    {
        // ReferenceEquals demands the exact registered instance, so an equal-valued copy of a
        // bundle definition throws.
        if (!ReferenceEquals(ServiceStartupBundleDefinitions.Find(bundle.Id), bundle)
            || !bundle.IsTemplateMember(serviceName))
        {
            throw new ArgumentException(
                "Only a declared template member of a declared bundle is selected.",
                nameof(serviceName));
        }

        return new UserServiceTemplateSelection(
            bundle.Id,
            serviceName,
            bundle.KeyPath(serviceName),
            true,
            "User-service template startup (Registry Start) and owned recovery require Native family qualification. No template will be changed.");
    }

    internal string? Rejection(UserServiceTemplateMetadata facts)
    {
        // The Bluetooth Id goes to its own definition, which is not given the selection's
        // ServiceName; every other Id passes the expected ServiceName to be compared with
        // facts.ServiceName.
        string? definitionRejection = Id == "molds.services.bluetooth-user-template"
            ? BluetoothUserTemplateStartupDefinition.GetCandidateRejection(
                facts.ServiceName,
                facts.KeyExisted,
                facts.Type,
                facts.UserServiceFlags,
                facts.UserServiceFlagsMalformed)
            : UserServiceTemplateStartupDefinitions.GetCandidateRejection(
                ServiceName,
                facts.ServiceName,
                facts.KeyExisted,
                facts.Type,
                facts.UserServiceFlags,
                facts.UserServiceFlagsMalformed);
        if (definitionRejection is not null)
        {
            return definitionRejection;
        }

        if (facts.ScmAbsent)
        {
            return "The template key is not a registered SCM template; registry residue is never written.";
        }

        // Runs only when the SCM type is known; a null registry Type then compares unequal, so
        // ScmType 16 with Type null is rejected.
        if (facts.ScmType is { } scmType && scmType != facts.Type)
        {
            return "SCM and Registry disagree about the template type.";
        }

        return null;
    }
}
