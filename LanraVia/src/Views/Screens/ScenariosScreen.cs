/*
 * Lets the user stack what-if adjustments (a category's spending changed by a percentage, income
 * changed by a percentage, or a new monthly expense) and shows their effect next to the current
 * trend. Every edit, add or removal assigns a new list to Model.ScenarioAdjustments. The list is
 * never changed in place, and items are matched by their Id. Model.ScenarioResult supplies the
 * monthly savings tiles, the 12-month cumulative chart and each goal's reach date, with and
 * without the changes. With no complete month of history, only the adjustment editor and an
 * explanatory line are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using static LanraVia.Infrastructure.UI;

namespace LanraVia.Views.Screens;

/// <summary>E se…: adjustments over the last three months, compared with continuing as is, and their effect on the goals.</summary>
public sealed class ScenariosScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        var result = Model.ScenarioResult;
        // Without a single basis month there is nothing to average, so the tiles, chart and goals
        // are skipped, but adjustments can still be edited.
        if (result.BasisMonths == 0)
            return Parts.Page(Adjustments(),
                Card(Parts.EmptyLine("chart.line.uptrend.xyaxis", L.T("Servono i movimenti di almeno un mese completo per simulare.")), 16));

        var hasAdjustments = Model.ScenarioAdjustments.Count > 0;
        // Goal dates are compared only when at least one adjustment exists and there are goals to
        // show.
        return Parts.Page(Adjustments(), Tiles(result), Chart(result),
            hasAdjustments && result.Goals.Count > 0 ? Goals(result) : null);
    }

    private VStack Adjustments()
    {
        var column = VStack(12,
            Secondary(L.T("Prova a cambiare le tue abitudini: LanraVia parte dalla media degli ultimi tre mesi e ti mostra come " +
                "cambia il risparmio. I tuoi dati non vengono toccati."), 14));
        foreach (var adjustment in Model.ScenarioAdjustments) column.Children.Add(Row(adjustment));

        var add = MenuButton(HStack(6, Icon("plus", 12), new TextBlock { Text = L.T("Aggiungi una modifica"), VerticalAlignment = VerticalAlignment.Center }, Icon("chevron.down", 10, "SecondaryTextBrush")),
            AddMenu, "DialogButton");
        AutomationName(add, L.T("Aggiungi una modifica"));
        // The reset button exists only when there is something to clear. Otherwise null is handed
        // to the header.
        var clear = Model.ScenarioAdjustments.Count == 0 ? null : Button(L.T("Azzera"), () => Model.ScenarioAdjustments = [], "DialogButton");
        return Parts.Block(Parts.SectionHeader(L.T("E se…"), null, clear!, add), Card(column, 16));
    }

    /// <summary>
    /// The new entries start from defaults: the first expense category at -20% (an empty id if
    /// there are no expense categories), income at +10%, or a new expense of 50 a month.
    /// </summary>
    private ContextMenu AddMenu() => new()
    {
        Items =
        {
            Dialogs.MenuItem(L.T("Spendere di più o di meno in una categoria"), null,
                () => Add(new ScenarioChange.CategoryChange(Ledger.CategoriesFor(TransactionKind.Expense).FirstOrDefault()?.Id ?? "", -0.20))),
            Dialogs.MenuItem(L.T("Entrate diverse"), null,
                () => Add(new ScenarioChange.IncomeChange(0.10))),
            Dialogs.MenuItem(L.T("Una spesa mensile nuova"), null,
                () => Add(new ScenarioChange.MonthlyExpense(50m))),
        },
    };

    /// <summary>
    /// Appends by building a fresh list rather than adding to the current one.
    /// </summary>
    private void Add(ScenarioChange change) => Model.ScenarioAdjustments =
        [.. Model.ScenarioAdjustments, new ScenarioAdjustment(change)];

    /// <summary>
    /// Swaps only the changed item's Change through a record copy, so its Id and its position in
    /// the list stay the same.
    /// </summary>
    private void Replace(ScenarioAdjustment adjustment, ScenarioChange change) => Model.ScenarioAdjustments = new List<ScenarioAdjustment>(
        Model.ScenarioAdjustments.Select(item => item.Id == adjustment.Id ? item with { Change = change } : item));

    private HStack Row(ScenarioAdjustment adjustment)
    {
        var row = HStack(12);
        // Each case's callbacks rebuild the whole change from the value being edited plus the
        // captured other value. Changing the category therefore keeps its percentage, and the
        // reverse.
        switch (adjustment.Change)
        {
            case ScenarioChange.CategoryChange(var categoryId, var percent):
                var picker = UI.CategoryPicker(Ledger.CategoriesFor(TransactionKind.Expense), categoryId,
                    value => Replace(adjustment, new ScenarioChange.CategoryChange(value, percent)));
                AutomationName(picker, L.T("Categoria"));
                row.Children.Add(picker);
                row.Children.Add(PercentStepper(percent, value => Replace(adjustment, new ScenarioChange.CategoryChange(categoryId, value))));
                break;
            case ScenarioChange.IncomeChange(var percent):
                row.Children.Add(Text(L.T("Entrate"))); row.Children.Add(PercentStepper(percent, value => Replace(adjustment, new ScenarioChange.IncomeChange(value))));
                break;
            case ScenarioChange.MonthlyExpense(var amount):
                // The field is tagged with a key built from the adjustment's Id. Committed text
                // that doesn't parse is ignored, leaving the adjustment as it was. A negative
                // amount is allowed and means a removed expense.
                var value = UI.OnCommit(UI.FocusKey(Field(Fmt.Editable(amount, 0, 2), "€", 90, true), "scenario-" + adjustment.Id),
                    text =>
                    {
                        if (CsvImporter.ParseSignedAmount(text) is { } amount)
                            Replace(adjustment, new ScenarioChange.MonthlyExpense(amount));
                    });
                AutomationName(value, L.T("Spesa mensile nuova di"));
                row.Children.Add(Text(L.T("Spesa mensile nuova di"))); row.Children.Add(value);
                row.Children.Add(Caption(L.T("€ (con il meno, una spesa che togli)")));
                break;
        }
        row.Children.Add(Spacer());
        // Removal keeps every adjustment whose Id differs from this row's.
        row.Children.Add(Parts.IconAction("minus.circle", L.T("Togli la modifica"),
            () => Model.ScenarioAdjustments = new List<ScenarioAdjustment>(Model.ScenarioAdjustments.Where(item => item.Id != adjustment.Id))));
        return row;
    }

    /// <summary>
    /// Percentages are fractions that step by 0.05, rounded to two decimals so repeated clicks
    /// don't drift, and are clamped from -1 (-100%) to 3.0 (+300%). For example, -0.20 steps down
    /// to -0.25, 0.97 steps up to 1.02, and 2.97 steps up to 3.02, which is clamped to 3.0.
    /// </summary>
    private static HStack PercentStepper(double percent, System.Action<double> set)
    {
        var label = Amount(Fmt.Percent(percent, signed: true), null, 14);
        label.TextAlignment = System.Windows.TextAlignment.Center; label.Width = 56;
        return HStack(6, label,
            Parts.Stepper(() => set(System.Math.Max(-1, System.Math.Round(percent - 0.05, 2))),
                () => set(System.Math.Min(3.0, System.Math.Round(percent + 0.05, 2)))));
    }

    private static TileGrid Tiles(ScenarioResult result)
    {
        // The yearly figure is the monthly difference times twelve. For example, 25 more saved per
        // month shows as 300.
        var delta = result.MonthlyDifference * 12m;
        return Parts.Tiles(
            Parts.Tile(L.T("Come ora"), "equal", Theme.ColorOf("CategoryOtherBrush"), Fmt.Currency(result.BaselineSavings), Color(result.BaselineSavings), Caption(L.T("Risparmio al mese"))),
            Parts.Tile(L.T("Con le modifiche"), "slider.horizontal.3", Theme.ColorOf("ChartExpenseBrush"), Fmt.Currency(result.ScenarioSavings), Color(result.ScenarioSavings), Caption(L.T("Risparmio al mese"))),
            Parts.Tile(L.T("Differenza in un anno"), delta < 0 ? "arrow.down.left" : "arrow.up.right", Tints.Indigo, Fmt.CurrencySigned(delta, false), Color(delta, true)));
    }

    private static Card Chart(ScenarioResult result)
    {
        var gray = Theme.Brush("CategoryOtherBrush"); var red = Theme.Brush("ChartExpenseBrush");
        // The series order (baseline grey, then scenario red) matches the legend keys built below.
        var chart = new LineChart
        {
            Labels = result.Projection.Select(point => Fmt.MonthAbbreviated(point.Month)).ToList(),
            Series =
            [
                (result.Projection.Select(point => (double)point.Baseline).ToList(), gray),
                (result.Projection.Select(point => (double)point.Scenario).ToList(), red),
            ],
            AxisLabel = value => Fmt.Compact(value) + " €",
            Height = 220,
        };
        AutomationProperties.SetName(chart, L.T("Risparmio accumulato"));
        return Parts.ChartCard(L.T("Risparmio accumulato"), null, "chart.line.uptrend.xyaxis", Tints.Indigo, VStack(12, HStack(14, Parts.LegendKey(gray, L.T("Come ora")), Parts.LegendKey(red, L.T("Con le modifiche"))), chart,
            Caption(L.F("Risparmio accumulato nei prossimi 12 mesi, dalla media dei mesi passati (mesi considerati: %lld).", result.BasisMonths))));
    }

    private static VStack Goals(ScenarioResult result) => VStack(8,
        Parts.SectionHeader(L.T("Obiettivi di risparmio")),
        UI.WithMargin(Caption(L.T("Se metti da parte la differenza, oltre ai versamenti di finora:")), 4, 0, 4, 0),
        Parts.ListCard(result.Goals.Select(Rows)));

    private static UIElement Rows(GoalImpact impact) => HStack(12,
            new IconBadge { Symbol = impact.Goal.Symbol, Tint = Tints.Pink, Size = 24 },
            UI.Fill(new TextBlock { Text = impact.Goal.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }),
            Secondary(Describe(impact.BaselineDate), 14), Icon("arrow.right", 12, "SecondaryTextBrush"), Text(Describe(impact.ScenarioDate), bold: true));

    /// <summary>
    /// A goal with no date can't be reached at the projected rate, and says so instead of showing a
    /// month.
    /// </summary>
    private static string Describe(DateTime? date) => date is { } value ? Parts.MonthYear(value) : L.T("mai, a questo ritmo");

    /// <summary>
    /// Negative values always use the expense brush. Positive values use the income brush only when
    /// signed, so savings tiles stay in the normal text colour while the yearly difference of 300
    /// turns green.
    /// </summary>
    internal static string Color(decimal value, bool signed = false) =>
        value < 0 ? "ExpenseBrush" : signed && value > 0 ? "IncomeBrush" : "TextBrush";
}
