/*
 * Builds the wealth page from the ledger view model: four total tiles, a twelve-month net-worth
 * line chart, the loans with their progress and an expandable amortization table, and the assets
 * with their latest valuation. Build puts the page together from helper methods that each read
 * Model or Ledger again, so every run of Build shows current data. The schedules set is the only
 * state kept between runs of Build. Adding, editing and revaluing open sheet windows over Main,
 * while deleting calls the model directly.
 */
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Panel = System.Windows.Controls.Panel;

namespace LanraVia.Views.Screens;

/// <summary>
/// Patrimonio: i numeri, il grafico degli ultimi dodici mesi, i prestiti con il loro piano di
/// ammortamento e i beni con i loro giri di valutazione.
/// </summary>
public sealed class WealthScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    /// <summary>
    /// Ids of the loans whose amortization table is open, so that a table left open stays open when
    /// the page is built again. An id is added on Expanded and removed on Collapsed.
    /// </summary>
    private readonly HashSet<Guid> schedules = [];

    protected override UIElement Build()
    {
        var net = Model.NetWorth;

        // Debts are passed negated, so a positive debt total shows as a negative amount and Tile
        // colours it as an expense.
        return Parts.Page(Parts.Tiles(
                Tile(L.T("Conti"), "building.columns.fill", Tints.Green, net.Accounts),
                Tile(L.T("Beni"), "house.fill", Tints.Orange, net.Assets),
                Tile(L.T("Debiti"), "creditcard", Tints.Red, -net.Debts),
                Tile(L.T("Patrimonio netto"), "chart.line.uptrend.xyaxis", Tints.Mint, net.Total)),
            TrendCard(),
            LoansSection(),
            AssetsSection());
    }

    /// <summary>
    /// Only a value below zero gets the expense brush; zero and positive values use the normal text
    /// brush.
    /// </summary>
    private static Card Tile(string label, string symbol, System.Windows.Media.Color tint, decimal value)
        => Parts.Tile(label, symbol, tint, Fmt.Currency(value), value < 0 ? "ExpenseBrush" : "TextBrush");

    private Card TrendCard()
    {
        var months = Model.NetWorthTrend;

        // All is also true for an empty list, so having no months at all shows the placeholder
        // line too, just like twelve months that all total zero.
        if (months.All(point => point.Value.Total == 0))
        {
            return Parts.ChartCard(L.T("Patrimonio netto"), L.T("Ultimi 12 mesi, a fine mese"),
                "chart.line.uptrend.xyaxis", Tints.Mint,
                Parts.EmptyLine("chart.line.uptrend.xyaxis",
                    L.T("Il grafico compare quando hai un saldo, un bene o un prestito.")));
        }

        // One series with a label and a value per month, the decimal totals cast to double for
        // drawing; the last point is annotated with that month's total in whole currency.
        var chart = new LineChart
        {
            Height = 220,
            Labels = months.Select(point => Fmt.MonthAbbreviated(point.Date)).ToList(),
            Series = [(
                months.Select(point => (double)point.Value.Total).ToList(),
                Theme.Brush("ChartExpenseBrush")
            )],
            ShowsPoints = true,
            LastAnnotation = months.Count > 0 ? Fmt.CurrencyWhole(months[^1].Value.Total) : null,
            AxisLabel = value => Fmt.Compact(value) + " €"
        };
        AutomationProperties.SetName(chart, L.T("Patrimonio netto") + " – " +
            L.T("Ultimi 12 mesi, a fine mese"));

        return Parts.ChartCard(L.T("Patrimonio netto"), L.T("Ultimi 12 mesi, a fine mese"),
            "chart.line.uptrend.xyaxis", Tints.Mint, chart);
    }

    private VStack LoansSection()
    {
        var rows = new List<UIElement>();

        foreach (var loan in Ledger.Loans)
        {
            rows.Add(LoanRow(loan));
        }

        // The rows are built even when there are no loans, but in that case a hint card is shown
        // instead of the list.
        return Parts.Block(
            Parts.SectionHeader(L.T("Prestiti e mutui"), null,
                Parts.AddButton(L.T("Nuovo prestito…"), () => new LoanEditorWindow(Model, null).ShowOver(Main))),
            Ledger.Loans.Count == 0
                ? UI.Card(Parts.EmptyLine("building.columns",
                    L.T("Inserisci capitale, tasso e durata: LanraVia calcola la rata, il piano di ammortamento e quanto resta da pagare.")))
                : Parts.ListCard(rows));
    }

    private VStack LoanRow(Loan loan)
    {
        var today = Model.Now;
        // The schedule is computed once per row and shared by the remaining balance, both interest
        // sums and the table in the expander.
        var schedule = loan.Schedule();
        // The debt left is the balance after the latest payment dated on or before today, or the
        // full principal if none is due yet. For example, with a principal of 10,000 and payments
        // leaving 9,200 and then 8,390, a date after the second payment gives 8,390 remaining and
        // 1,610 paid.
        var remaining = schedule.LastOrDefault(payment => payment.Date <= today)?.Remaining ?? loan.Principal;
        var paid = loan.Principal - remaining;

        var name = new TextBlock
        {
            Text = loan.Name,
            Style = UI.Style("BodyStrongText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        var header = UI.HStack(12,
            UI.Fill(name),
            UI.Amount(L.F("Rata %@", Fmt.Currency(loan.Installment)), null, size: 14),
            Parts.RowActions(() => new LoanEditorWindow(Model, loan).ShowOver(Main),
                () => Model.DeleteLoan(loan.Id),
                L.T("Elimina il prestito; le rate già registrate restano")));

        var summary = UI.Caption(L.F("Restano %@ su %@ · interessi pagati %@ su %@ · ultima rata %@",
            Fmt.Currency(remaining), Fmt.Currency(loan.Principal),
            Fmt.Currency(schedule.Where(payment => payment.Date <= today).Sum(payment => payment.Interest)),
            Fmt.Currency(schedule.Sum(payment => payment.Interest)),
            Parts.MonthYear(loan.LastPayment())));

        var toggle = new Expander
        {
            Header = L.T("Piano di ammortamento"),
            IsExpanded = schedules.Contains(loan.Id),
            Style = UI.Style("Disclosure")
        };
        // The table is built only when the row starts out expanded, or later when it is first
        // expanded.
        if (toggle.IsExpanded)
        {
            toggle.Content = Schedule(schedule, today);
        }
        toggle.Expanded += (_, _) =>
        {
            schedules.Add(loan.Id);
            // The ??= builds the grid once, however often the row is expanded, using the schedule
            // and date taken when the row was built.
            toggle.Content ??= Schedule(schedule, today);
        };
        toggle.Collapsed += (_, _) => schedules.Remove(loan.Id);

        // The bar shows paid divided by principal, so 1,610 over 10,000 gives 0.161. Math.Max
        // keeps the divisor at 0.01 or more, so a zero principal does not divide by zero.
        return UI.WithMargin(UI.VStack(8,
            header,
            UI.Progress((double)(paid / Math.Max(loan.Principal, 0.01m)), Theme.Brush("AccentBrush")),
            summary,
            toggle), 0, 4, 4, 4);
    }

    /// <summary>
    /// Six auto-width columns: a header row first, then one row per payment.
    /// </summary>
    private static Grid Schedule(List<LoanPayment> schedule, DateTime today)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        for (var column = 0; column < 6; column++)
        {
            grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        }
        // This first row definition holds the headers; Cell always targets the last row defined so
        // far.
        grid.RowDefinitions.Add(new() { });

        // A row definition has to exist before its cells are added. Every column but the first has
        // an 18-pixel gap on its left; the number and date columns are left-aligned and the
        // amounts right-aligned.
        static void Cell(int column, TextBlock cell, Grid grid)
        {
            cell.Margin = new Thickness(column == 0 ? 0 : 18, 2, 0, 2);
            cell.HorizontalAlignment = column < 2 ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right;
            Grid.SetRow(cell, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        string[] headers = [L.T("Rata"), L.T("Data"), L.T("Importo"), L.T("Interessi"), L.T("Capitale"), L.T("Debito residuo")];
        for (var column = 0; column < headers.Length; column++)
        {
            Cell(column, UI.Amount(headers[column], "SecondaryTextBrush", 12, bold: true), grid);
        }

        foreach (var payment in schedule)
        {
            grid.RowDefinitions.Add(new() { });
            // Payments dated on or before today are drawn in the secondary colour, so the ones
            // still to come stand out.
            var color = payment.Date <= today ? "SecondaryTextBrush" : "TextBrush";
            string[] values =
            [
                payment.Number.ToString(L.Culture), Fmt.MonthAbbreviatedYear(payment.Date),
                Fmt.Currency(payment.Amount), Fmt.Currency(payment.Interest),
                Fmt.Currency(payment.Principal), Fmt.Currency(payment.Remaining)
            ];
            for (var column = 0; column < values.Length; column++)
            {
                Cell(column, UI.Amount(values[column], color, 12), grid);
            }
        }

        return grid;
    }

    private VStack AssetsSection()
    {
        var rows = new List<UIElement>();

        foreach (var asset in Ledger.Assets)
        {
            // The date caption comes from the last valuation in the list and appears only when the
            // asset has at least one; the amount shown is the asset's CurrentValue.
            rows.Add(UI.HStack(12,
                new IconBadge { Symbol = asset.Symbol, Tint = Tints.Orange, Size = 24 },
                UI.Fill(new TextBlock { Text = asset.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }),
                asset.Valuations.Count > 0
                    ? UI.Secondary(L.F("al %@", Fmt.DateAbbreviated(asset.Valuations[^1].Date)), 12)
                    : null,
                UI.Amount(Fmt.Currency(asset.CurrentValue), size: 14),
                UI.Button(L.T("Aggiorna valore…"), () => new ValuationWindow(Model, asset).ShowOver(Main)),
                Parts.RowActions(() => new AssetEditorWindow(Model, asset).ShowOver(Main),
                    () => Model.DeleteAsset(asset.Id))));
        }

        return Parts.Block(
            Parts.SectionHeader(L.T("Beni"), null,
                Parts.AddButton(L.T("Nuovo bene…"), () => new AssetEditorWindow(Model, null).ShowOver(Main))),
            Ledger.Assets.Count == 0
                ? UI.Card(Parts.EmptyLine("house", L.T("Auto, casa, investimenti: aggiungi un valore e aggiornalo quando vuoi.")))
                : Parts.ListCard(rows));
    }
}
