/*
 * Draws one slot per group, each holding two narrow value columns, with a horizontal grid, value
 * labels on the right, stripes behind emphasized groups and a rounded highlight behind the hovered
 * slot. OnRender measures the tick labels first and stores the widest as axisWidth, so PlotWidth
 * and CenterOf reflect the most recent render. Mouse moves turn the x position into a slot index,
 * and SetHovered stores it, redraws and raises HoverChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanraVia.Core;

namespace LanraVia.Controls;

/// <summary>
/// Two-bar column chart with a value axis and hover highlighting.
/// </summary>
public sealed class ColumnChart : ChartElement
{
    public IReadOnlyList<(string Label, double First, double Second, bool Emphasized)> Groups { get; init; } = [];
    public Brush FirstFill { get; init; } = Brushes.Orange;
    public Brush SecondFill { get; init; } = Brushes.SteelBlue;
    public Func<double, string> AxisLabel { get; init; } = value => value.ToString(CultureInfo.CurrentCulture);

    private const double AxisHeight = 22;
    private double axisWidth = 48;
    private int? hovered;

    public event Action<int?>? HoverChanged;
    public int? Hovered => hovered;

    /// <summary>
    /// Gives the x of a slot's middle, e.g. PlotWidth 400 and 4 groups give slots of 100, so index
    /// 1 is at 150; Math.Max keeps an empty Groups from dividing by zero.
    /// </summary>
    public double CenterOf(int index) => PlotWidth / Math.Max(1, Groups.Count) * (index + 0.5);
    /// <summary>
    /// The floor of 10 keeps the plot positive when the control is narrower than the axis.
    /// </summary>
    private double PlotWidth => Math.Max(10, ActualWidth - axisWidth);

    protected override void OnRender(DrawingContext context)
    {
        if (Groups.Count == 0) return;
        var secondary = Resource("SecondaryTextBrush");
        var grid = GridLine();
        var ticks = Ticks(Groups.Max(group => Math.Max(group.First, group.Second)), 4);
        var labels = ticks.Select(tick => Text(AxisLabel(tick), LabelSize, secondary, false)).ToList();
        // PlotWidth depends on this assignment, so the plot width must be read after it.
        axisWidth = labels.Max(label => label.Width) + 10;
        var plot = PlotWidth;
        var top = 8.0; var bottom = ActualHeight - AxisHeight;
        var domain = ticks[^1];
        // Maps a value to y with 0 at bottom and the last tick at top, e.g. top 8, bottom 200,
        // domain 100, value 50 gives 200 - 96 = 104; a domain of zero or less puts every value on
        // the baseline.
        double project(double value) => bottom - (domain <= 0 ? 0 : value / domain * (bottom - top));

        // A transparent body makes the whole area, not just the drawn shapes, receive mouse
        // events.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var slot = plot / Groups.Count;
        var stripe = new SolidColorBrush(Color.FromArgb(36, 128, 128, 128));
        for (var index = 0; index < Groups.Count; index++)
        {
            if (Groups[index].Emphasized)
                context.DrawRectangle(stripe, null, new Rect(index * slot, top, slot, bottom - top));
        }
        if (hovered is { } highlight)
            context.DrawRoundedRectangle(Resource("HoverBrush"), null,
                new Rect(highlight * slot + 1, top - 4, Math.Max(0, slot - 2), bottom - top + 4), 4, 4);
        for (var index = 0; index < ticks.Count; index++)
        {
            // Rounding and adding 0.5 centers a one-unit line on a pixel row.
            var y = Math.Round(project(ticks[index])) + 0.5;
            context.DrawLine(grid, new Point(0, y), new Point(plot, y));
            context.DrawText(labels[index], new Point(plot + 8, y - labels[index].Height / 2));
        }
        var bar = slot * 0.8;
        // Each column is gap wide, e.g. slot 100 gives bar 80 and gap 39, so the columns span
        // 10–49 and 51–90 in the slot, 2 apart; narrow slots still get columns at least 2 wide.
        var gap = Math.Max(2, bar / 2 - 1);
        for (var index = 0; index < Groups.Count; index++)
        {
            var (label, first, second, _) = Groups[index];
            var left = index * slot + (slot - bar) / 2;
            // Other groups fade to 0.4 while one is hovered; the Pop below must match this push.
            context.PushOpacity(hovered is { } current && current != index ? 0.4 : 1);
            Column(context, FirstFill, left, gap, project(first), bottom);
            Column(context, SecondFill, left + bar - gap, gap, project(second), bottom);
            context.Pop();
            var title = Text(label, LabelSize, secondary, false);
            context.DrawText(title, new Point(index * slot + (slot - title.Width) / 2, bottom + 5));
        }
    }

    private static void Column(DrawingContext context, Brush fill, double left, double width,
        double top, double bottom)
    {
        var height = bottom - top;
        // Skips columns under half a unit tall, including zero and negative values, whose top lies
        // at or below the baseline.
        if (height <= 0.5) return;
        context.DrawGeometry(fill, null, Bar(new Rect(left, top, width, height), 3, false));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Groups.Count == 0) return;
        var x = e.GetPosition(this).X;
        // Outside the plot there is no hover; the clamp turns x exactly at PlotWidth, which would
        // divide to Groups.Count, into the last index.
        int? value = x < 0 || x > PlotWidth
            ? null : Math.Clamp((int)(x / (PlotWidth / Groups.Count)), 0, Groups.Count - 1);
        SetHovered(value);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetHovered(null);
    }

    private void SetHovered(int? index)
    {
        // Returning on an unchanged index avoids a redraw and an event on every mouse move.
        if (index == hovered) return;
        hovered = index;
        InvalidateVisual();
        HoverChanged?.Invoke(index);
    }
}
