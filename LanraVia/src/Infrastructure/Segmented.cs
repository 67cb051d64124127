using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LanraVia.Infrastructure;

/// <summary>A pill-shaped selector with one item per option. Selection changes are pushed
/// back to the caller through the callback.</summary>
public sealed class Segmented<T> : Border
{
    private readonly List<(T Value, ToggleButton Button)> buttons = [];
    private T selected;

    public Segmented(IEnumerable<(T Value, string Title)> items, T selected, Action<T> changed)
    {
        this.selected = selected;
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(2);
        HorizontalAlignment = HorizontalAlignment.Left;
        SetResourceReference(BorderBrushProperty, "ControlStrokeBrush");
        SetResourceReference(BackgroundProperty, "TrackBrush");

        var panel = new UniformGrid { Rows = 1 };
        foreach (var (value, title) in items)
        {
            // Equals also handles a null option or selection, so a null value is a valid item.
            var button = new ToggleButton { Content = title, Style = UI.Style("SegmentItem"), IsChecked = Equals(value, selected) };
            // Clicking a ToggleButton flips its own IsChecked first, so clicking the already
            // selected item would uncheck it. Assigning Selected re-checks it and clears the
            // others before the caller is told.
            button.Click += (_, _) => { Selected = value; changed?.Invoke(value); };
            buttons.Add((value, button));
            panel.Children.Add(button);
        }
        Child = panel;
    }

    /// <summary>The chosen option; writing it moves the highlight without firing the callback.</summary>
    public T Selected
    {
        get => selected;
        set
        {
            selected = value;
            // Every button is recomputed, so a value matching no option leaves all items
            // unchecked.
            foreach (var (option, toggle) in buttons)
                toggle.IsChecked = Equals(option, value);
        }
    }
}
