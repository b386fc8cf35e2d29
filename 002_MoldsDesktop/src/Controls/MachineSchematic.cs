/*
 * Draws a static machinery diagram, a mould cavity with ribbed walls, a central tool block and
 * side feed lines, in a fixed 260×220 design space, scaled uniformly to fit the element and
 * centred; all coordinates below are in those design units.
 */
using System.Windows;
using System.Windows.Media;

namespace Molds.Desktop.Controls;

/// <summary>
/// Machinery backdrop drawn at fixed 260×220 proportions, scaled to fit and centred.
/// </summary>
public sealed class MachineSchematic : FrameworkElement
{
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        const double width = 260;
        const double height = 220;
        // Uniform fit takes the tighter axis: at 520×220 the scale is min(2, 1) = 1 and the offset
        // is (130, 0). A zero or collapsed size gives scale 0 and nothing is drawn.
        var scale = Math.Min(ActualWidth / width, ActualHeight / height);
        if (scale <= 0)
        {
            return;
        }

        // The translation is pushed before the scale, so the offset stays in device units while
        // later points are scaled; the two pushes are matched by the two pops at the end.
        drawingContext.PushTransform(new TranslateTransform((ActualWidth - (width * scale)) / 2, (ActualHeight - (height * scale)) / 2));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));

        var line = new Pen(new SolidColorBrush(Color.FromRgb(63, 81, 94)), 1);
        var bright = new Pen(new SolidColorBrush(Color.FromRgb(139, 183, 206)), 1.2);
        var cavity = new SolidColorBrush(Color.FromRgb(24, 34, 43));
        var tool = new SolidColorBrush(Color.FromRgb(37, 53, 65));
        drawingContext.DrawRoundedRectangle(cavity, line, new Rect(32, 26, 196, 166), 8, 8);
        // Six ticks per wall: x runs 78 to 168 in steps of 18, y runs 61 to 156 in steps of 19.
        for (var position = 0; position < 6; position++)
        {
            var x = 78 + (position * 18);
            drawingContext.DrawLine(line, new Point(x, 26), new Point(x, 63));
            drawingContext.DrawLine(line, new Point(x, 155), new Point(x, 192));
            drawingContext.DrawLine(line, new Point(32, 61 + (position * 19)), new Point(76, 61 + (position * 19)));
            drawingContext.DrawLine(line, new Point(184, 61 + (position * 19)), new Point(228, 61 + (position * 19)));
        }

        // Drawn after the ticks, so this block paints over the tick ends that reach into it.
        drawingContext.DrawRoundedRectangle(cavity, bright, new Rect(74, 56, 112, 106), 5, 5);
        drawingContext.DrawRoundedRectangle(tool, line, new Rect(88, 70, 84, 78), 2, 2);
        drawingContext.DrawLine(bright, new Point(88, 100), new Point(172, 100));
        drawingContext.DrawLine(line, new Point(115, 70), new Point(115, 148));
        drawingContext.DrawLine(line, new Point(144, 70), new Point(144, 148));
        drawingContext.DrawLine(bright, new Point(0, 109), new Point(32, 109));
        drawingContext.DrawLine(bright, new Point(228, 109), new Point(260, 109));
        // One bolt circle near each corner of the outer cavity, inset 9 units from its edges.
        foreach (var x in new[] { 41.0, 219 })
        {
            foreach (var y in new[] { 35.0, 183 })
            {
                drawingContext.DrawEllipse(null, line, new Point(x, y), 2, 2);
            }
        }

        drawingContext.Pop();
        drawingContext.Pop();
    }
}
