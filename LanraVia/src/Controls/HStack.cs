/*
 * Lays out visible children left to right, one Spacing gap between each pair. Children without
 * Fill are measured with unbounded width and keep their natural width; Fill children split
 * whatever width is left equally. Measure and arrange work out the fixed width by the same rule
 * (non-fill desired widths plus the gaps), so the arranged share matches the measured one.
 * Collapsed children are skipped everywhere, including the gap count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanraVia.Controls;

/// <summary>
/// Horizontal stack with attached HStack.Fill property: any child with Fill=true shares the
/// leftover width equally; non-fill children get their desired width up front. Children are
/// vertically centered unless AlignTop is set.
/// </summary>
public class HStack : Panel
{
    /// <summary>
    /// Gap in device-independent units between adjacent visible children, 8 by default; changing it
    /// triggers a new measure.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(HStack),
            new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Attached to children; AffectsParentMeasure makes toggling Fill on a child re-measure this
    /// HStack.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.RegisterAttached("Fill", typeof(bool), typeof(HStack),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// Only moves children vertically, so a change needs a new arrange but no new measure.
    /// </summary>
    public static readonly DependencyProperty AlignTopProperty =
        DependencyProperty.Register(nameof(AlignTop), typeof(bool), typeof(HStack),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    public bool AlignTop
    {
        get => (bool)GetValue(AlignTopProperty);
        set => SetValue(AlignTopProperty, value);
    }

    public static bool GetFill(UIElement element) => (bool)element.GetValue(FillProperty);
    public static void SetFill(UIElement element, bool value) => element.SetValue(FillProperty, value);

    /// <summary>
    /// Only Collapsed children are excluded; Hidden children still take space and gaps.
    /// </summary>
    private IEnumerable<UIElement> Visible => InternalChildren.Cast<UIElement>()
        .Where(child => child.Visibility != Visibility.Collapsed);

    protected override Size MeasureOverride(Size available)
    {
        var visible = Visible.ToList();
        // Gaps count only between visible children: 3 children at Spacing 8 give 16; Max(0, …)
        // keeps an empty panel at 0 rather than -8.
        double fixedWidth = Math.Max(0, visible.Count - 1) * Spacing;
        double height = 0;
        foreach (var child in visible.Where(child => !GetFill(child)))
        {
            // Unbounded width lets non-fill children report their natural width.
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            fixedWidth += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        var fillChildren = visible.Where(GetFill).ToList();
        // Leftover width is split among Fill children: available 300, fixed 116, 2 fill children
        // give 92 each. Max(1, …) avoids dividing by zero when there are none, and an unbounded
        // panel measures Fill children unbounded too.
        double share = double.IsInfinity(available.Width)
            ? double.PositiveInfinity
            : Math.Max(0, available.Width - fixedWidth) / Math.Max(1, fillChildren.Count);
        foreach (var child in fillChildren)
        {
            child.Measure(new Size(share, available.Height));
            // When unbounded, Fill children add their natural width so the panel reports the full
            // content width.
            if (double.IsInfinity(share)) fixedWidth += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        // With Fill children and a finite width the panel claims all offered width; otherwise it
        // asks for its content width.
        double width = fillChildren.Count > 0 && !double.IsInfinity(available.Width)
            ? available.Width
            : fixedWidth;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var visible = Visible.ToList();
        // Uses DesiredSize from the last measure pass, so arrange depends on measure having run
        // first.
        double fixedWidth = visible.Where(child => !GetFill(child))
            .Sum(child => child.DesiredSize.Width)
            + Math.Max(0, visible.Count - 1) * Spacing;
        int fillCount = visible.Count(GetFill);
        // The share is recomputed from the final width, which may differ from the measured one:
        // final 400, fixed 116, 2 fill children give 142 each.
        double share = Math.Max(0, final.Width - fixedWidth) / Math.Max(1, fillCount);
        double x = 0;
        foreach (var child in visible)
        {
            double width = GetFill(child) ? share : child.DesiredSize.Width;
            double height = Math.Min(child.DesiredSize.Height, final.Height);
            // Height is capped at the slot height, then centered: slot 40, child 20 gives y = 10.
            double y = AlignTop ? 0 : (final.Height - height) / 2;
            child.Arrange(new Rect(x, y, width, height));
            x += width + Spacing;
        }
        return final;
    }
}
