/*
 * Holds one settings value read: whether the key and value exist, the value's kind, and optional
 * policy text.
 */
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Diagnostics;

internal sealed record SettingsPageVisibilityValueRead(bool KeyPresent, bool ValuePresent, string ValueKind, string? PolicyText);
