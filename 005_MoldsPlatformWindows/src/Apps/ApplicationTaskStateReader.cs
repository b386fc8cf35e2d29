/*
 * Reads whether a scheduled task is enabled, trying the injected native reader first and the
 * compatibility reader only for the exceptions caught below. A native result must name the
 * requested path before its task XML is used. ApplicationTaskXmlStateParser turns that XML into
 * true, false or null, returning null for any document whose Task, Settings or Enabled elements
 * deviate from the one shape it accepts.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Apps;

[ExcludeFromCodeCoverage(Justification = "OS Task Scheduler adapter with documented allow-only native-error compatibility fallback.")]
internal sealed class ApplicationTaskStateReader
{
    private readonly Func<string, CancellationToken, WindowsScheduledTaskState> nativeStateReader;
    private readonly Func<string, bool?> compatibilityReader;
    public ApplicationTaskStateReader(
        Func<string, CancellationToken, WindowsScheduledTaskState> readNative,
        Func<string, bool?> readCompatibility)
    {
        nativeStateReader = readNative;
        compatibilityReader = readCompatibility;
    }

    /// <summary>
    /// Reads the Enabled setting through the Task Scheduler service. Only a refused or unavailable
    /// native route (COM, access, security or platform errors) falls back to the schtasks XML
    /// query; an identity or shape failure of the native read throws. An absent task or an
    /// unreadable definition yields null.
    /// </summary>
    internal bool? ReadEnabled(
        string taskPath,
        CancellationToken cancellationToken = default,
        Action<ApplicationTaskReadChannel>? observeChannel = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskPath);
        // Checked before any reader runs, so a cancelled request reaches neither route.
        cancellationToken.ThrowIfCancellationRequested();
        WindowsScheduledTaskState state;
        try
        {
            state = nativeStateReader(taskPath, cancellationToken);
        }
        catch (Exception exception) when (exception is COMException or UnauthorizedAccessException or
            SecurityException or PlatformNotSupportedException or NotSupportedException)
        {
            // The channel is reported before the compatibility reader runs, so the observer hears
            // of it even if that reader throws.
            observeChannel?.Invoke(ApplicationTaskReadChannel.Compatibility);
            return compatibilityReader(taskPath);
        }
        // Cancellation during the native call discards its result rather than returning it.
        cancellationToken.ThrowIfCancellationRequested();
        observeChannel?.Invoke(ApplicationTaskReadChannel.Native);
        // The path comparison ignores case, so a request for \A\T accepts \a\t, but a result for
        // any other path throws.
        if (state is null || !string.Equals(state.Path, taskPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The native task read belongs to another selection.");
        }
        return state.Exists && state.Xml is { } xml ? ApplicationTaskXmlStateParser.ParseEnabled(xml) : null;
    }
}

public static class ApplicationTaskXmlStateParser
{
    /// <summary>
    /// DTDs are prohibited and no resolver is set. The resulting XmlException, like any other parse
    /// error, becomes null rather than escaping.
    /// </summary>
    public static bool? ParseEnabled(string taskXml)
    {
        if (string.IsNullOrWhiteSpace(taskXml)) { return null; }
        try
        {
            using var stringReader = new StringReader(taskXml);
            using var reader = XmlReader.Create(stringReader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });
            return ParseEnabled(XDocument.Load(reader, LoadOptions.None));
        }
        catch (XmlException) { return null; }
    }

    private static readonly XNamespace TaskNamespace =
        "http://schemas.microsoft.com/windows/2004/02/mit/task";

    internal static bool? ParseEnabled(XDocument document)
    {
        XElement? root = document.Root;
        if (document.DocumentType is not null || root is null ||
            root.Name != TaskNamespace + "Task") { return null; }
        // Children are gathered by local name ignoring case, so a second Settings element in any
        // namespace or casing makes the count exceed one.
        XElement[] settings = root.Elements()
            .Where(element => element.Name.LocalName.Equals(
                "Settings", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (settings.Length != 1 || settings[0].Name != TaskNamespace + "Settings") { return null; }
        XElement definedSettings = settings[0];
        // Settings may carry only namespace declarations and whitespace text; anything else
        // returns null.
        if (definedSettings.Attributes().Any(
                attribute => !attribute.IsNamespaceDeclaration) ||
            definedSettings.Nodes().OfType<XText>().Any(
                text => text.Value.Any(character => character is not
                    (' ' or '\t' or '\r' or '\n'))))
        {
            return null;
        }

        // All descendants are searched, so a nested or duplicate Enabled element causes rejection
        // instead of being ignored.
        XElement[] enabled = definedSettings.Descendants()
            .Where(element => element.Name.LocalName.Equals(
                "Enabled", StringComparison.OrdinalIgnoreCase)).ToArray();
        // With no Enabled element, the task counts as enabled.
        if (enabled.Length == 0) { return true; }
        if (enabled.Length != 1 || enabled[0].Parent != definedSettings ||
            enabled[0].Name != TaskNamespace + "Enabled" ||
            enabled[0].HasElements || enabled[0].Attributes().Any(
                attribute => !attribute.IsNamespaceDeclaration))
        { return null; }
        // Only lowercase true/false or 1/0 are accepted after trimming, so "True" returns null.
        return enabled[0].Value.Trim([' ', '\t', '\r', '\n']) switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null
        };
    }
}
