namespace LanraVia.Views.Screens;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Controls;
using Core;
using Infrastructure;
using ViewModels;

/// <summary>
/// Budget per categoria. Chiave del ledger: <c>categoria</c>, valore = importo mensile editabile nella cella,
/// salvato da <c>SetBudget</c>, che restituisce il motivo se il testo non è accettato.
/// </summary>
public sealed class BudgetScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    static readonly Color Good = Theme.StatusGood;
    static readonly Color Warning = Theme.StatusWarning;
    static readonly Color Critical = Theme.StatusCritical;

    /// <summary>Budget rifiutati dal sottostante: tenuti per categoria con il testo digitato e il motivo, finché non se ne inserisce uno valido.</summary>
    readonly Dictionary<string, (string Text, string Reason)> rejected = [];

    protected override UIElement Build()
    {
        List<TransactionCategory> expenses = Ledger.CategoriesFor(TransactionKind.Expense);
        return Parts.Page(
            Summary(Model.MonthBudgets),
            Parts.Block(
                Parts.SectionHeader(L.T("Budget per categoria")),
                Parts.ListCard(expenses.Select(Row)),
                L.T("Scrivi il budget mensile accanto alle categorie che vuoi tenere d'occhio e premi Invio. Lascia vuoto per non averne.")));
    }

    /// <summary>Totale del budget e dello speso nel mese, con il contatore dei superamenti.</summary>
    static TileGrid Summary(IReadOnlyList<BudgetStatus> statuses)
    {
        decimal budget = statuses.Sum(status => status.Budget);
        decimal spent = statuses.Sum(status => status.Spent);
        // Only the Over level counts as exceeded; Warning rows stay out of the count.
        int exceeded = statuses.Count(status => status.Level == BudgetLevel.Over);
        // An empty status list still yields zero totals, so the caption explains why the tile
        // reads zero.
        TextBlock? subtitle = statuses.Count == 0 ? UI.Caption(L.T("Nessun budget impostato")) : null;
        HStack? overrun = exceeded > 0
            ? UI.HStack(6, UI.Icon("exclamationmark.triangle.fill", 12, new SolidColorBrush(Critical)), UI.Fill(UI.Caption(L.F("%lld superati", exceeded))))
            : null;
        return Parts.Tiles(
            Parts.Tile(L.T("Budget del mese"), "gauge.with.dots.needle.67percent", Tints.Orange, Fmt.Currency(budget), "TextBrush", subtitle, null),
            Parts.Tile(L.T("Speso nel mese"), "arrow.up.right", Theme.ColorOf("ExpenseBrush"), Fmt.Currency(spent), "TextBrush", overrun, null));
    }

    VStack Row(TransactionCategory category)
    {
        BudgetStatus? status = Model.MonthBudgets.FirstOrDefault(item => item.Id == category.Id);
        string cell = Ledger.Budgets.TryGetValue(category.Id, out decimal saved) ? Fmt.Editable(saved, 0, 2) : "";
        // A rejected entry wins over the saved value, so the cell keeps showing what the user
        // typed until a valid budget replaces it.
        bool bad = rejected.TryGetValue(category.Id, out (string Text, string Reason) item);
        var field = bad ? item.Text : cell;
        TextBox input = UI.FocusKey(UI.Field(field, L.T("Nessuno"), 110, true), "budget-" + category.Id);
        UI.AutomationName(input, L.F("Budget di %@", category.Name));
        UI.OnCommit(input, text =>
        {
            // A null result means the text was accepted; only then is the stored rejection
            // dropped, otherwise the typed text and reason replace any earlier one.
            string? failure = Model.SetBudget(text, category.Id);
            if (failure is null) rejected.Remove(category.Id);
            else rejected[category.Id] = (text, failure);
            // The rebuild re-reads the saved budget and the rejection map, so the row shows either
            // the new value or the error line.
            Refresh();
        });
        TextBlock spending = UI.Tip(UI.Amount(Fmt.Currency(Model.MonthSpending(category.Id)), "SecondaryTextBrush", 14, false), L.T("Speso nel mese"));
        VStack content = UI.VStack(8, UI.HStack(12, UI.Fill(Parts.Category(category, 22)), spending, input));
        // Only categories with a budget get a meter; without one the row shows just the spending
        // and the empty field.
        if (status is not null) content.Children.Add(Meter(status));
        if (bad) content.Children.Add(UI.Error(item.Reason));
        content.Margin = new Thickness(0, 4, 4, 4);
        return content;
    }

    /// <summary>Barra di avanzamento, più la riga di stato con icona del livello e importi.</summary>
    static VStack Meter(BudgetStatus status)
    {
        (Color color, string symbol) = status.Level switch
        {
            BudgetLevel.Warning => (Warning, "exclamationmark.circle.fill"),
            BudgetLevel.Over => (Critical, "exclamationmark.triangle.fill"),
            _ => (Good, "checkmark.circle.fill"),
        };
        string budget = Fmt.Currency(status.Budget);
        // Remaining is negative once over budget, so it is negated to show the overrun as a
        // positive amount: a budget of 100 with 130 spent shows "Superato di 30".
        string line = status.Level == BudgetLevel.Over
            ? L.F("Superato di %@ · budget %@", Fmt.Currency(-status.Remaining), budget)
            : L.F("%@ del budget di %@ · restano %@", Fmt.Percent(status.Fraction, false), budget, Fmt.Currency(status.Remaining));
        var info = UI.HStack(6, UI.WithMargin(UI.Icon(symbol, 12, new SolidColorBrush(color)), 0, 1, 0, 0), UI.Fill(UI.Caption(line)));
        info.AlignTop = true;
        return UI.VStack(6, UI.Progress(status.Fraction, new SolidColorBrush(color), 6, null, 6), info);
    }
}
