/*
 * Holds one system metric's title, value, glyph, optional status label and detection facts, with
 * flags telling views whether to show each.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;

namespace Molds.Desktop.ViewModels;

public sealed record SystemMetricViewModel(string Title, string Value, string IconGlyph, string? StatusLabel = null, IReadOnlyList<Molds.Contracts.Presentation.SystemDetectionFactContract>? Facts = null)
{
    public bool HasStatusLabel => !string.IsNullOrWhiteSpace(StatusLabel);
    /// <summary>
    /// A null Facts becomes the shared empty array, so HasFacts and bindings never see null.
    /// </summary>
    public IReadOnlyList<Molds.Contracts.Presentation.SystemDetectionFactContract> DetailFacts => Facts ?? Array.Empty<Molds.Contracts.Presentation.SystemDetectionFactContract>();
    public bool HasFacts => DetailFacts.Count > 0;
    public override string ToString() => Title;
}
