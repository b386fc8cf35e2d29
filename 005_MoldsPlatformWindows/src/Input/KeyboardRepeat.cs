/*
 * Enums naming the keyboard-repeat and visualization parameters and their read outcomes, where
 * Unknown is each status's default. ContactVisualizationMode is uint-backed: Off 0, On 1,
 * Presentation 2.
 */
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Input;

public enum KeyboardRepeatParameter
{
    Delay,
    Speed,
}

public enum KeyboardRepeatReadStatus
{
    Unknown,
    Acquired,
    Unavailable,
    Invalid,
}

public enum VisualizationParameter
{
    Contact,
    Gesture,
}

public enum VisualizationReadStatus
{
    Unknown,
    Acquired,
    Unavailable,
}

public enum ContactVisualizationMode : uint
{
    Off,
    On,
    Presentation,
}
