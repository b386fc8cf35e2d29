/*
 * Parses a scheduled-task registration XML into its Enabled flag and a normalized text that has
 * the Enabled element and container indentation removed, so that two registrations can be compared
 * by what remains. ObservedDefinition checks a recorded task state against that parse.
 * SameDefinition runs both the current and the previous state through it, so a contradictory state
 * throws InvalidDataException instead of simply not matching. The three Matches methods then add
 * the existence and Enabled conditions that separate the original, the disabled (applied) and the
 * enabled forms.
 */
using System.Xml;
using System.Xml.Linq;
using Molds.Platform.Windows.Apps;

namespace Molds.Platform.Windows.Privacy;

// owns one installed task registration: Enabled configuration plus immutable action/auth data;
internal static class CompatibilityTelemetryTaskDefinition
{
    private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    internal const int MaximumXmlCharacters = 2097152;

    /// <summary>
    /// Returns the Enabled value apart from the normalized XML, and every failure, including
    /// malformed XML, reaches the caller as InvalidDataException.
    /// </summary>
    internal static (bool Enabled, string Xml) Read(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > MaximumXmlCharacters)
            throw new InvalidDataException("The selected task registration XML is unavailable or exceeds the application bound.");
        try
        {
            using var text = new StringReader(xml);
            // Refuse DTDs, external resolution and oversized documents so the
            // parsed tree is exactly the observed registration text.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumXmlCharacters
            };
            using var reader = XmlReader.Create(text, settings);
            // PreserveWhitespace keeps every text node, so RemoveContainerFormatting alone decides
            // which whitespace is dropped.
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            var enabled = ApplicationTaskXmlStateParser.ParseEnabled(document);
            if (enabled is null)
                throw new InvalidDataException("The selected task registration has no unambiguous Enabled configuration.");
            var root = document.Root!;
            // Matching by local name and ignoring case pulls wrongly cased or foreign-namespace
            // Actions siblings into the count, so the registration is rejected instead of those
            // siblings being ignored.
            var actions = root.Elements().Where(e => e.Name.LocalName.Equals("Actions", StringComparison.OrdinalIgnoreCase)).ToArray();
            // The registration needs exactly one Actions element, in the task namespace, with at
            // least one child.
            if (document.DocumentType is not null || actions.Length != 1 || actions[0].Name != TaskNamespace + "Actions" || !actions[0].Elements().Any())
                throw new InvalidDataException("The selected task registration has no acquired action definition.");
            var settingsElement = root.Element(TaskNamespace + "Settings")!;
            var enabledElement = settingsElement.Element(TaskNamespace + "Enabled");
            // Enabled may hold only plain text, so removing it discards nothing except the flag.
            if (enabledElement is not null && enabledElement.Nodes().Any(node => node is not XText))
                throw new InvalidDataException("The selected Enabled element contains unsupported non-scalar material.");
            // Without Enabled, two registrations that differ only in that flag produce the same
            // XML, and the flag is compared separately.
            enabledElement?.Remove();
            RemoveContainerFormatting(root);
            RemoveContainerFormatting(settingsElement);
            // Unformatted output gives a stable string for the ordinal comparison in
            // SameDefinition.
            return (enabled.Value, document.ToString(SaveOptions.DisableFormatting));
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("The selected task registration XML is malformed or unsafe.", exception);
        }
    }

    internal static void RequireObserved(CompatibilityTelemetryTaskState state) => _ = ObservedDefinition(state);

    internal static string? ObservedDefinition(CompatibilityTelemetryTaskState state)
    {
        if (state is null)
            throw new InvalidDataException("The selected task observation is missing.");
        if (!state.Exists)
        {
            if (state.Enabled.HasValue || state.RegistrationXml is not null)
                throw new InvalidDataException("An absent task carries contradictory registration material.");
            return null;
        }
        // The XML is parsed again, so the recorded Enabled must agree with the XML; for example,
        // XML saying false with state.Enabled true throws.
        var observed = Read(state.RegistrationXml);
        if (observed.Enabled != state.Enabled)
            throw new InvalidDataException("The task registration disagrees with its recorded Enabled configuration.");
        return observed.Xml;
    }

    internal static bool MatchesOriginal(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState previous) =>
        SameDefinition(current, previous) && current.Enabled == previous.Enabled;

    internal static bool MatchesApplied(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState previous) =>
        SameDefinition(current, previous) && current.Exists && current.Enabled == false;

    internal static bool MatchesEnabled(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState previous) =>
        SameDefinition(current, previous) && current.Exists && current.Enabled == true;

    private static bool SameDefinition(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState previous)
    {
        if (current is null || previous is null)
            throw new InvalidDataException("The selected task observation or original is missing.");
        // A different surface id or task path returns false before any XML is parsed.
        if (current.SurfaceId != previous.SurfaceId || !string.Equals(current.TaskPath, previous.TaskPath, StringComparison.OrdinalIgnoreCase))
            return false;
        // Both sides are validated before existence is compared, so a malformed or contradictory
        // state throws even when Exists differs.
        var observed = ObservedDefinition(current);
        var recorded = ObservedDefinition(previous);
        if (current.Exists != previous.Exists)
            return false;
        // Two absent tasks match, because neither has XML to compare.
        return !current.Exists || string.Equals(observed, recorded, StringComparison.Ordinal);
    }

    // Tolerate only ordinary pretty-printing inside existing element containers.
    // An element carrying an explicit xml:space policy may have meaningful
    // whitespace, so it remains evidence rather than being normalized away.
    private static void RemoveContainerFormatting(XElement element)
    {
        // If this element or any ancestor carries xml:space, every text node is kept.
        if (element.AncestorsAndSelf().Any(e => e.Attribute(XNamespace.Xml + "space") is not null))
            return;
        // The exact type test leaves out XCData, so CDATA sections stay even when they hold only
        // whitespace.
        foreach (var formatting in element.Nodes().OfType<XText>().Where(t =>
            t.GetType() == typeof(XText) && t.Value.All(c => c is '\t' or '\n' or '\r' or ' ')).ToArray())
        {
            formatting.Remove();
        }
        // An element left with empty text content is made self-closing, so an empty element
        // written with an open and close tag serializes the same as a self-closing one.
        if (!element.Nodes().Any())
            element.RemoveNodes();
    }
}
