/*
 * Builds the charts screen from the ledger view model: a summary row, a card breaking down the
 * month's expenses by category, and a card with the monthly income and expense trend. The category
 * view style is kept as a string in the shared settings store, and changing it calls Refresh so
 * that Build runs again and reads the new choice. CategoryBreakdown picks bars, a donut or both.
 * The combined view swaps its layout as its width changes. The donut and the trend chart each wire
 * their hover events to local closures: one updates a center readout and dims legend rows, the
 * other places a floating tooltip. TrendTable repeats the trend numbers as a plain grid.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

/// The charts screen: expense-by-category breakdown and the monthly trend.
public sealed class ChartsScreen : ScrollingScreen {
    public ChartsScreen(LedgerViewModel model, MainWindow main) : base(model, main) {}

    /// <summary>
    /// Missing or unrecognized stored values fall back to Both. The setter writes the same three
    /// strings the getter reads, so every choice round-trips.
    /// </summary>
    private static CategoryChartStyle ChosenStyle {
        get => SettingsStore.Shared.GetString(SettingsStore.CategoryChartStyle) switch {
            "bars" => CategoryChartStyle.Bars,
            "pie" => CategoryChartStyle.Pie,
            _ => CategoryChartStyle.Both
        };
        set => SettingsStore.Shared.Set(SettingsStore.CategoryChartStyle, value switch {
            CategoryChartStyle.Bars => "bars", CategoryChartStyle.Pie => "pie", _ => "both"
        });
    }

    protected override UIElement Build() {
        // The callback stores the choice first and then calls Refresh, so the rebuilt screen reads
        // the new ChosenStyle.
        var style = UI.Segmented(
            new (CategoryChartStyle, string)[] {
                (CategoryChartStyle.Bars, L.T("Barre")), (CategoryChartStyle.Pie, L.T("Torta")),
                (CategoryChartStyle.Both, L.T("Entrambi")) },
            ChosenStyle,
            chosen => { ChosenStyle = chosen; Refresh(); });
        UI.AutomationName(style, L.T("Vista"));
        // With no transactions at all, an empty state with a shortcut to record an expense
        // replaces both chart cards.
        if (!Model.HasTransactions) {
            return UI.Empty("chart.pie.fill", L.T("Nessun movimento"),
                L.T("Registra i primi movimenti: qui vedrai dove vanno i tuoi soldi, mese per mese."),
                UI.Primary(L.T("Nuovo movimento"), () => Model.StartNewTransaction(NewTransactionKind.Expense)));
        }
        return UI.VStack(20,
            TransactionsScreen.SummaryTiles(Model.MonthTotals, Model.Forecast,
                Model.PreviousMonthTotals, Model.PreviousMonthName),
            Parts.ChartCard(L.T("Uscite per categoria"), Model.MonthTitle, "chart.pie.fill",
                Tints.Purple, CategoryBreakdown(Model.MonthExpensesByCategory, Model.MonthTotals.Expenses, ChosenStyle), style),
            Parts.ChartCard(L.T("Entrate e uscite"), L.T("Ultimi 12 mesi"), "chart.bar.fill",
                Tints.Blue, Trend(Model.Trend, Model.UnemploymentMonths)));
    }

    // MARK: - Expense by category

    /// The breakdown of the chosen month's expenses by category: bars, donut or both (side by side when wide, the
    /// donut then without amounts in its legend).
    private static FrameworkElement CategoryBreakdown(IReadOnlyList<CategoryTotal> totals, decimal total, CategoryChartStyle style) {
        // A month with no expenses gets a single message line before any slicing or chart is
        // built.
        if (totals.Count == 0) return Parts.EmptyLine("chart.pie.fill", L.T("Nessuna uscita in questo mese."));
        // The slices are computed from the totals with the argument 6 and feed only the donut; the
        // bars always use the full totals list.
        var slices = CategoryTotals.Slices(totals, 6);
        // Bars and Pie return at once; Both, or any other value, falls through to the adaptive
        // combined layout below.
        switch (style) {
            case CategoryChartStyle.Bars:
                return CategoryBars(totals);
            case CategoryChartStyle.Pie:
                return CategoryDonut(slices, total, true);
        }
        var host = new ContentControl { Focusable = false, IsTabStop = false };
        // isWide starts as null, so the first SizeChanged always builds a layout. After that, only
        // crossing the 640 threshold rebuilds: widths 700 then 720 keep the wide row, and a later
        // 600 switches to the stacked one.
        bool? isWide = null;
        host.SizeChanged += (_, e) => {
            bool wide = e.NewSize.Width >= 640;
            if (wide == isWide) return;
            isWide = wide;
            if (wide) {
                var row = new Grid();
                // The bars take the first column with at least 380 wide. The donut sits in the
                // auto-sized second column, 28 in from the bars, with its legend below it and
                // showing only percentages.
                row.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 380 });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var chart = UI.WithMargin(CategoryDonut(slices, total, false, false), 28, 0, 0, 0);
                Grid.SetColumn(chart, 1);
                row.Children.Add(CategoryBars(totals));
                row.Children.Add(chart);
                host.Content = row;
            } else {
                host.Content = UI.VStack(24, CategoryBars(totals), CategoryDonut(slices, total, true, false));
            }
        };
        // This initial content is the same stacked layout as the narrow branch and is shown until
        // the first size change is handled.
        host.Content = UI.VStack(24, CategoryBars(totals), CategoryDonut(slices, total, true, false));
        return host;
    }

    /// <summary>
    /// The second argument is the flag the donut passes as IsOthers. With more than 6 categories,
    /// every bar from rank 5 (the sixth) onward gets that brush: for 8 categories, ranks 5, 6 and
    /// 7. With 6 or fewer, none do.
    /// </summary>
    private static Brush BarBrush(int rank, int count)
        => Theme.CategoryBrush(rank, count > 6 && rank >= 5);

    /// <summary>
    /// Formats the currency amount, then " · ", then the percentage, for example an amount followed
    /// by its share of the month.
    /// </summary>
    private static string AmountAndShare(decimal amount, double share) => Fmt.Currency(amount) + " · " + Fmt.Percent(share);

    /// Share bars: one labeled bar per category, in the donut's color, as a single accessibility element.
    private static HorizontalBarChart CategoryBars(IReadOnlyList<CategoryTotal> totals) {
        // Each bar is a tuple of name, value as a double, brush and label. Ranks follow the order
        // of the totals list, so colors match the donut's slice order.
        var chart = new HorizontalBarChart {
            Bars = totals.Select((item, rank) =>
                (item.Category.Name, (double)item.Total,
                    BarBrush(rank, totals.Count), AmountAndShare(item.Total, item.Share))).ToList()
        };
        // A single composite automation name lets a screen reader announce every category with its
        // amount and share in one go.
        AutomationProperties.SetName(chart,
            string.Join(", ", totals.Select(item => item.Category.Name + ": " + AmountAndShare(item.Total, item.Share))));
        return chart;
    }

    /// The category donut: slices in category colors, center filled with the grand total, legend with amounts and
    /// shares. Hovering a slice or a legend row highlights it and swaps the center.
    private static FrameworkElement CategoryDonut(List<CategorySlice> slices, decimal total, bool legendBeside, bool showsAmounts = true) {
        var chart = new DonutChart {
            Width = 200, Height = 200,
            Slices = slices.Select((slice, index) =>
                ((double)slice.Total, Theme.CategoryBrush(index, slice.IsOthers))).ToList()
        };
        AutomationProperties.SetName(chart,
            string.Join(", ", slices.Select(slice => slice.Name + ": " + AmountAndShare(slice.Total, slice.Share))));

        // The caption wraps but is capped at a height of 34 and trimmed with an ellipsis, so long
        // names stay inside the hole.
        var name = new TextBlock { Style = UI.Style("CaptionText"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis };
        var amount = new TextBlock { Style = UI.Style("AmountText"), FontSize = 18, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center };
        // A DownOnly Viewbox shrinks a wide amount to fit the center width but never enlarges a
        // short one.
        var amountBox = new Viewbox {
            Child = amount, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var share = UI.Caption("");
        share.TextAlignment = TextAlignment.Center;
        // The fixed width keeps the text inside the hole. Hit testing is off so the mouse reaches
        // the chart underneath and its hover events keep firing.
        var center = new StackPanel {
            Width = 105.4,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        center.Children.Add(name);
        center.Children.Add(amountBox);
        center.Children.Add(share);

        var legendRows = new List<FrameworkElement>();
        // Called with null, this shows the month total and hides the share line. Called with an
        // index, it shows that slice and dims every other legend row to 0.5. Legend rows are built
        // in slice order, so a row index equals a slice index.
        void Highlight(int? index) {
            chart.Highlighted = index;
            var slice = index is { } i ? slices[i] : null;
            name.Text = slice?.Name ?? L.T("Uscite del mese");
            amount.Text = Fmt.Currency(slice?.Total ?? total);
            share.Text = slice is null ? "" : Fmt.Percent(slice.Share);
            share.Visibility = slice is null ? Visibility.Collapsed : Visibility.Visible;
            for (int r = 0; r < legendRows.Count; r++) legendRows[r].Opacity = index is not { } h || h == r ? 1 : 0.5;
        }
        // Hovering the chart and hovering a legend row both go through Highlight, keeping the
        // slice, the center and the legend in step.
        chart.HoverChanged += Highlight;

        // When amounts are left out, the legend is capped narrower, at 220 instead of 300.
        var legend = new VStack { Spacing = 6, MinWidth = 180, MaxWidth = showsAmounts ? 300 : 220,
            VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < slices.Count; i++) {
            var slice = slices[i];
            var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
                Background = Theme.CategoryBrush(i, slice.IsOthers) };
            var label = UI.Text(slice.Name);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            var value = UI.Secondary(showsAmounts ? AmountAndShare(slice.Total, slice.Share) : Fmt.Percent(slice.Share));
            value.TextWrapping = TextWrapping.NoWrap;
            Typography.SetNumeralAlignment(value, FontNumeralAlignment.Tabular);
            // A transparent background, unlike a null one, makes the whole row area receive mouse
            // events, not only its text and dot.
            var row = new Border {
                Background = Brushes.Transparent,
                Child = UI.HStack(8, dot, UI.Fill(label), UI.WithMargin(value, left: 12))
            };
            // The loop variable is shared across iterations, so the handlers capture this copy;
            // without it, every row would highlight the index left after the loop.
            int position = i;
            row.MouseEnter += (_, _) => Highlight(position);
            row.MouseLeave += (_, _) => Highlight(null);
            legendRows.Add(row);
            legend.Children.Add(row);
        }
        // This sets the center to the month total before anything is hovered.
        Highlight(null);

        // The grid overlays the center readout on the 200 by 200 donut.
        var donutBox = new Grid { Width = 200, Height = 200, Children = { chart, center } };
        if (legendBeside) {
            var row = UI.HStack(28, donutBox, legend);
            legend.HorizontalAlignment = HorizontalAlignment.Left;
            return row;
        }
        legend.HorizontalAlignment = HorizontalAlignment.Stretch;
        return UI.VStack(16, donutBox, legend);
    }

    // MARK: - Monthly trend

    /// The monthly trend: one column pair per month (income and expenses), with a hover tooltip, a legend (and the
    /// unemployment note when there is any), plus the month-by-month numbers under a disclosure.
    private static FrameworkElement Trend(IReadOnlyList<MonthTotals> months, IReadOnlySet<DateTime> unemployment) {
        // Each group carries a month label, income, expenses and a flag set when that exact
        // DateTime is in the unemployment set.
        var chart = new ColumnChart {
            Height = 260,
            Groups = months.Select(month => (Fmt.MonthAbbreviated(month.Month), (double)month.Income, (double)month.Expenses, unemployment.Contains(month.Month))).ToList(),
            FirstFill = Theme.Brush("ChartIncomeBrush"), SecondFill = Theme.Brush("ChartExpenseBrush"),
            AxisLabel = value => Fmt.Compact(value) + " €"
        };
        AutomationProperties.SetName(chart, L.T("Entrate e uscite") + " – " + L.T("Ultimi 12 mesi"));

        // The tooltip starts collapsed and ignores hit testing, so it never takes the hover away
        // from the chart beneath it.
        var tooltip = new Border {
            Padding = new Thickness(8), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Visibility = Visibility.Collapsed
        };
        // Resource references let the tooltip follow theme brush changes after it is created.
        tooltip.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        tooltip.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");
        var area = new Grid { Children = { chart, tooltip } };
        // The tooltip is measured with unbounded space to get its width before layout. It goes 12
        // to the right of the column center and flips left if it would overflow. Example: area
        // 600, center 560, width 120 gives 692 > 600, so left becomes 428. Negative results are
        // clamped to 0.
        chart.HoverChanged += index => {
            if (index is not { } month) { tooltip.Visibility = Visibility.Collapsed; return; }
            tooltip.Child = Tooltip(months[month]);
            tooltip.Visibility = Visibility.Visible;
            tooltip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = tooltip.DesiredSize.Width;
            double left = chart.CenterOf(month) + 12;
            if (left + width > area.ActualWidth) left = chart.CenterOf(month) - 12 - width;
            tooltip.Margin = new Thickness(Math.Max(0, left), 4, 0, 0);
        };

        var legend = UI.HStack(14, Parts.LegendKey(chart.FirstFill, L.T("Entrate")),
            Parts.LegendKey(chart.SecondFill, L.T("Uscite")));
        var view = UI.VStack(12, legend, area);
        // The grey-month note appears only when at least one month is flagged.
        if (unemployment.Count > 0) {
            view.Children.Add(UI.HStack(6,
                UI.Icon("person.badge.clock", 12, "SecondaryTextBrush"),
                UI.Fill(UI.Caption(L.T("In grigio i mesi con un periodo di disoccupazione.")))));
        }
        view.Children.Add(new Expander {
            Header = L.T("Mostra i dati in tabella"),
            Content = UI.WithMargin(TrendTable(months), top: 4),
            Style = UI.Style("Disclosure")
        });
        return view;
    }

    /// <summary>
    /// Shows the month header, income and expense lines with their chart colors, a divider, then
    /// the balance with no swatch.
    /// </summary>
    private static VStack Tooltip(MonthTotals month) => UI.VStack(4,
        UI.Caption(Fmt.MonthYear(month.Month)),
        SwatchLine(Theme.Brush("ChartIncomeBrush"), L.T("Entrate"), month.Income),
        SwatchLine(Theme.Brush("ChartExpenseBrush"), L.T("Uscite"), month.Expenses),
        UI.Divider(),
        SwatchLine(null, L.T("Saldo"), month.Balance));

    /// The month-by-month numbers under the chart, for assistive technologies too.
    private static Grid TrendTable(IReadOnlyList<MonthTotals> months) {
        // The grid has four auto columns, one plus three. Row 0 holds the headers, row 1 a divider
        // spanning all four columns, and month rows start at row 2.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        foreach (var (header, position) in new[] { (L.T("Mese"), 0), (L.T("Entrate"), 1), (L.T("Uscite"), 2), (L.T("Saldo"), 3) }) {
            var text = UI.Caption(header);
            text.FontWeight = FontWeights.SemiBold;
            Cell(text, 0, position);
        }
        grid.RowDefinitions.Add(new RowDefinition());
        var rule = UI.Divider();
        Grid.SetRow(rule, 1);
        Grid.SetColumnSpan(rule, 4);
        grid.Children.Add(rule);
        for (int row = 0; row < months.Count; row++) {
            var month = months[row];
            grid.RowDefinitions.Add(new RowDefinition());
            Cell(UI.Text(Fmt.MonthYear(month.Month)), row + 2, 0);
            Cell(UI.Amount(Fmt.Currency(month.Income), size: 14), row + 2, 1);
            Cell(UI.Amount(Fmt.Currency(month.Expenses), size: 14), row + 2, 2);
            Cell(UI.Amount(Fmt.Currency(month.Balance), size: 14), row + 2, 3);
        }
        return grid;

        // The month column sits flush left. Amount columns get a 24 left margin and right
        // alignment so digits line up. Elements that are not FrameworkElement are placed without
        // styling.
        void Cell(UIElement element, int row, int column) {
            if (element is FrameworkElement cell) {
                cell.Margin = new Thickness(column == 0 ? 0 : 24, 3, 0, 3);
                if (column > 0) cell.HorizontalAlignment = HorizontalAlignment.Right;
            }
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }

    /// One tooltip line: a colored dash (transparent when there is no color), the tabular amount, then the label.
    internal static HStack SwatchLine(Brush? brush, string label, decimal value) {
        // A null brush yields a transparent dash, which keeps the balance line aligned with the
        // colored lines above it. The method is internal, so other screens can use it too.
        var amount = UI.Amount(Fmt.Currency(value), size: 14);
        return UI.HStack(6, new Border {
                    Width = 10, Height = 2, CornerRadius = new CornerRadius(1), Background = brush ?? Brushes.Transparent
                }, amount, UI.Caption(label));
    }
}
