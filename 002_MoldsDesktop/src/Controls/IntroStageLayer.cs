/*
 * Two-value enum naming the back or front intro stage layer.
 */
using System.Windows;
using System.Windows.Controls;

namespace Molds.Desktop.Controls;

public enum IntroStageLayer
{
    Back,
    Front
}
