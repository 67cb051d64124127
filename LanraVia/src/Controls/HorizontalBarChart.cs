/*
 * Draws a horizontal bar chart with one row per entry in Bars: a name column on the left, bars
 * scaled against 1.4 times the largest value, a currency-labelled tick grid, and a value label
 * after each bar. OnRender sets plotLeft, which the hover code later reuses to place the tooltip.
 * Pointer movement maps the Y position to a row index, and SetHovered repaints and updates the
 * tooltip only when that index changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanraVia.Controls;

public sealed class HorizontalBarChart : ChartElement
{
    private const double RowHeight = 30, BarHeight = 18, AxisHeight = 24;
    private int? hovered;
    private double plotLeft;

    /// Category, value, bar brush, value label.
    public IReadOnlyList<(string Label, double Value, Brush Brush, string Display)> Bars { get; init; }
        = System.Array.Empty<(string, double, Brush, string)>();

    /// <summary>
    /// Height depends only on the number of rows, so 5 bars give 5*30+24 = 174; when the width is
    /// unconstrained it falls back to 400.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new(double.IsInfinity(available.Width) ? 400 : available.Width, Bars.Count * RowHeight + AxisHeight);

    protected override void OnRender(DrawingContext context)
    {
        if (Bars.Count == 0) return;
        var text = Resource("TextBrush");
        var secondary = Resource("SecondaryTextBrush");
        var grid = GridLine();

        var labels = Bars.Select(bar => Text(bar.Label, 14, text)).ToList();
        const double labelLimit = 180;
        // The name column is as wide as the widest label, capped at 180, plus a 12-pixel gap, so a
        // widest label of 95 gives plotLeft 107.
        plotLeft = System.Math.Min(labelLimit, labels.Max(name => name.WidthIncludingTrailingWhitespace)) + 12;
        var left = plotLeft;
        var width = System.Math.Max(10, ActualWidth - left - 4);
        // The 40% headroom leaves room for value labels past the longest bar. If every value is
        // zero or negative, domain is not positive and each bar gets only its minimum width.
        var domain = Bars.Max(bar => bar.Value) * 1.4;

        var ticks = ChartElement.Ticks(domain, 4).Where(tick => tick <= domain).ToList();

        // Transparent band marks hover per row regardless of which part of the bar is beneath the pointer.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, Bars.Count * RowHeight));
        if (hovered.HasValue)
            context.DrawRoundedRectangle(Resource("HoverBrush"), null, new Rect(-4, hovered.Value * RowHeight, ActualWidth + 4, RowHeight), 4, 4);

        foreach (var tick in ticks)
        {
            // Rounding and then adding 0.5 centres the one-pixel grid line on a pixel.
            var x = System.Math.Round(left + (domain <= 0 ? 0 : tick / domain * width)) + 0.5;
            context.DrawLine(grid, new Point(x, 0), new Point(x, Bars.Count * RowHeight));
            // Units baked in so the values read as complete figures.
            var axisLabel = Text(LanraVia.Core.Fmt.CurrencyWhole((decimal)tick), LabelSize, secondary);
            context.DrawText(axisLabel, new Point(System.Math.Min(x + 2, ActualWidth - axisLabel.Width), Bars.Count * RowHeight + 6));
        }

        for (var i = 0; i < Bars.Count; i++)
        {
            var bar = Bars[i];
            var middle = i * RowHeight + RowHeight / 2;

            var name = labels[i];
            // Names wider than the column are cut to one line with an ellipsis.
            name.MaxTextWidth = left - 12;
            name.MaxLineCount = 1;
            name.Trimming = TextTrimming.CharacterEllipsis;
            context.DrawText(name, new Point(0, middle - name.Height / 2));

            // The 2-pixel minimum keeps zero and negative values visible as a sliver.
            var barRight = System.Math.Max(left + (domain <= 0 ? 0 : bar.Value / domain * width), left + 2);
            context.DrawGeometry(bar.Brush, null, Bar(new Rect(left, middle - BarHeight / 2, barRight - left, BarHeight), 4, true));

            var value = Text(bar.Display, LabelSize, secondary);
            context.DrawText(value, new Point(barRight + 6, middle - value.Height / 2));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var point = e.GetPosition(this);
        // For example, Y=65 gives row 2. A negative Y, or an index at or past Bars.Count (the axis
        // strip), clears the hover.
        var index = (int)System.Math.Floor(point.Y / RowHeight);
        SetHovered(point.Y >= 0 && index < Bars.Count ? index : null);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetHovered(null);
    }

    private void SetHovered(int? index)
    {
        // Staying in the same row skips the repaint and the tooltip refresh.
        if (index == hovered) return;
        hovered = index;
        InvalidateVisual();
        // The tooltip is anchored at the plot's left edge, 4 pixels below the hovered row.
        ShowTip(index.HasValue ? ChartElement.TipContent(Bars[index.Value].Label, [(Bars[index.Value].Brush, Bars[index.Value].Display)]) : null,
            new Point(plotLeft, index.GetValueOrDefault() * RowHeight + RowHeight + 4));
    }
}
