/*
 * Groups Windows editions. Unknown comes first, so it is the default zero value.
 */
namespace Molds.Core.Domain;

public enum WindowsEditionClass
{
    Unknown,
    Home,
    Pro,
    EnterpriseOrEducation
}
