/*
 * Builds a three-column header row: an optional icon badge on the left, a title over an optional
 * wrapping subtitle in the stretching middle, and a trailing content slot on the right. Every
 * dependency property shares one change callback, Update, which rewrites all parts from the
 * current values, so properties can be set in any order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanraVia.Infrastructure;

namespace LanraVia.Controls;

// BlockHeader - the icon + title + caption + trailing strip at the top of each console Block.
[System.Windows.Markup.ContentProperty(nameof(Trailing))]
public class BlockHeader : Grid
{
    /// <summary>
    /// No Grid.SetColumn call is made for the badge, so it sits in column 0; that Auto column
    /// shrinks to nothing when Update collapses the badge.
    /// </summary>
    private readonly IconBadge badge = new() { Size = 24, Margin = new Thickness(0, 0, 12, 0) };
    private readonly TextBlock title = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock subtitle = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
    private readonly ContentPresenter trailing = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

    /// <summary>
    /// Each callback reruns all of Update rather than only its own child, so the badge and subtitle
    /// visibility rules are reapplied on every change.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(BlockHeader), new PropertyMetadata("", (item, _) => ((BlockHeader)item).Update()));
    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(BlockHeader), new PropertyMetadata(null, (item, _) => ((BlockHeader)item).Update()));
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(BlockHeader), new PropertyMetadata(null, (item, _) => ((BlockHeader)item).Update()));
    public static readonly DependencyProperty TintProperty = DependencyProperty.Register(nameof(Tint), typeof(Color), typeof(BlockHeader), new PropertyMetadata(Tints.Blue, (item, _) => ((BlockHeader)item).Update()));
    public static readonly DependencyProperty TrailingProperty = DependencyProperty.Register(nameof(Trailing), typeof(object), typeof(BlockHeader), new PropertyMetadata(null, (item, _) => ((BlockHeader)item).Update()));

    public BlockHeader()
    {
        // Column 1 takes the leftover width, which lets the title trim with an ellipsis and the
        // subtitle wrap, while columns 0 and 2 size to the badge and trailing content.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, subtitle } };
        Grid.SetColumn(stack, 1);
        Grid.SetColumn(trailing, 2);
        Children.Add(badge);
        Children.Add(stack);
        Children.Add(trailing);

        // Change callbacks do not fire for default values, so this call applies them: with Symbol
        // and Subtitle null, badge and subtitle start collapsed.
        Update();
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Subtitle { get => (string?)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    // Glyph drawn in the MDL2 icon font.
    public string? Symbol { get => (string?)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    // Icon badge tint. Default blue; pass a palette colour to override.
    public Color Tint { get => (Color)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    /// <summary>
    /// Trailing is the ContentProperty, so content written between the tags in XAML lands in the
    /// right-hand presenter.
    /// </summary>
    public object? Trailing { get => GetValue(TrailingProperty); set => SetValue(TrailingProperty, value); }

    private void Update()
    {
        // Null and empty Symbol both hide the badge; the badge itself is handed an empty string
        // instead of null.
        badge.Visibility = string.IsNullOrEmpty(Symbol) ? Visibility.Collapsed : Visibility.Visible;
        badge.Symbol = Symbol ?? "";
        badge.Tint = Tint;
        title.Text = Title;
        subtitle.Text = Subtitle ?? "";
        subtitle.Visibility = string.IsNullOrEmpty(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
        trailing.Content = Trailing;
    }
}
