/*
 * Immutable record holding a preview scenario's identifier, title and description.
 */
namespace Molds.Desktop.Bios;

public sealed record BiosPreviewScenario(string Id, string Title, string Description);
