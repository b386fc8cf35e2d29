/*
 * Defines helper types nested in the shell view model: a comparer that orders tweak cards through
 * a chain of tie-breakers, a progress adapter that calls a handler directly, two distinct
 * exception types, and a record holding GPU workflow state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Application.Licensing;
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Cleanup;
using Molds.Core.Gaming;
using Molds.Core.Recovery;
using Molds.Contracts.Presentation;
using Molds.Desktop.Services;
using Molds.Desktop.Views;
using Molds.Infrastructure;
using Molds.Platform.Windows.Diagnostics;
using Microsoft.Win32;

namespace Molds.Desktop.ViewModels;

/// <summary>
/// Root view model: owns navigation, page collections, and the global search field.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private sealed partial class UnifiedCardComparer : IComparer
    {
        /// <summary>
        /// Returns negative when x sorts first; an x that is not a card sorts before anything, and
        /// an x card sorts after a non-card y.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is not TweakCardViewModel left)
            {
                return -1;
            }

            if (y is not TweakCardViewModel right)
            {
                return 1;
            }

            // Hardware group order counts only when grouping by hardware is on; otherwise it
            // starts as a tie.
            var result = _byHardwareGroup
                ? left.HardwareGroupSortOrder.CompareTo(right.HardwareGroupSortOrder)
                : 0;

            if (result == 0)
            {
                result = left.AdamSectionSortOrder.CompareTo(right.AdamSectionSortOrder);
            }

            if (result == 0 && _searchQuery is not null)
            {
                // Operands are swapped so higher relevance sorts first; with relevance 5 on the
                // left and 3 on the right, 3.CompareTo(5) gives -1 and the left card leads.
                result = right.GetSearchRelevance(_searchQuery).CompareTo(left.GetSearchRelevance(_searchQuery));
            }

            if (result == 0)
            {
                result = left.AdamDisplayOrder.CompareTo(right.AdamDisplayOrder);
            }

            if (result == 0 && _mode.Equals("name", StringComparison.OrdinalIgnoreCase))
            {
                result = StringComparer.OrdinalIgnoreCase.Compare(left.DisplayTitle, right.DisplayTitle);
            }

            // Id is the final tie-breaker, so two distinct cards tie only when their Ids match
            // ignoring case.
            return result == 0
                ? StringComparer.OrdinalIgnoreCase.Compare(left.Id, right.Id)
                : result;
        }
    }

    /// <summary>
    /// Report invokes the handler synchronously on the caller's thread, unlike Progress&lt;T&gt;,
    /// which posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public InlineProgress(Action<T> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public void Report(T value)
        {
            _handler(value);
        }
    }

    /// <summary>
    /// Both exceptions derive from InvalidOperationException, so handlers for that base still catch
    /// them, while their own types let callers tell the two failures apart.
    /// </summary>
    private sealed class GeneralTargetOwnershipException : InvalidOperationException
    {
        public GeneralTargetOwnershipException(string message)
            : base(message)
        {
        }
    }

    private sealed class GeneralHistoryAuthorityException : InvalidOperationException
    {
        public GeneralHistoryAuthorityException(string message)
            : base(message)
        {
        }
    }

    private sealed record GpuWorkflowStateDocument
    {
        /// <summary>
        /// Required members must be set in the object initializer; the confirmation flags default
        /// to false and the launch times to null until set.
        /// </summary>
        public required int SchemaVersion { get; init; }

        public required string AdapterFingerprint { get; init; }

        public required DateTimeOffset UpdatedUtc { get; init; }

        public string? RecoveryBundlePath { get; init; }

        public bool RecoveryKeyConfirmed { get; init; }

        public bool PasswordConfirmed { get; init; }

        public bool DriverDownloadedConfirmed { get; init; }

        public bool StablePowerConfirmed { get; init; }

        public bool OfflinePlanConfirmed { get; init; }

        public bool DduCompletedConfirmed { get; init; }

        public bool DriverInstallCompletedConfirmed { get; init; }

        public DateTimeOffset? DduLaunchedUtc { get; init; }

        public DateTimeOffset? NvCleanstallLaunchedUtc { get; init; }
    }
}
