/*
 * Lets a TextBox show hint text while empty through an attached Text property. Setting the
 * property hooks the box's Loaded, TextChanged and IsVisibleChanged events; Loaded places one
 * PromptAdorner over the box, and the other two invalidate it so its OnRender runs again. OnRender
 * draws the hint afresh each time in the box's font and the secondary text brush, and draws
 * nothing while the box is hidden or holds text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanraVia.Infrastructure;

namespace LanraVia.Controls;

// Placeholder is an attached property that draws a hint inside an empty TextBox.
public static partial class Placeholder
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Placeholder), new PropertyMetadata(null, OnTextChanged));

    public static string? GetText(DependencyObject element) => (string?)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Other elements accept the value but never show a hint.
        if (element is not TextBox box) return;

        // Removing before adding keeps one handler per event however often Text is set.
        box.Loaded -= Attach;
        box.Loaded += Attach;
        // Loaded has already fired for a loaded box and will not fire again, so attach now.
        if (box.IsLoaded) Attach(box, new RoutedEventArgs());
        // An adorner already attached draws the new text only once it is redrawn.
        Refresh(box, System.EventArgs.Empty);

        box.TextChanged -= Refresh;
        box.TextChanged += Refresh;
        box.IsVisibleChanged -= RefreshVisible;
        box.IsVisibleChanged += RefreshVisible;
    }

    private static void Attach(object sender, RoutedEventArgs e)
    {
        var box = (TextBox)sender;
        var layer = AdornerLayer.GetAdornerLayer(box);
        // With no adorner layer above the box yet, this returns and leaves a later Loaded to
        // retry.
        if (layer == null) return;
        // Skips boxes that already carry a prompt, so repeated Loaded events or Text changes never
        // stack two hints.
        if (layer.GetAdorners(box)?.OfType<PromptAdorner>().Any() == true) return;
        layer.Add(new PromptAdorner(box));
    }

    /// <summary>
    /// Adapts the IsVisibleChanged handler signature to Refresh.
    /// </summary>
    private static void RefreshVisible(object sender, DependencyPropertyChangedEventArgs e) => Refresh(sender, System.EventArgs.Empty);

    private static void Refresh(object sender, System.EventArgs e)
    {
        var box = (TextBox)sender;
        // Falls back to an empty sequence when the layer or its adorners are missing, so events
        // before Attach do nothing.
        var adorners = AdornerLayer.GetAdornerLayer(box)?.GetAdorners(box)?.OfType<PromptAdorner>() ?? System.Array.Empty<PromptAdorner>();
        foreach (var adorner in adorners) adorner.InvalidateVisual();
    }

    private sealed partial class PromptAdorner : Adorner
    {
        private readonly TextBox box;

        public PromptAdorner(TextBox box) : base(box)
        {
            this.box = box;
            // The prompt only draws; clicks go through to the box.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext context)
        {
            if (!box.IsVisible || box.Text.Length > 0) return;
            var placeholder = GetText(box);
            if (placeholder is not { Length: > 0 }) return;

            // Width is the box minus its padding and 8 more, clamped to 1: width 10 with padding 4
            // and 4 gives -6, which becomes 1. One line with an ellipsis keeps the hint inside the
            // box.
            var text = new FormattedText(placeholder, System.Globalization.CultureInfo.CurrentUICulture, box.FlowDirection, new Typeface(box.FontFamily, box.FontStyle, FontWeights.Normal, box.FontStretch), box.FontSize, Theme.Brush("SecondaryTextBrush"), VisualTreeHelper.GetDpi(box).PixelsPerDip)
            {
                MaxTextWidth = System.Math.Max(1, box.ActualWidth - box.Padding.Left - box.Padding.Right - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // Right alignment ends the hint 3 inside the right padding and border; every other
            // alignment starts it 3 in from the left. Vertically it is centred on the box's full
            // height.
            var x = box.TextAlignment == TextAlignment.Right
                ? box.ActualWidth - box.Padding.Right - box.BorderThickness.Right - 3 - text.Width
                : box.Padding.Left + box.BorderThickness.Left + 3;
            context.DrawText(text, new Point(x, (box.ActualHeight - text.Height) / 2));
        }
    }
}
