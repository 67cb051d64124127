/*
 * Builds WPF elements in code-behind through static factories and fluent extension methods that
 * return the element they receive, so calls can be chained while a view is composed. Styles are
 * fetched by key from application resources. Brush arguments given as strings are resource keys
 * bound with SetResourceReference, so they stay linked to the resource, while Brush arguments are
 * assigned once. Focus survives a rebuild when a caller reads FocusedKey before replacing a view
 * and passes that key to RestoreFocus afterwards. Pickers keep each option's value in
 * ComboBoxItem.Tag and report user changes through optional callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Views;

namespace LanraVia.Infrastructure;

// Factories for building views in code-behind.
public static class UI
{
    // Attached property used to restore keyboard focus to the same field after a
    // view is rebuilt.
    public static readonly DependencyProperty FocusKeyProperty =
        DependencyProperty.RegisterAttached("FocusKey", typeof(string), typeof(UI));

    /// <summary>
    /// Tags the element with a focus key and returns it for chaining. Keys should be unique under a
    /// root, because Find returns the first match only.
    /// </summary>
    public static T FocusKey<T>(this T element, string key) where T : DependencyObject
    {
        element.SetValue(FocusKeyProperty, key);
        return element;
    }

    // The FocusKey of the focused element, or null when focus is outside `root`.
    public static string? FocusedKey(DependencyObject root)
    {
        // Walks up the visual tree from the keyboard-focused element, checking the element itself
        // first, so the nearest keyed ancestor wins. A non-Visual element is checked but has no
        // next step, which ends the walk.
        for (DependencyObject? cursor = Keyboard.FocusedElement as DependencyObject; cursor != null; cursor = cursor is Visual ? VisualTreeHelper.GetParent(cursor) : null)
        {
            if (cursor.GetValue(FocusKeyProperty) is string key)
            {
                // The first key found decides the result. If that element is outside root, null is
                // returned and higher ancestors are not searched.
                return IsDescendant(cursor, root) ? key : null;
            }

            if (cursor is not Visual) break;
        }

        return null;
    }

    /// <summary>
    /// Follows visual parents up from element. It is also true when element is root itself.
    /// </summary>
    private static bool IsDescendant(DependencyObject element, DependencyObject root)
    {
        for (DependencyObject? cursor = element; cursor != null; cursor = cursor is Visual ? VisualTreeHelper.GetParent(cursor) : null)
        {
            if (cursor == root) return true;
        }

        return false;
    }

    /// <summary>
    /// A null key or a key that matches nothing leaves focus unchanged. The match must be a
    /// UIElement to receive focus. TextBox content is selected so that typing replaces it.
    /// </summary>
    public static void RestoreFocus(DependencyObject root, string? key)
    {
        if (key == null || Find(root, key) is not UIElement element) return;
        element.Focus();
        if (element is TextBox box) box.SelectAll();
    }

    /// <summary>
    /// Depth-first, pre-order search that checks root before its children and returns the first
    /// match. Children of a non-Visual node are not searched.
    /// </summary>
    private static DependencyObject? Find(DependencyObject root, string key)
    {
        if (root.GetValue(FocusKeyProperty) as string == key) return root;
        int count = root is Visual ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (int i = 0; i < count; i++)
        {
            var child = Find(VisualTreeHelper.GetChild(root, i), key);
            if (child != null) return child;
        }

        return null;
    }

    // Looks a style up by key, searching the application resource tree.
    public static Style Style(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>
    /// With no size given, the text is 14 points. Text that does not wrap is trimmed with an
    /// ellipsis, and wrapping turns trimming off.
    /// </summary>
    public static TextBlock Text(string text, double? size = null, bool bold = false, bool wrap = false) => new()
    {
        Text = text,
        FontSize = size ?? 14,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Each of these typographic helpers resolves its style by key through Style. FindResource
    /// throws when the key is missing.
    /// </summary>
    public static TextBlock Title(string text) => new() { Text = text, Style = Style("TitleText") };
    public static TextBlock Headline(string text) => new() { Text = text, Style = Style("HeadlineText"), VerticalAlignment = VerticalAlignment.Center };
    public static TextBlock Secondary(string text, double size = 14) => new() { Text = text, Style = Style("SecondaryText"), FontSize = size, VerticalAlignment = VerticalAlignment.Center };
    public static TextBlock Caption(string text) => new() { Text = text, Style = Style("CaptionText"), VerticalAlignment = VerticalAlignment.Center };
    public static TextBlock Error(string text) => new() { Text = text, Style = Style("ErrorText") };

    /// <summary>
    /// brush is a resource key rather than a Brush. When it is null, the foreground comes from the
    /// AmountText style.
    /// </summary>
    public static TextBlock Amount(string text, string? brush = null, double size = 14, bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            Style = Style("AmountText"),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        if (brush != null) block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// key names a brush resource. The reference stays live, so the foreground follows any later
    /// change to that resource.
    /// </summary>
    public static T Colored<T>(this T element, string key) where T : FrameworkElement
    {
        element.SetResourceReference(element is Control ? Control.ForegroundProperty : TextBlock.ForegroundProperty, key);
        return element;
    }

    /// <summary>
    /// Assigns a fixed Brush with no resource link. This overload is limited to TextBlock.
    /// </summary>
    public static T Colored<T>(this T element, Brush brush) where T : TextBlock
    {
        element.Foreground = brush;
        return element;
    }

    /// <summary>
    /// String brush means a resource key, bound by reference. When it is null, the icon keeps its
    /// inherited or styled foreground.
    /// </summary>
    public static SymbolIcon Icon(string symbol, double size = 14, string? brush = null)
    {
        var icon = new SymbolIcon { Symbol = symbol, FontSize = size };
        if (brush != null) icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return icon;
    }

    /// <summary>
    /// Brush overload: the given brush is assigned directly instead of being referenced by key.
    /// </summary>
    public static SymbolIcon Icon(string symbol, double size, Brush brush) => new()
    {
        Symbol = symbol,
        FontSize = size,
        Foreground = brush,
    };

    // An icon followed by a label, for buttons and badges.
    public static HStack Label(string symbol, string text, double size = 14, string? brush = null)
    {
        // The icon is one point smaller than the text. For size 14, the icon is 13 and the text
        // 14, with 7 units between them.
        var row = HStack(7, Icon(symbol, size - 1, brush), Text(text, size));
        // Children[1] is the text, since both children are non-null and HStack keeps them in
        // order. Coloring it matches the icon's brush.
        if (brush != null) ((TextBlock)row.Children[1]).Colored(brush);
        return row;
    }

    // ------------------------------------------------------------------ //
    // Buttons
    // ------------------------------------------------------------------ //

    public static Button Button(string text, Action action, string style = "DialogButton", string? symbol = null)
    {
        // Without a symbol the content is the plain string. With one, it is a row of a 12-point
        // icon and the text.
        var button = new Button
        {
            Style = Style(style),
            Content = symbol == null
                ? text
                : HStack(6, Icon(symbol, 12), new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }),
        };
        // The automation name is set from text because the content may be a panel rather than a
        // string.
        AutomationName(button, text);
        // The action runs on every Click and receives no event data.
        button.Click += (_, _) => action();
        return button;
    }

    public static Button Primary(string text, Action action, string? symbol = null) => Button(text, action, "PrimaryButton", symbol);
    public static Button Link(string text, Action action) => Button(text, action, "LinkButton");
    public static Button Subtle(string text, Action action, string? symbol = null) => Button(text, action, "SubtleButton", symbol);

    /// <summary>
    /// An icon-only button has no visible text, so the tooltip also serves as its automation name.
    /// The 28×28 minimum keeps small icons clickable.
    /// </summary>
    public static Button IconButton(string symbol, string tooltip, Action action, double size = 13, string? brush = null)
    {
        var button = new Button
        {
            Style = Style("SubtleButton"),
            Content = Icon(symbol, size, brush),
            ToolTip = tooltip,
            Padding = new Thickness(6, 4, 6, 4),
            MinWidth = 28,
            MinHeight = 28,
        };
        AutomationName(button, tooltip);
        button.Click += (_, _) => action();
        return button;
    }

    // --- Menus -------------------------------------------------------- //
    //
    // A button whose click opens a ContextMenu.

    public static Button MenuButton(object content, Func<ContextMenu> menu, string style = "DialogButton", string? tooltip = null)
    {
        var button = new Button { Style = Style(style), Content = content, ToolTip = tooltip };
        // The menu factory is invoked on each click, so a new ContextMenu is built every time. It
        // is passed with the button to Dialogs.Open.
        button.Click += (_, _) => Dialogs.Open(menu(), button);
        return button;
    }

    public static void AutomationName(DependencyObject element, string name)
    {
        AutomationProperties.SetName(element, name);
    }

    // ------------------------------------------------------------------ //
    // Layout
    // ------------------------------------------------------------------ //

    public static VStack VStack(double spacing, params UIElement?[] children)
    {
        // Null children are skipped, so callers can pass optional elements inline. Empty relies on
        // this for its action.
        var stack = new VStack { Spacing = spacing };
        foreach (var child in children)
        {
            if (child != null) stack.Children.Add(child);
        }

        return stack;
    }

    /// <summary>
    /// Same null-skipping as VStack, so child indexes count only the non-null children.
    /// </summary>
    public static HStack HStack(double spacing, params UIElement?[] children)
    {
        var stack = new HStack { Spacing = spacing };
        foreach (var child in children)
        {
            if (child != null) stack.Children.Add(child);
        }

        return stack;
    }

    // Expands an HStack child into the remaining width.
    public static T Fill<T>(this T element) where T : UIElement
    {
        // Sets the HStack Fill flag on the element. This only has an effect when the element is a
        // child of an HStack.
        LanraVia.Controls.HStack.SetFill(element, true);
        return element;
    }

    // Pushes following row children to the far side.
    public static Border Spacer() => new Border().Fill();

    /// <summary>
    /// Replaces the whole margin. Sides that are not given become 0 instead of keeping their old
    /// values.
    /// </summary>
    public static T WithMargin<T>(this T element, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    /// <summary>
    /// Replaces the margin with the same value on all four sides.
    /// </summary>
    public static T WithMargin<T>(this T element, double all) where T : FrameworkElement
    {
        element.Margin = new Thickness(all);
        return element;
    }

    public static T Tip<T>(this T element, string tooltip) where T : FrameworkElement
    {
        element.ToolTip = tooltip;
        return element;
    }

    // Caps the width and aligns the element to the left.
    public static T WithMaxWidth<T>(this T element, double width) where T : FrameworkElement
    {
        // Alignment is forced to Left, overwriting any alignment set earlier. A later FormRow
        // leaves it alone because it is no longer Stretch.
        element.MaxWidth = width;
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    public static T WithWidth<T>(this T element, double width) where T : FrameworkElement
    {
        element.Width = width;
        return element;
    }

    /// <summary>
    /// Uses Collapsed, so a hidden element takes no layout space. Passing false makes it visible
    /// again.
    /// </summary>
    public static T Hidden<T>(this T element, bool hidden = true) where T : UIElement
    {
        element.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        return element;
    }

    // ------------------------------------------------------------------ //
    // Surfaces
    // ------------------------------------------------------------------ //

    public static Card Card(UIElement content, double padding = 16) => new()
    {
        Child = content,
        Padding = new Thickness(padding),
    };

    public static Border Divider() => new() { Style = Style("Divider") };

    /// <summary>
    /// The scroller is not focusable, so it adds no tab stop of its own. Its content can still take
    /// focus.
    /// </summary>
    public static ScrollViewer Scroller(UIElement content) => new()
    {
        Style = Style("ScreenScroller"),
        Content = content,
        Focusable = false,
    };

    // A grid with consistent gutters for a fixed number of columns.
    public static UniformGrid Tiles(int columns, params UIElement[] children)
    {
        // UniformGrid derives rows from the child count. For example, 5 children in 3 columns give
        // 2 rows with one empty cell.
        var grid = new UniformGrid { Columns = columns };
        foreach (var child in children)
        {
            // Each FrameworkElement gets a right and bottom gutter of 12, replacing any margin it
            // had. The last column and row keep their gutters too.
            if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 12, 12);
            grid.Children.Add(child);
        }

        return grid;
    }

    // Icon, title and a short explanation; centered in its parent.
    public static FrameworkElement Empty(string symbol, string title, string message, UIElement? action = null)
    {
        // A null action is dropped by VStack. The icon's extra 8-unit bottom margin adds to the
        // 8-unit spacing, leaving 16 units above the title.
        var panel = VStack(
            8,
            Icon(symbol, 40, "SecondaryTextBrush").WithMargin(0, 0, 0, 8),
            new TextBlock
            {
                Text = title,
                Style = Style("SubtitleText"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            },
            new TextBlock
            {
                Text = message,
                Style = Style("SecondaryText"),
                TextAlignment = TextAlignment.Center,
                MaxWidth = 420,
            },
            action);

        // The action is centered and its margin is replaced with 8 units on top.
        if (action is FrameworkElement actionElement)
        {
            actionElement.HorizontalAlignment = HorizontalAlignment.Center;
            actionElement.Margin = new Thickness(0, 8, 0, 0);
        }

        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.Margin = new Thickness(24, 40, 24, 40);
        return panel;
    }

    // ------------------------------------------------------------------ //
    // Fields
    // ------------------------------------------------------------------ //

    // A standalone TextBox with the app's chrome and an optional placeholder.
    public static TextBox Field(string text = "", string? prompt = null, double? width = null, bool alignRight = false)
    {
        var box = new TextBox { Text = text, VerticalAlignment = VerticalAlignment.Center, TextAlignment = alignRight ? TextAlignment.Right : TextAlignment.Left };
        // Without a width, Width stays NaN, and FormRow then treats the box as stretching.
        if (width != null) box.Width = (double)width;

        if (prompt != null)
        {
            // The prompt serves both as placeholder text and as the automation name.
            Placeholder.SetText(box, prompt);
            AutomationName(box, prompt);
        }

        return box;
    }

    // Commits on Enter or when focus leaves, but only if the text changed.
    public static TextBox OnCommit(this TextBox box, Action<string> commit)
    {
        // last holds the text at attach time. Commit fires only when the text differs from the
        // last committed value. For example, "10" edited to "12" commits on Enter, and the
        // following focus loss finds "12" unchanged and does nothing.
        string last = box.Text;
        void Commit()
        {
            if (box.Text == last) return;
            last = box.Text;
            commit(box.Text);
        }

        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Commit();
            // Marking Enter handled stops later KeyDown handlers that do not ask for handled
            // events from seeing it.
            e.Handled = true;
        };
        // Leaving the field commits as well, so an edit is not lost when the user tabs or clicks
        // away.
        box.LostKeyboardFocus += (_, _) => Commit();
        return box;
    }

    public static T OnEnter<T>(this T element, Action action) where T : UIElement
    {
        // Runs on each Enter press with no change check, unlike OnCommit. It works on any
        // UIElement.
        element.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            action();
            e.Handled = true;
        };
        return element;
    }

    public static ComboBox Picker<T>(IEnumerable<(T Value, string Label)> items, T selected, Action<T>? changed = null, double? width = null)
    {
        var box = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        if (width != null) box.Width = (double)width;

        foreach (var (value, label) in items)
        {
            // The value rides in Tag and the label is the visible content. Object.Equals below
            // compares boxed values, so value types match by value.
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }

        // Falls back to the first item when selected is not found. With no items, nothing is
        // selected. The handler is attached after this assignment, so the initial selection does
        // not call changed.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, selected))
            ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();

        if (changed != null)
        {
            box.SelectionChanged += (_, _) =>
            {
                // The type pattern does not match a null Tag, so an option whose value is null
                // never reaches changed.
                if (box.SelectedItem is ComboBoxItem { Tag: T value })
                {
                    changed(value);
                }
            };
        }

        return box;
    }

    // The currently selected tag of a picker, defaulting when nothing is selected.
    public static T Selected<T>(this ComboBox box) => box.SelectedItem is ComboBoxItem { Tag: T value } ? value : default!;

    public static ComboBox CategoryPicker(IEnumerable<TransactionCategory> categories, string? selected, Action<string>? changed = null)
    {
        var box = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        foreach (var category in categories)
        {
            // Each item shows an icon-and-name row and carries the category Id in Tag.
            box.Items.Add(new ComboBoxItem { Content = Label(category.Symbol, category.Name), Tag = category.Id });
        }

        // Ids are compared as strings. An unmatched or null selected falls back to the first
        // category, and this happens before changed is attached.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == selected)
            ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();

        if (changed != null)
        {
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is ComboBoxItem { Tag: string id })
                {
                    changed(id);
                }
            };
        }

        return box;
    }

    public static ComboBox AccountPicker(IEnumerable<Account> accounts, string? selected, Action<string>? changed = null)
    {
        var box = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        foreach (var account in accounts)
        {
            // Same shape as CategoryPicker, with the account Id in Tag and its icon and name as
            // content.
            box.Items.Add(new ComboBoxItem { Content = Label(account.Symbol, account.Name), Tag = account.Id });
        }

        // Ids are compared as strings. An unmatched selected falls back to the first account, and
        // this happens before changed is attached.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == selected)
            ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();

        if (changed != null)
        {
            box.SelectionChanged += (_, _) =>
            {
                if (box.SelectedItem is ComboBoxItem { Tag: string id })
                {
                    changed(id);
                }
            };
        }

        return box;
    }

    public static Segmented<T> Segmented<T>(IEnumerable<(T Value, string Label)> items, T selected, Action<T>? changed = null)
        => new(items, selected, changed);

    public static DatePicker Date(DateTime? date, Action<DateTime>? changed = null)
    {
        // The Language is built from the IETF tag of L.Culture, so the short date format follows
        // that culture.
        var picker = new DatePicker
        {
            SelectedDate = date,
            VerticalAlignment = VerticalAlignment.Center,
            SelectedDateFormat = DatePickerFormat.Short,
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(L.Culture.IetfLanguageTag),
        };
        if (changed != null)
        {
            picker.SelectedDateChanged += (_, _) =>
            {
                // Only a chosen date is reported. Clearing the picker to null does not call
                // changed.
                if (picker.SelectedDate is DateTime value) changed(value);
            };
        }

        return picker;
    }

    public static CheckBox Check(string text, bool isChecked, Action<bool>? changed = null)
    {
        // IsChecked is set before the handlers are attached, so the initial state is not reported.
        // An indeterminate state raises neither Checked nor Unchecked.
        var box = new CheckBox { Content = text, IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center };
        if (changed != null)
        {
            box.Checked += (_, _) => changed(true);
            box.Unchecked += (_, _) => changed(false);
        }

        return box;
    }

    // A pill switch with its label to the left and, optionally, a caption under the
    // label.
    public static FrameworkElement Toggle(string text, bool isOn, Action<bool> changed, string? help = null)
    {
        // IsChecked is assigned before the handlers are attached, so building the switch does not
        // call changed.
        var toggle = new ToggleButton { IsChecked = isOn, VerticalAlignment = VerticalAlignment.Center, Style = Style("ToggleSwitch") };
        // The switch has no content, so its automation name comes from the label text.
        AutomationName(toggle, text);
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);

        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        // With help text, the label and a caption are stacked, and the whole stack becomes the
        // filling part of the row.
        UIElement textBlock = help == null ? label : VStack(2, label, Caption(help));

        // The text fills the remaining width, which pushes the switch to the right edge.
        return HStack(12, textBlock.Fill(), toggle);
    }

    // ------------------------------------------------------------------ //
    // Forms
    // ------------------------------------------------------------------ //
    //
    // A label column and a content column. Fixed-width controls go to the right
    // edge of their column; other controls that do not stretch get the left edge.

    public static Grid FormRow(string label, UIElement field, double labelWidth = 150)
    {
        var grid = new Grid();
        // A fixed label column followed by a star column that takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var caption = new TextBlock { Text = label, Style = Style("FieldLabel"), TextWrapping = TextWrapping.Wrap };
        grid.Children.Add(caption);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);

        // Only elements left at the default Stretch are realigned. An alignment set earlier, for
        // example by WithMaxWidth, is kept.
        if (field is FrameworkElement element && element.HorizontalAlignment == HorizontalAlignment.Stretch)
        {
            if (!double.IsNaN(element.Width))
            {
                // A set Width means a fixed-size control, so it is pinned to the right. For
                // example, Field(width: 120) ends at the right edge, while Field() keeps
                // stretching.
                element.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else if (element is not TextBox and not ComboBox and not DatePicker and not Panel)
            {
                // Other non-stretching content, such as a CheckBox or a Button, starts at the left
                // edge. Text boxes, combo boxes, date pickers and panels keep stretching.
                element.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }

        return grid;
    }

    // A flat progress track: a rail with a filled bar the width of the
    // fraction (0…1). Nothing else to update — it tracks its own width.
    // minimum keeps a tiny nonzero fraction visible instead of rendering nothing.
    public static FrameworkElement Progress(double fraction, Brush tint, double height = 6, Brush? background = null, double minimum = 0)
    {
        var track = new Grid { Height = height };
        // A corner radius of half the height gives the rail and bar rounded ends. At height 6 the
        // radius is 3.
        var rail = new Border { CornerRadius = new CornerRadius(height / 2) };
        // Without a background, the rail uses the SubtleFillBrush resource by reference.
        if (background == null) rail.SetResourceReference(Border.BackgroundProperty, "SubtleFillBrush");
        else rail.Background = background;
        var bar = new Border { CornerRadius = new CornerRadius(height / 2), Background = tint, HorizontalAlignment = HorizontalAlignment.Left };
        track.Children.Add(rail);
        // The bar is added after the rail, so it draws on top in the same grid cell.
        track.Children.Add(bar);
        // Bar width is the fraction of the track width, raised to `minimum` and capped at the
        // track width. For a 200-wide track, 0.25 gives 50. With a minimum of 6, a fraction of
        // 0.001 gives 6 instead of 0.2, while a fraction of 0 gives 0. A fraction of 1.3 is clamped
        // and gives 200. `fraction` is fixed when the bar is built; only the width is recomputed.
        track.SizeChanged += (_, _) => bar.Width = fraction > 0 ? Math.Min(track.ActualWidth, Math.Max(minimum, track.ActualWidth * Math.Clamp(fraction, 0, 1))) : 0;
        return track;
    }
}
