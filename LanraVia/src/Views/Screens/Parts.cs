using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

/// <summary>Shared building blocks the screens compose.</summary>
public static class Parts
{
    /// <summary>Every screen is laid out on this content width.</summary>
    public const double PageWidth = 1100;

    /// <summary>Leading label column width.</summary>
    public const double LabelWidth = 160;

    /// <summary>A transaction's amount: the original-currency amount as a caption when there is
    /// one, then the amount — plain for a transfer, signed and in the kind's colour otherwise.</summary>
    public static FrameworkElement Amount(Transaction transaction, double size = 14)
    {
        var stack = UI.HStack(6);
        // The caption appears only when both the currency and the original amount are present. One
        // without the other shows nothing.
        if (transaction.Currency is { } currency && transaction.OriginalAmount is { } original)
            stack.Children.Add(UI.Caption(Fmt.CurrencyIn(original, currency)));
        // A transfer has no sign and no kind colour. Any other transaction is signed and coloured
        // green for income or red for expense, using SignedAmount.
        if (transaction.IsTransfer)
            stack.Children.Add(UI.Amount(Fmt.Currency(transaction.Amount), size: size));
        else
            stack.Children.Add(UI.Amount(Fmt.CurrencySigned(transaction.SignedAmount),
                                         transaction.Kind == TransactionKind.Income ? "IncomeBrush" : "ExpenseBrush",
                                         size));
        // Aligned right, so amounts line up at the trailing edge of their column.
        stack.HorizontalAlignment = HorizontalAlignment.Right;
        return stack;
    }

    /// <summary>A category's symbol tile and name.</summary>
    public static HStack Category(TransactionCategory? category, double size = 22) =>
        UI.HStack(8,
                  new CategoryBadge
                  {
                      Symbol = category?.Symbol ?? "questionmark.circle",
                      Tint = category is null ? Brushes.Gray
                                              : Theme.KindBrush(category.Kind, category.Id == TransactionCategory.TransferId),
                      Size = size,
                  },
                  UI.Text(category?.Name ?? L.T("Senza categoria")));

    /// <summary>The theme resource a balance is shown in: income above zero, expense below, ordinary at zero.</summary>
    public static string BalanceBrush(decimal balance) =>
        balance > 0 ? "IncomeBrush" : balance < 0 ? "ExpenseBrush" : "TextBrush";

    // MARK: Alerts and headings

    /// <summary>One alert row: symbol, message, and its "Vedi" / "Ignora" actions.</summary>
    public static HStack AlertRow(LedgerViewModel model, SmartAlert alert)
    {
        // Any alert kind not listed, present or future, falls to the critical down-arrow symbol.
        var (symbol, tint) = alert.Kind switch
        {
            AlertKind.UnusualSpending => ("chart.line.uptrend.xyaxis", Theme.StatusWarning),
            AlertKind.PossibleDuplicate => ("doc.on.doc", Theme.StatusWarning),
            AlertKind.LowBalance => ("exclamationmark.triangle.fill", Theme.StatusCritical),
            _ => ("arrow.down.right.circle.fill", Theme.StatusCritical),
        };

        var row = UI.HStack(12,
                            UI.WithMargin(UI.Icon(symbol, 16, new SolidColorBrush(tint)), top: 2),
                            UI.Fill(UI.VStack(2, new TextBlock { Text = alert.Title, Style = UI.Style("BodyStrongText"), TextWrapping = TextWrapping.Wrap },
                                              UI.Secondary(alert.Message))));
        // "Vedi" appears only when the alert points at transactions, and it opens only the first
        // one. "Ignora" is always offered.
        if (alert.TransactionIds.Count > 0)
            row.Children.Add(UI.Button(L.T("Vedi"), () => model.StartEditing(alert.TransactionIds[0]), "DialogButton"));
        row.Children.Add(UI.Button(L.T("Ignora"), () => model.DismissAlert(alert.Id), "DialogButton"));
        // Aligned to the top, so the icon and buttons sit on the title line when the message
        // wraps. The icon's top margin of 2 lines it up with the text.
        row.AlignTop = true;
        return row;
    }

    /// <summary>A screen's content column: at most the page width, hugging the leading edge.</summary>
    public static VStack Page(params UIElement[] blocks)
    {
        // Wider windows leave the extra space on the trailing side rather than stretching the
        // content past 1100.
        var page = UI.VStack(20, blocks);
        page.MaxWidth = PageWidth;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        return page;
    }

