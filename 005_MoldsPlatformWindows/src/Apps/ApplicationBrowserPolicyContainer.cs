/*
 * Two immutable records: a snapshot of one key path (parent and key existence, SHA-256 strings,
 * completeness, error code, value and subkey names), and a reply that pairs a before and after
 * snapshot with optional outcome fields.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Molds.Platform.Windows.Apps;

/// <summary>
/// Record equality compares the two name lists by reference, not by their contents.
/// </summary>
internal sealed record ApplicationBrowserPolicyContainerRead(
    Molds.Core.Domain.LocalMachineRegistryPreferenceContext Context,
    string KeyPath,
    bool ParentExists,
    string? ParentInstanceSha256,
    bool Exists,
    string? InstanceSha256,
    string? SecuritySha256,
    bool Complete,
    int ErrorCode,
    IReadOnlyList<string> ValueNames,
    IReadOnlyList<string> SubKeyNames);

internal sealed record ApplicationBrowserPolicyContainerReply(
    ApplicationBrowserPolicyContainerRead Before,
    ApplicationBrowserPolicyContainerRead After,
    bool Entered,
    int? Status,
    uint? Disposition,
    string? ErrorType,
    int? ErrorHResult);
