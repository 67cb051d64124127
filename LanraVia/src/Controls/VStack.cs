/*
 * Stacks visible children top to bottom. Each child gets the full panel width and its own desired
 * height. Spacing is added only between visible children, never before the first or after the
 * last.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LanraVia.Controls;

/// <summary>
/// Vertical stack with fixed spacing between visible children.
/// </summary>
public class VStack : Panel
{
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(VStack),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size available)
    {
        double width = 0;
        double height = 0;
        int visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Unbounded height lets each child report its natural height while respecting the
            // panel width.
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            width = Math.Max(width, child.DesiredSize.Width);
            height += child.DesiredSize.Height;
            visible++;
        }
        // Gaps count only between visible children: 3 children at Spacing 4 add 8.
        return new Size(width, height + Math.Max(0, visible - 1) * Spacing);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        bool first = true;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // The first flag keeps a gap from appearing above the first visible child.
            if (!first) y += Spacing;
            first = false;
            // Children are stretched to the panel's final width, not their desired width.
            child.Arrange(new Rect(0, y, final.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
        }
        return final;
    }
}
