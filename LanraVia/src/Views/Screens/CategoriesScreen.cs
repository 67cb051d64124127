namespace LanraVia.Views.Screens;

using System.Windows;
using System.Windows.Controls;
using Controls;
using Core;
using Infrastructure;
using ViewModels;

/// <summary>
/// Categorie: conteggio movimenti per categoria (chiave = id), una sezione per tipo, ogni categoria nel suo
/// simbolo. Le predefinite non si toccano e il pulsante cede il posto a uno spazio alla larghezza del trio.
/// </summary>
public sealed class CategoriesScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    /// <summary>Movimenti per categoria, rileggendo l'intero elenco spese ed entrate (qui non serve il filtro della data).</summary>
    Dictionary<string, int> counts = [];

    protected override UIElement Build()
    {
        // Counts are rebuilt from every transaction on each build, so the figures follow edits
        // made elsewhere without extra bookkeeping.
        counts = Ledger.Transactions.CountBy(transaction => transaction.CategoryId).ToDictionary();
        Button add = Parts.AddButton(L.T("Nuova categoria"), () => new CategoryEditorWindow(Model, null).ShowOver(Main));
        return Parts.Page(
            Section(L.T("Uscite"), TransactionKind.Expense, add),
            Section(L.T("Entrate"), TransactionKind.Income));
    }

    VStack Section(string title, TransactionKind kind, UIElement? action = null)
        => Parts.Block(Parts.SectionHeader(title, null, action), Parts.ListCard(Ledger.CategoriesFor(kind).Select(Row)), null);

    HStack Row(TransactionCategory category)
    {
        HStack details = Parts.Category(category, 22);
        if (!category.IsCustom) details.Children.Add(UI.Caption(L.T("Predefinita")));
        // Fisso alla larghezza del trio per allineare le righe.
        return UI.HStack(12, UI.Fill(details), UI.Secondary(L.F("%lld movimenti", counts.GetValueOrDefault(category.Id)), 12), category.IsCustom
            ? Parts.RowActions(() => new CategoryEditorWindow(Model, category).ShowOver(Main), () => ConfirmDeletion(category), null)
            : new Border { Width = 68 });
    }

    /// <summary>Eliminazione con i suoi movimenti spostati alla categoria di riserva del suo tipo.</summary>
    void ConfirmDeletion(TransactionCategory category)
    {
        // The fallback name only fills in the confirmation text; if that category is missing the
        // message shows an empty name.
        string fallback = Ledger.Category(TransactionCategory.FallbackId(category.Kind))?.Name ?? "";
        int moved = Ledger.TransactionCount(category.Id);
        if (!Dialogs.Confirm(Main, L.F("Eliminare «%@»?", category.Name), L.F("I suoi %lld movimenti passano a «%@». Il suo budget viene tolto.", moved, fallback), L.T("Elimina"), true)) return;
        // A failed deletion is reported through the model's error message rather than by reopening
        // the dialog.
        if (Model.DeleteCategory(category.Id) is { } failure) Model.ErrorMessage = failure;
    }
}
