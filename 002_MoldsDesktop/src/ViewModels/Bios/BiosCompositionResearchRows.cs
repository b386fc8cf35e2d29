namespace Molds.Desktop.ViewModels.Bios;

/// <summary>One labeled pane (label + body).</summary>
public sealed record BiosLabeledText(string Label, string Text);

/// <summary>One impact row (dimension / expectation / note).</summary>
public sealed record BiosImpactRow(string Dimension, string Expectation, string Note);

/// <summary>One dimension rating row (dimension / rating).</summary>
public sealed record BiosDimensionRow(string Dimension, string Rating);

/// <summary>
/// One source reference row (title / organization / URL / the point it supports / accessed date / kind).
/// </summary>
public sealed record BiosSourceRow(string Title, string Organization, string Url, string Supports, string Accessed, string Kind);