    /// <summary>A section heading, its optional detail, and its actions on the trailing edge.</summary>
    public static HStack SectionHeader(string title, string? detail = null, params UIElement[] actions)
    {
        var text = new TextBlock
        {
            Style = UI.Style("SectionHeaderText"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Inlines.Add(new Run(title));
        if (!string.IsNullOrEmpty(detail))
        {
            // Three spaces separate the detail from the title. Normal weight overrides the header
            // style's weight for this run only.
            var run = new Run("   " + detail) { FontWeight = FontWeights.Normal };
            // Same here: the detail follows the theme's secondary colour.
            run.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextBrush");
            text.Inlines.Add(run);
        }

        // Only the title fills the free space, so the actions stay packed at the trailing edge.
        // The title trims with an ellipsis rather than pushing them out.
        return UI.HStack(8, new[] { UI.Fill(text) }.Concat(actions).ToArray());
    }

    /// <summary>A titled block (section header, page content, footer note) inside a screen.</summary>
    public static VStack Block(UIElement header, UIElement content, string? footer = null) =>
        UI.VStack(8, header, content, footer is null ? null : UI.WithMargin(UI.Caption(footer), 4, 0, 4, 0));

    /// <summary>The standard "add"/"new" button.</summary>
    public static Button AddButton(string title, Action action) =>
        UI.Button(title, action, "DialogButton", symbol: "plus");

    /// <summary>One numeric tile: a symbol badge, the trimmed one-line title and an optional trailing
    /// element, then the value (shrunk to fit) and an optional footer beneath.</summary>
    public static Card Tile(string label, string symbol, Color tint, string value, string valueBrush,
                            UIElement? footer = null, UIElement? trailing = null)
    {
        var title = new TextBlock
        {
            Text = label,
            Style = UI.Style("SecondaryText"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var number = new TextBlock { Text = value, Style = UI.Style("BigAmountText") };
        // A resource reference rather than a fixed brush, so the value recolours when the theme
        // resources change.
        number.SetResourceReference(TextBlock.ForegroundProperty, valueBrush);
        // With DownOnly, a long value shrinks to fit the tile width, while a short one keeps its
        // natural size instead of being enlarged.
        var scaledValue = new Viewbox { Child = number, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left };

        return UI.Card(
            UI.VStack(4,
                      UI.HStack(8, new IconBadge { Symbol = symbol, Tint = tint, Size = 20 },
                                UI.Fill(title),
                                trailing),
                      UI.WithMargin(scaledValue, top: 4),
                      footer),
            16);
    }

    /// <summary>The grid of tiles screens use; missing tiles are skipped.</summary>
    public static TileGrid Tiles(params UIElement[] tiles)
    {
        var grid = new TileGrid();
        // The parameter type does not allow nulls, but callers may still pass null for an absent
        // tile. Those nulls are dropped here, so the grid never holds an empty slot.
        foreach (var tile in tiles)
            if (tile is not null)
                grid.Children.Add(tile);
        return grid;
    }

    /// <summary>One chart inside a card under its header; the header's trailing slot holds the optional accessory.</summary>
    public static Card ChartCard(string title, string subtitle, string symbol, Color tint, UIElement content, UIElement? accessory = null) =>
        UI.Card(UI.VStack(16, new BlockHeader { Title = title, Subtitle = subtitle, Symbol = symbol, Tint = tint, Trailing = accessory }, content), 16);

    /// <summary>Rows separated by dividers.</summary>
    public static VStack Rows(IEnumerable<UIElement> rows, double spacing = 8)
    {
        var stack = new VStack();
        foreach (var row in rows)
        {
            // A divider goes only between rows, never before the first. No rows gives an empty
            // stack, and one row gives no divider.
            if (stack.Children.Count > 0)
                stack.Children.Add(UI.WithMargin(UI.Divider(), 0, spacing, 0, spacing));
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>A rows-with-dividers container in a card of its own; each row is at least 32 high.</summary>
    public static Card ListCard(IEnumerable<UIElement> rows)
    {
        // The rows are materialised once, because they are enumerated twice: here and again in
        // Rows.
        var list = rows.ToList();
        // Only FrameworkElements can take MinHeight, so other UIElements keep their natural
        // height.
        foreach (var row in list.OfType<FrameworkElement>())
            row.MinHeight = 32;

        var card = UI.Card(Rows(list), 16);
        card.Padding = new Thickness(16, 8, 12, 8);
        return card;
    }

    /// <summary>An info/empty/error line: a symbol, then the secondary text.</summary>
    public static HStack EmptyLine(string symbol, string text)
    {
        var line = UI.HStack(12,
                             UI.WithMargin(UI.Icon(symbol, 16, "SecondaryTextBrush"), top: 2),
                             UI.Fill(UI.Secondary(text)));
        line.AlignTop = true;
        line.Margin = new Thickness(0, 4, 4, 4);
        return line;
    }

    /// <summary>A 32-point square icon button with a 14-point symbol, for the inline row actions
    /// such as edit (pencil) and delete (trash).</summary>
    public static Button IconAction(string symbol, string tooltip, Action action)
    {
        var button = UI.IconButton(symbol, tooltip, action, 14);
        // A fixed square, with padding removed, so the 14-point symbol stays centred and every row
        // action is the same size.
        button.Width = button.Height = 32;
        button.Padding = new Thickness(0);
        return button;
    }

    /// <summary>The list rows' end actions as inline buttons: edit (pencil) then delete (trash),
    /// each omitted where it has no action.</summary>
    public static HStack RowActions(Action? edit, Action? delete, string? deleteTip = null) =>
        UI.HStack(4,
                  edit is not null ? IconAction("pencil", L.T("Modifica"), edit) : null,
                  delete is not null ? IconAction("trash", deleteTip ?? L.T("Elimina"), delete) : null);

    /// <summary>A section: a heading, rows in one card, and an optional footer note.</summary>
    public static VStack Section(string? header, string? footer, params UIElement[] rows) =>
        Block(header is not null ? SectionHeader(header) : null, UI.Card(UI.VStack(12, rows), 16), footer);

    /// <summary>A dialog's error line: hidden until a send or a save has something to say.</summary>
    public static TextBlock ErrorLine() => UI.Hidden(UI.Error(""), true);

    /// <summary>Shows a message in an error line.</summary>
    public static void ShowError(this TextBlock error, string message)
    {
        // The text is set before the line is shown, so the line never appears with the previous
        // message.
        error.Text = message;
        error.Visibility = Visibility.Visible;
    }

    /// <summary>A grid of symbol-name choices where exactly one is selected.</summary>
    public static UniformGrid SymbolGrid(IEnumerable<string> symbols, string? selected,
                                         Action<string> chosen, int columns = 9)
    {
        // Each cell is 36 wide plus a 6 right margin, so 9 columns take 9 × 42 = 378 points.
        var grid = new UniformGrid { Columns = columns, HorizontalAlignment = HorizontalAlignment.Left };
        var buttons = new List<(string symbol, ToggleButton button)>();

        foreach (var symbol in symbols)
        {
            // When `selected` is null or not in the list, nothing starts checked until the first
            // click.
            var choice = new ToggleButton
            {
                Style = UI.Style("SymbolChoice"),
                Content = UI.Icon(symbol),
                Width = 36,
                Height = 36,
                Margin = new Thickness(0, 0, 6, 6),
                IsChecked = symbol == selected,
                ToolTip = symbol,
            };
            UI.AutomationName(choice, symbol); // announced as the symbol name
            // ToggleButton flips its own IsChecked before Click runs, so clicking the
            // already-selected choice would uncheck it. This loop re-checks only the clicked
            // symbol and unchecks the rest, which keeps exactly one choice selected. The list is
            // filled after each handler is attached, but it is complete by the time any click
            // arrives.
            choice.Click += (_, _) =>
            {
                // If a symbol name appears twice, both buttons for it end up checked.
                foreach (var (name, button) in buttons)
                    button.IsChecked = name == symbol;
                chosen(symbol);
            };
            buttons.Add((symbol, choice));
            grid.Children.Add(choice);
        }

        return grid;
    }

    // MARK: Stepper, legend and month labels

    /// <summary>A − / + stepper.</summary>
    public static HStack Stepper(Action down, Action up) =>
        UI.HStack(0,
                  UI.IconButton("minus", L.T("Diminuisci"), down, 11),
                  UI.IconButton("plus", L.T("Aumenta"), up, 11));

    /// <summary>A colour dot and caption.</summary>
    public static HStack LegendKey(Brush fill, string text) =>
        UI.HStack(5,
                  new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = fill },
                  UI.Caption(text));

    /// <summary>"May 2026" — the month name and year.</summary>
    public static string MonthYear(System.DateTime date) => Fmt.MonthName(date) + " " + date.Year.ToString(L.Culture);

    /// <summary>A notice that the tray icon is off, with a button to the general settings; null while the icon is shown.</summary>
    public static HStack? TrayIconWarning(MainWindow main)
    {
        // Null means no notice is needed, and the caller must handle it.
        if (Notifier.Shared.ShowsIcon)
            return null;

        return UI.HStack(10,
                         UI.Icon("bell.slash", 14, "SecondaryTextBrush"),
                         UI.Fill(UI.Secondary(L.T("L'icona di LanraVia nell'area di notifica è disattivata: resterà solo l'avviso nell'app."))),
                         UI.Button(L.T("Apri Impostazioni"), () => main.OpenSettings(SettingsTab.General), "DialogButton"));
    }

    /// <summary>The edit/delete pair every category, account and rule row offers from its context menu.</summary>
    public static ContextMenu EditDelete(Action? edit, Action delete, string editTitle = "Modifica…", string deleteTitle = "Elimina…")
    {
        var menu = new ContextMenu();
        // Edit is optional, but delete is always offered, so the menu never comes out empty.
        if (edit is not null)
            menu.Items.Add(Dialogs.MenuItem(L.T(editTitle), "pencil", edit));
        menu.Items.Add(Dialogs.MenuItem(L.T(deleteTitle), "trash", delete));
        return menu;
    }

    /// <summary>A localized list of items: "a" / "a e b" / "a, b e c".</summary>
    public static string List(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => L.F("%@ e %@", string.Join(", ", items.Take(items.Count - 1)), items[^1]),
    };
}
