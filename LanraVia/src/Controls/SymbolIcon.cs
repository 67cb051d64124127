/*
 * Icon and tag elements built on a text-based SymbolIcon. SymbolIcon turns its Symbol name into
 * text and a font family through Icons.For. IconBadge and CategoryBadge each host one SymbolIcon,
 * and any change to Symbol, Tint or Size runs a single Update that recomputes the badge size,
 * corner radius, background and child font size. CategoryBadge also reruns Update on Theme.Changed
 * while loaded, because its background alpha depends on the theme. PlanTag shows a lock icon and
 * an edition name, and takes its colours from dynamic resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanraVia.Infrastructure;

namespace LanraVia.Controls;

/// <summary>Draws a <see cref="Glyph"/> from the platform's symbol font, colourable like any text foreground.</summary>
public class SymbolIcon : TextBlock
{
    /// <summary>
    /// Changing Symbol reruns Update, which replaces the text and the font together.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(SymbolIcon), new(
            string.Empty,
            static (item, _) => ((SymbolIcon)item).Update()));

    public SymbolIcon()
    {
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // Pin the line box.
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // Property callbacks do not fire for the default empty value, so the constructor resolves
        // it once itself.
        Update();
    }

    public string? Symbol
    {
        get => (string?)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void Update()
    {
        var glyph = Icons.For(Symbol);
        Text = glyph.Text;
        FontFamily = glyph.Font;
    }
}

/// <summary>An icon on a tinted rounded square.</summary>
public class IconBadge : Border
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(IconBadge), new(
            string.Empty,
            static (item, _) => ((IconBadge)item).Update()));
    /// <summary>
    /// Tint is a Color here, and each Update wraps it in a new frozen brush.
    /// </summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(IconBadge), new(
            Tints.Blue,
            static (item, _) => ((IconBadge)item).Update()));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(IconBadge), new(
            22d,
            static (item, _) => ((IconBadge)item).Update()));

    /// <summary>
    /// The glyph stays white, and only the badge background takes the tint.
    /// </summary>
    private readonly SymbolIcon icon = new() { Foreground = Brushes.White };

    public IconBadge()
    {
        Child = icon;
        Update();
    }

    public string? Symbol { get => (string?)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    private void Update()
    {
        // Example: Size 22 gives corner radius Round(5.5) = 6 and font size Round(12.1) = 12.
        Width = Height = Size;
        CornerRadius = new CornerRadius(Math.Round(Size * 0.25));
        var background = new SolidColorBrush(Tint);
        background.Freeze();
        Background = background;
        icon.Symbol = Symbol;
        icon.FontSize = Math.Round(Size * 0.55);
    }
}

/// <summary>A category on its native background: a symbol in the tint colour over the same
/// colour at low opacity.</summary>
public class CategoryBadge : Border
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(CategoryBadge), new(
            string.Empty,
            static (item, _) => ((CategoryBadge)item).Update()));
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.Register(nameof(Tint), typeof(Brush), typeof(CategoryBadge), new(
            Brushes.Gray,
            static (item, _) => ((CategoryBadge)item).Update()));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(CategoryBadge), new(
            24d,
            static (item, _) => ((CategoryBadge)item).Update()));

    private readonly SymbolIcon icon = new();

    public CategoryBadge()
    {
        Child = icon;
        Update();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from holding
        // an unloaded badge. The Update on load picks up any theme change made while the badge was
        // detached.
        Loaded += (_, _) => { Theme.Changed += Theme_Changed; Update(); };
        Unloaded += (_, _) => Theme.Changed -= Theme_Changed;
    }

    private void Theme_Changed(object? sender, EventArgs e) => Update();

    public string? Symbol { get => (string?)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public Brush? Tint { get => (Brush?)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    private void Update()
    {
        Width = Height = Size;
        // A radius of half the size makes the badge a circle.
        CornerRadius = new CornerRadius(Size / 2);
        // A tint that is not a SolidColorBrush cannot be read as a colour, so it gives a gray
        // background but still colours the glyph.
        var tint = (Tint as SolidColorBrush)?.Color ?? Colors.Gray;
        // Alpha 51/255 (20%) for dark themes and 31/255 (about 12%) for light themes, keeping the
        // tint's RGB.
        Background = new SolidColorBrush(Color.FromArgb(Theme.IsDark ? (byte)51 : (byte)31, tint.R, tint.G, tint.B));
        icon.Foreground = Tint;
        icon.Symbol = Symbol;
        // Size 24 gives a 12-point glyph; unlike IconBadge, this value is not rounded.
        icon.FontSize = Size * 0.5;
    }
}

/// <summary>A small locked tag naming the edition that unlocks a feature.</summary>
public class PlanTag : Border
{
    public static readonly DependencyProperty EditionProperty =
        DependencyProperty.Register(nameof(Edition), typeof(Core.Edition), typeof(PlanTag), new(
            Core.Edition.Pro,
            static (item, _) => ((PlanTag)item).Update()));

    private readonly TextBlock title = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    public PlanTag()
    {
        CornerRadius = new CornerRadius(9);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(7, 1, 8, 2);
        VerticalAlignment = VerticalAlignment.Center;
        // Resource references keep these colours in step with theme swaps without needing an
        // Update.
        SetResourceReference(BackgroundProperty, "SubtleFillBrush");
        SetResourceReference(BorderBrushProperty, "ControlStrokeBrush");

        var icon = new SymbolIcon { Symbol = "lock.fill", FontSize = 9, Margin = new Thickness(0, 1, 4, 0) };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, title } };
        Update();
    }

    public Core.Edition Edition { get => (Core.Edition)GetValue(EditionProperty); set => SetValue(EditionProperty, value); }

    private void Update()
    {
        title.Text = Core.Editions.DisplayName(Edition);
        // Core.L.F formats the tooltip with the edition's display name in place of %@.
        ToolTip = Core.L.F("Si sblocca con il piano %@", Core.Editions.DisplayName(Edition));
    }
}
