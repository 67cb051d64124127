/*
 * Gives chart controls one reusable tooltip and frozen drawing primitives. The constructor wires
 * Loaded, Unloaded and IsVisibleChanged so the tooltip closes when the element leaves the tree, is
 * hidden, or its window is deactivated. The window captured on load is the one whose handler is
 * detached on unload. ShowTip creates the tooltip lazily and reuses it, TipContent builds its
 * title-and-rows content, and Ticks, Text, Line, GridLine and Bar supply axis values, text, pens
 * and bar shapes for derived classes to draw.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LanraVia.Controls;

/// <summary>
/// Behaviour shared by the chart elements: a tooltip that opens at a given point and closes
/// when the window deactivates or the element is unloaded or hidden, plus drawing helpers.
/// </summary>
public abstract class ChartElement : FrameworkElement
{
    protected const double LabelSize = 12;

    /// <summary>
    /// Created on the first ShowTip call with content and reused after that; null content only
    /// closes it.
    /// </summary>
    private ToolTip? tip;
    /// <summary>
    /// Captured on Loaded so Unloaded detaches the handler from the same window; null while
    /// unloaded or when the element has no window.
    /// </summary>
    private Window? window;

    protected ChartElement()
    {
        Loaded += (_, _) =>
        {
            window = Window.GetWindow(this);
            if (window is not null) window.Deactivated += Window_Deactivated;
        };
        Unloaded += (_, _) =>
        {
            if (window is not null) window.Deactivated -= Window_Deactivated;
            window = null;
            ShowTip(null, default);
        };
        // Only the change to invisible closes the tip; becoming visible again does not reopen it.
        IsVisibleChanged += (_, e) => { if (e.NewValue is false) ShowTip(null, default); };
    }

    private void Window_Deactivated(object? sender, EventArgs e) => ShowTip(null, default);

    /// <summary>A nice round step so the ticks read <c>0 · 5 · 10 · 15 · 20</c> rather than
    /// <c>0 · 4.25 · 8.5</c>.</summary>
    public static List<double> Ticks(double max, int desired = 4)
    {
        // A zero or negative max yields the axis 0 and 1, and this also keeps Log10 away from
        // non-positive input.
        if (max <= 0) return [0, 1];
        var raw = max / desired;
        // Example: max 18, desired 4 gives raw 4.5 and magnitude 10^floor(0.65) = 1; the first
        // factor at or above 4.5 is 5, so step is 5.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // raw / magnitude always falls in [1, 10), so factor 10 guarantees that First finds a
        // match.
        var step = new[] { 1, 2, 2.5, 5, 10 }.Select(factor => factor * magnitude).First(candidate => candidate >= raw);
        List<double> result = [];
        // For max 18 and step 5 the bound is 22.995, giving 0, 5, 10, 15, 20: the last tick is the
        // first step multiple at or above max.
        for (var value = 0d; value < max + step * 0.999; value += step)
            result.Add(value);
        return result;
    }

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a Brush.
    /// </summary>
    protected Brush Resource(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Uses the inherited font family and the element's DPI scale so measured text matches the
    /// monitor; bold maps to SemiBold.
    /// </summary>
    protected FormattedText Text(string text, double size, Brush brush, bool bold = false)
        => new(text, Core.L.Culture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected static Pen Line(Brush brush, double thickness = 0.5)
    {
        var pen = new Pen(brush, thickness);
        // A frozen pen is immutable, so WPF can share it across renders without tracking changes.
        pen.Freeze();
        return pen;
    }

    /// <summary>A grid line in the chart's grid colour.</summary>
    protected Pen GridLine() => Line(Resource("ChartGridBrush"), 1);

    /// <summary>A bar with rounded far end and flat origin edge; <paramref name="horizontal"/>
    /// picks the direction it grows in.</summary>
    protected static Geometry Bar(Rect rect, double radius, bool horizontal)
    {
        // Clamps the radius to 0 through half the shorter side: a 10×4 bar asked for radius 6 gets
        // 2, so the two arcs meet without overlapping.
        radius = Math.Max(0, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
        var arc = new Size(radius, radius);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            if (horizontal)
            {
                // Horizontal bars start at the square left edge and round the top-right then
                // bottom-right corners, clockwise.
                context.BeginFigure(rect.TopLeft, isFilled: true, isClosed: true);
                context.LineTo(new Point(rect.Right - radius, rect.Top), isStroked: true, isSmoothJoin: false);
                context.ArcTo(new Point(rect.Right, rect.Top + radius), arc, 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(rect.Right, rect.Bottom - radius), isStroked: true, isSmoothJoin: false);
                context.ArcTo(new Point(rect.Right - radius, rect.Bottom), arc, 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(rect.BottomLeft, isStroked: true, isSmoothJoin: false);
            }
            else
            {
                // Vertical bars start at the square bottom edge and round both top corners,
                // clockwise.
                context.BeginFigure(rect.BottomLeft, isFilled: true, isClosed: true);
                context.LineTo(new Point(rect.Left, rect.Top + radius), isStroked: true, isSmoothJoin: false);
                context.ArcTo(new Point(rect.Left + radius, rect.Top), arc, 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(new Point(rect.Right - radius, rect.Top), isStroked: true, isSmoothJoin: false);
                context.ArcTo(new Point(rect.Right, rect.Top + radius), arc, 0, false, SweepDirection.Clockwise, true, false);
                context.LineTo(rect.BottomRight, isStroked: true, isSmoothJoin: false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Opens the tooltip with the given content at a point relative to the chart, or closes it
    /// when the content is null.
    /// </summary>
    protected void ShowTip(object? content, Point at)
    {
        if (content is null)
        {
            if (tip is not null) tip.IsOpen = false;
            return;
        }
        // Relative placement measures the offsets below from the chart's top-left corner.
        tip ??= new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, PlacementTarget = this };
        tip.Content = content;
        tip.HorizontalOffset = at.X;
        tip.VerticalOffset = at.Y;
        tip.IsOpen = true;
    }

    protected static StackPanel TipContent(string title, IEnumerable<(Brush? Color, string Text)> rows)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        foreach (var (color, text) in rows)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // Rows with a null colour get no dot, so their text lines up with the title.
            if (color is not null)
                row.Children.Add(new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = color, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            // Tabular numerals give every digit the same width, so numbers in successive rows line
            // up.
            label.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
            row.Children.Add(label);
            panel.Children.Add(row);
        }
        return panel;
    }
}
