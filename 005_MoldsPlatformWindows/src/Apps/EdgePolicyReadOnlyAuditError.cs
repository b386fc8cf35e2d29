/*
 * Records one error's phase, type name, HResult and optional native code.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record EdgePolicyReadOnlyAuditError(
    string Phase,
    string ErrorType,
    int HResult,
    int? NativeErrorCode = null);
