namespace Molds.Desktop.Composition;

/// <summary>
/// The single place where the production object graph is assembled.
/// </summary>
public static class DesktopCompositionRoot
{
}
