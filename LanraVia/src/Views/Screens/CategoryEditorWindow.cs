/*
 * Creates or edits one category in a dialog. The constructor builds the form, and the kind
 * selector and symbol grid write their choices into the `kind` and `symbol` fields through
 * callbacks. `Save`, reached from Enter in the name field or the primary button, calls
 * `AddCategory` when there is no existing category and `UpdateCategory` otherwise. It closes the
 * window on a null result and otherwise shows the returned message.
 */
namespace LanraVia.Views.Screens;

using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Controls;
using Core;
using Infrastructure;
using ViewModels;

/// <summary>
/// Editor di una categoria: creazione e modifica assieme, il simbolo scelto dalla tavolozza, il tipo in creazione soltanto.
/// Il nome prende il fuoco all'apertura.
/// </summary>
public sealed class CategoryEditorWindow : SheetWindow
{
    readonly LedgerViewModel model;
    readonly TransactionCategory? existing;
    readonly TextBox name;
    readonly TextBlock error = Parts.ErrorLine();
    /// <summary>
    /// Only the segmented control in create mode assigns this; updates never pass it on.
    /// </summary>
    TransactionKind kind;
    string symbol;

    public CategoryEditorWindow(LedgerViewModel model, TransactionCategory? existing)
    {
        this.model = model;
        this.existing = existing;
        symbol = existing?.Symbol ?? "tag";
        Title = (existing is null ? L.T("Nuova categoria") : existing.Name) + " – LanraVia";
        Width = 480;
        name = UI.OnEnter(UI.Field(existing?.Name ?? "", L.T("Nome")), Save);
        // When editing, the kind row is null, so an existing category's kind cannot be changed
        // here.
        VStack form = Parts.Section(null, null, rows: [
            UI.FormRow(L.T("Nome"), name),
            existing is null ? UI.FormRow(L.T("Tipo"), UI.Segmented([(TransactionKind.Expense, L.T("Uscita")), (TransactionKind.Income, L.T("Entrata"))], kind, value => kind = value)) : null,
            error]);
        UniformGrid grid = Parts.SymbolGrid(TransactionCategory.SymbolChoices, symbol, choice => symbol = choice, 9);
        VStack content = UI.VStack(20, form, Parts.Block(Parts.SectionHeader(L.T("Simbolo")), UI.Card(grid)));
        SetBody(content,
            UI.Button(L.T("Annulla"), Close, "DialogButton"),
            UI.Primary(existing is null ? L.T("Crea") : L.T("Salva"), Save));
        // Focus waits for Loaded so the field is already in the visual tree.
        Loaded += (_, _) => name.Focus();
    }

    void Save()
    {
        string? failure = existing is null
            ? model.AddCategory(name.Text, symbol, kind)
            : model.UpdateCategory(existing.Id, name.Text, symbol);
        // A non-null message keeps the window open, so the user can correct the name.
        if (failure is null) Close();
        else Parts.ShowError(error, failure);
    }
}
