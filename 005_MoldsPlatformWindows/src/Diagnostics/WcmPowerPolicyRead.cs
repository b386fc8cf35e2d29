/*
 * Holds one policy read: key and value presence, value kind and optional DWORD.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;

internal sealed record WcmPowerPolicyRead(bool KeyPresent, bool ValuePresent, string ValueKind, uint? DwordValue);
