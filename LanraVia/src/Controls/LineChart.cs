/*
 * Draws one or more value series as lines across a row of category labels, with a value axis on
 * the right whose range always includes zero, and tracks which category the pointer is over.
 * OnRender gets the tick scale from RangeTicks, sizes the plot, and stores the plot top and
 * per-category slot width in fields. The mouse handlers read those fields to turn a pointer x into
 * a category index, so hit testing follows the latest render. SetHovered stores that index,
 * requests a redraw with a guide line and larger markers, and builds a tooltip from each series'
 * value there.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanraVia.Core;

namespace LanraVia.Controls;

public sealed class LineChart : ChartElement
{
    public IReadOnlyList<string> Labels { get; init; } = [];
    public IReadOnlyList<(IReadOnlyList<double> Values, Brush Brush)> Series { get; init; } = [];
    public Func<double, string> AxisLabel { get; init; } = value => value.ToString(CultureInfo.CurrentCulture);
    public Func<double, string> ValueLabel { get; init; } = value => Fmt.CurrencyWhole((decimal)value);
    public bool ShowsPoints { get; init; }
    /// <summary>The newest reading printed above its final point.</summary>
    public string? LastAnnotation { get; init; }

    private const double AxisHeight = 22;
    /// <summary>
    /// Category index under the pointer, or null; changed only through SetHovered so redraw and
    /// tooltip stay in step with it.
    /// </summary>
    private int? hovered;
    private double plotTop;
    /// <summary>
    /// Starts at 1 so the mouse math never divides by zero before the first render.
    /// </summary>
    private double slotWidth = 1;

    /// <summary>Axis ticks aligned to a (1, 2, 2.5, 5, 10) * 10^n scale.</summary>
    public static List<double> RangeTicks(double min, double max, int desired = 4)
    {
        // Widening to include zero keeps all-positive data on a zero baseline; when both bounds
        // are zero the scale falls back to ticks 0 and 1.
        var lower = Math.Min(0, min);
        var upper = Math.Max(0, max);
        if (upper - lower <= 0) return [0.0, 1.0];

        var raw = (upper - lower) / desired;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // Picks the smallest nice step not below the raw step. Example: min 30 and max 170 give
        // raw 42.5, magnitude 10, step 50, and ticks 0, 50, 100, 150, 200.
        var step = new double[] { 1, 2, 2.5, 5, 10 }.Select(factor => factor * magnitude)
            .First(candidate => candidate >= raw);

        var ticks = new List<double>();
        // The counter runs in units of step, and the 0.999 slack lets the loop emit the first tick
        // at or above upper, so the top tick covers the maximum.
        for (var tick = Math.Floor(lower / step); tick * step < upper + step * 0.999; tick++)
        {
            ticks.Add(tick * step);
        }
        return ticks;
    }

    protected override void OnRender(DrawingContext context)
    {
        var count = Labels.Count;
        if (count == 0 || Series.Count == 0) return;
        var secondary = Resource("SecondaryTextBrush");
        var grid = GridLine();
        var allValues = Series.SelectMany(series => series.Values).ToList();
        if (allValues.Count == 0) return;

        var ticks = RangeTicks(allValues.Min(), allValues.Max());
        var labels = ticks.Select(tick => Text(AxisLabel(tick), LabelSize, secondary)).ToList();
        // Reserves room on the right for the widest axis label plus a gap, with a floor of 10.
        var plotWidth = Math.Max(10, ActualWidth - labels.Max(label => label.Width) - 10);
        // The larger top margin leaves space for the annotation text printed above the last point.
        var top = plotTop = LastAnnotation == null ? 8.0 : 24.0;
        var bottom = ActualHeight - AxisHeight;
        var slot = slotWidth = plotWidth / count;

        // Maps the first tick to the bottom edge and the last tick to the top edge.
        double YFor(double value) => bottom - (value - ticks[0]) / (ticks[^1] - ticks[0]) * (bottom - top);
        double XFor(int index) => slot * (index + 0.5);

        // A transparent plot background keeps the hover target over the blank area.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, plotWidth, ActualHeight));
        for (var index = 0; index < ticks.Count; index++)
        {
            // Rounding and adding half a pixel centers the one-pixel lines on device pixels so
            // they render sharp.
            var y = Math.Round(YFor(ticks[index])) + 0.5;
            context.DrawLine(grid, new Point(0, y), new Point(plotWidth, y));
            context.DrawText(labels[index], new Point(plotWidth + 8, y - labels[index].Height / 2));
        }
        for (var index = 0; index < count; index++)
        {
            var label = Text(Labels[index], LabelSize, secondary);
            context.DrawText(label, new Point(XFor(index) - label.Width / 2, bottom + 5));
        }
        if (hovered is { } month && month < count)
        {
            var x = Math.Round(XFor(month)) + 0.5;
            context.DrawLine(Line(Resource("StrongStrokeBrush")), new Point(x, top - 4), new Point(x, bottom));
        }

        foreach (var (values, brush) in Series)
        {
            // An empty series is skipped because BeginFigure reads its first value.
            if (values.Count == 0) continue;
            var pen = new Pen(brush, 2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze();
            var geometry = new StreamGeometry();
            using (var stream = geometry.Open())
            {
                stream.BeginFigure(new Point(XFor(0), YFor(values[0])), false, false);
                // Values past the label count are not drawn.
                for (var index = 1; index < Math.Min(values.Count, count); index++)
                {
                    stream.LineTo(new Point(XFor(index), YFor(values[index])), isStroked: true,
                        isSmoothJoin: true);
                }
            }
            geometry.Freeze();
            context.DrawGeometry(null, pen, geometry);

            if (ShowsPoints)
            {
                for (var index = 0; index < Math.Min(values.Count, count); index++)
                {
                    context.DrawEllipse(brush, null, new Point(XFor(index), YFor(values[index])), 3.5, 3.5);
                }
            }
            // A shorter series gets no marker at an index it lacks.
            if (hovered is { } marked && marked < values.Count && marked < count)
            {
                context.DrawEllipse(brush, Line(Resource("CardBrush"), 2), new Point(XFor(marked), YFor(values[marked])),
                    5, 5);
            }
        }

        if (LastAnnotation is { } annotation && Series[0].Values is { Count: > 0 } primary && count > 0)
        {
            // Anchors on the first series' last drawn point and clamps the text horizontally
            // within the plot width.
            var lastIndex = Math.Min(primary.Count, count) - 1;
            var lastX = XFor(lastIndex);
            var label = Text(annotation, LabelSize, Resource("TextBrush"), bold: true);
            var labelX = Math.Clamp(lastX - label.Width / 2, 0, Math.Max(0, plotWidth - label.Width));
            context.DrawText(label, new Point(labelX, YFor(primary[lastIndex]) - label.Height - 6));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var x = e.GetPosition(this).X;
        // A pointer over the axis-label area yields an index at or past the label count, which
        // clears the hover.
        var index = (int)Math.Floor(x / slotWidth);
        SetHovered(x >= 0 && index < Labels.Count ? index : null);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetHovered(null);
    }

    private void SetHovered(int? index)
    {
        // Moves within the same slot return here, so there is no redraw and no tooltip rebuild.
        if (index == hovered) return;
        hovered = index;
        InvalidateVisual();
        if (index is not { } month) { ShowTip(null, default); return; }
        // Only series that have a value at this index contribute a tooltip row.
        var rows = Series.Where(series => month < series.Values.Count)
            .Select(series => (series.Brush, ValueLabel(series.Values[month])));
        // The tooltip is placed 12 pixels right of the slot center, level with the plot top stored
        // by the last render.
        ShowTip(TipContent(Labels[month], rows), new Point(slotWidth * (month + 0.5) + 12, plotTop));
    }
}
