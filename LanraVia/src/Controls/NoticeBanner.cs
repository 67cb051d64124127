/*
 * Draws a rounded, bordered strip holding an icon badge, a wrapping message and a right-hand
 * actions slot, and tints its background and border from Tint. All dependency properties funnel
 * into one Update that rewrites every child and rebuilds both brushes. While loaded, the banner
 * also listens to Theme.Changed, because the brush opacities depend on the current theme and would
 * go stale when it switches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanraVia.Infrastructure;

namespace LanraVia.Controls;

// NoticeBanner - an inline status strip: icon, message and optional actions.
[System.Windows.Markup.ContentProperty(nameof(Actions))]
public class NoticeBanner : Border
{
    private readonly IconBadge badge = new() { Size = 24, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentPresenter actions = new() { VerticalAlignment = VerticalAlignment.Center };

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(NoticeBanner), new PropertyMetadata("", (item, _) => ((NoticeBanner)item).Update()));
    public static readonly DependencyProperty TintProperty = DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(NoticeBanner), new PropertyMetadata(Tints.Blue, (item, _) => ((NoticeBanner)item).Update()));
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(nameof(Message), typeof(string), typeof(NoticeBanner), new PropertyMetadata("", (item, _) => ((NoticeBanner)item).Update()));
    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(nameof(Actions), typeof(object), typeof(NoticeBanner), new PropertyMetadata(null, (item, _) => ((NoticeBanner)item).Update()));

    public NoticeBanner()
    {
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(14, 10, 12, 10);
        MinHeight = 48;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The side margins space the message 12 from the badge and from the actions.
        message.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(message, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(badge);
        grid.Children.Add(message);
        grid.Children.Add(actions);
        Child = grid;

        // Applies the defaults, since change callbacks do not fire for default values.
        Update();
        // Subscribing only while loaded keeps the static Theme.Changed event from holding a banner
        // that has left the tree; the Update here picks up any theme change missed while unloaded.
        Loaded += (_, _) => { Theme.Changed += Theme_Changed; Update(); };
        Unloaded += (_, _) => Theme.Changed -= Theme_Changed;
    }

    private void Theme_Changed(object? sender, System.EventArgs e) => Update();

    // Glyph drawn in the MDL2 icon font.
    public string Symbol { get => (string)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    // Icon and tinted background colour. Default blue; pass a palette colour to override.
    public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }

    private void Update()
    {
        // Symbol is not checked, so unlike the header control the badge stays visible even with
        // the default empty glyph.
        badge.Symbol = Symbol;
        badge.Tint = Tint;
        message.Text = Message;
        actions.Content = Actions;

        // Four cases pick the background alpha: IsDark with Dark or SolarizedDark gives 20, IsDark
        // with any other theme 36, not IsDark with one of those two 15, otherwise 20. Out of 255,
        // 20 is about 8% opacity and 36 about 14%. The border uses 64 (about 25%) when IsDark,
        // else 51 (20%).
        var dark = Theme.Current is AppTheme.SolarizedDark or AppTheme.Dark;
        var alpha = Theme.IsDark ? (dark ? (byte)20 : (byte)36) : (dark ? (byte)15 : (byte)20);
        // Background derived from the tint colour at low opacity.
        Background = new SolidColorBrush(Color.FromArgb(alpha, Tint.R, Tint.G, Tint.B));
        // Border derived from the tint at moderate opacity.
        BorderBrush = new SolidColorBrush(Color.FromArgb(Theme.IsDark ? (byte)64 : (byte)51, Tint.R, Tint.G, Tint.B));
    }
}
