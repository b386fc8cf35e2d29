/*
 * Holds one policy read: key and value presence, value kind, optional DWORD.
 */
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;

internal sealed record DeliveryOptimizationPolicyRead(bool KeyPresent, bool ValuePresent, string ValueKind, uint? DwordValue);
