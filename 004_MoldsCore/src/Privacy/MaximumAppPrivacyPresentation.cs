/*
 * Holds fixed counts and display text that describe the current-user privacy action, with no logic
 * of its own.
 */
namespace Molds.Core.Privacy;

/// <summary>Presentation contract for the minimal current-user default.</summary>
public static class MaximumAppPrivacyPresentation
{
  /// <summary>
  /// The description spells out "twenty-one", so changing this count means editing that text by
  /// hand too.
  /// </summary>
  public const int PrivacyControlCount = 21;
  public const int ComponentCount = 19;

  public const string Description =
      "Coordinates twenty-one selected current-user privacy controls: app capability permissions, advertising ID, online speech, input personalization, text-input improvement, app-launch tracking, and website language-list personalization. Camera, microphone, files, screen capture, Bluetooth, and Wi-Fi remain unchanged.";

  /// <summary>
  /// The getter-only property is built once at type initialization and always returns the same
  /// three-item list.
  /// </summary>
  public static IReadOnlyList<string> SafetyPoints { get; } =
  [
      "This action does not change camera or microphone permission settings for calls, recording, meetings, or game communication.",
      "Files, libraries, downloads, screen capture, and the Bluetooth or Wi-Fi hardware state remain outside this action.",
      "Only privacy modules actually changed by MOLDS are included in the grouped Restore."
  ];
}
