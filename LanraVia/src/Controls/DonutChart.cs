/*
 * Draws slices as ring sectors clockwise from the top, each sweeping its share of the total value,
 * and draws a lone slice as a full ring. Hovering does not change the highlight directly: mouse
 * moves only raise HoverChanged with the slice under the pointer, and the highlight changes when
 * the Highlighted setter is given a new index, which redraws with other slices dimmed.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanraVia.Core;

namespace LanraVia.Controls;

/// <summary>
/// Donut chart whose slices give both value and color, with hover highlighting.
/// </summary>
public sealed class DonutChart : ChartElement
{
    /// <summary>
    /// Used by both rendering and the mouse hit test, so the drawn hole and the hover band match.
    /// </summary>
    public const double InnerRatio = 0.62;

    public IReadOnlyList<(double Value, Brush Fill)> Slices { get; init; } = [];

    private int? highlighted;

    public event Action<int?>? HoverChanged;

    public int? Highlighted
    {
        get => highlighted;
        set
        {
            if (highlighted == value) return;
            highlighted = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext context)
    {
        var total = Slices.Sum(slice => slice.Value);
        // Nothing is drawn when slices are empty or sum to zero or less, which also keeps the
        // sweep from dividing by zero.
        if (total <= 0) return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var outer = Math.Min(ActualWidth, ActualHeight) / 2;
        var inner = outer * InnerRatio;
        var divider = Line(Resource("CardBrush"), 1.5);
        // The ring has no fill of its own, so the hit point gets an explicit transparent body.
        context.DrawEllipse(Brushes.Transparent, null, center, outer, outer);

        var angle = 0.0;
        for (var index = 0; index < Slices.Count; index++)
        {
            // E.g. values 1 and 3 give a total of 4 and sweeps of π/2 and 3π/2.
            var sweep = Slices[index].Value / total * 2 * Math.PI;
            // A single slice spans a full turn whose arc would start and end at the same point, so
            // an even-odd ring is drawn instead, without divider lines.
            var shape = Slices.Count == 1
                ? Ring(center, outer, inner)
                : Sector(center, outer, inner, angle, angle + sweep);
            context.PushOpacity(highlighted is null || highlighted == index ? 1 : 0.35);
            context.DrawGeometry(Slices[index].Fill, Slices.Count == 1 ? null : divider, shape);
            context.Pop();
            angle += sweep;
        }
    }

    /// <summary>
    /// Angle 0 points straight up and grows clockwise, because screen y grows downward: x uses sine
    /// and y subtracts cosine.
    /// </summary>
    private static Point At(Point center, double radius, double angle)
        => new(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));

    private static Geometry Sector(Point center, double outer, double inner, double from, double to)
    {
        // The large-arc flag is needed once a sweep exceeds half a turn, otherwise the shorter arc
        // between the same points would be drawn.
        var wide = to - from > Math.PI;
        var figure = new PathFigure { StartPoint = At(center, outer, from), IsClosed = true };
        // The outline runs clockwise along the outer arc, inward along a line, back
        // counterclockwise along the inner arc, and IsClosed closes it to the start.
        figure.Segments.Add(new ArcSegment(At(center, outer, to), new Size(outer, outer), 0,
            wide, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(At(center, inner, to), true));
        figure.Segments.Add(new ArcSegment(At(center, inner, from), new Size(inner, inner), 0,
            wide, SweepDirection.Counterclockwise, true));
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        return geometry;
    }

    private static Geometry Ring(Point center, double outer, double inner)
    {
        // Even-odd filling leaves the inner disk unfilled, forming the hole.
        var group = new GeometryGroup
        {
            FillRule = FillRule.EvenOdd,
            Children =
            {
                new EllipseGeometry(center, outer, outer),
                new EllipseGeometry(center, inner, inner),
            },
        };
        group.Freeze();
        return group;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var point = e.GetPosition(this);
        var dx = point.X - ActualWidth / 2;
        var dy = point.Y - ActualHeight / 2;
        var outer = Math.Min(ActualWidth, ActualHeight) / 2;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Only points in the ring band count; Atan2(dx, -dy) uses the same angle convention as At,
        // 0 at the top and clockwise.
        var value = distance <= outer && distance >= outer * InnerRatio
            ? PieHitTest.SliceIndex(Math.Atan2(dx, -dy), Slices.Select(slice => slice.Value).ToList())
            : null;
        // The comparison is with the stored highlight, which only the Highlighted setter changes,
        // so the event repeats on each move until that setter gets the new index.
        if (value != highlighted) HoverChanged?.Invoke(value);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (highlighted is not null) HoverChanged?.Invoke(null);
    }
}
