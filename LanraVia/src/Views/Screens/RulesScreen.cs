/*
 * Lists category rules in priority order, with arrows to move a rule up or down, plus a button
 * that runs the rules on existing movements and reports how many moved. RuleEditorWindow edits one
 * rule: a text pattern plus a single picker holding expense categories then income categories
 * under disabled headers. Saving hands a CategoryRule to the model; a returned message is shown in
 * the form, and null closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;
using static UI;

/// <summary>L'ordine delle regole conta: vince la prima che corrisponde.</summary>
public sealed class RulesScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        // With no rules, the empty state explains matching by example and offers to create the
        // first one.
        if (Ledger.CategoryRules.Count == 0)
        {
            return Empty("wand.and.stars", L.T("Nessuna regola"),
                L.T("Per esempio: se la descrizione contiene «Esselunga», la categoria è Spesa alimentare. Le regole valgono per gli import e per i movimenti finiti in «Altre uscite» o «Altre entrate»."),
                Primary(L.T("Nuova regola"), () => Edit(null)));
        }

        var rules = Ledger.CategoryRules;
        // The index disables arrows at the ends. With three rules, row 0 can't move up and row 2
        // can't move down; the other arrows move the rule by -1 or +1.
        var rows = rules.Select((rule, index) =>
        {
            var up = Parts.IconAction("chevron.up", L.T("Sposta su"), () => Model.MoveCategoryRule(rule.Id, -1));
            up.IsEnabled = index > 0;
            var down = Parts.IconAction("chevron.down", L.T("Sposta giù"), () => Model.MoveCategoryRule(rule.Id, 1));
            down.IsEnabled = index < rules.Count - 1;

            return HStack(12,
                new TextBlock { Text = "«" + rule.Pattern + "»", Style = Style("BodyStrongText"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                Icon("arrow.right", 12, "SecondaryTextBrush"),
                UI.Fill(Parts.Category(Ledger.Category(rule.CategoryId), 22)),
                HStack(4, up, down),
                Parts.RowActions(() => Edit(rule), () => Model.DeleteCategoryRule(rule.Id)));
        });

        // ApplyCategoryRules returns the number of movements recategorised, which is reported in a
        // message box.
        var apply = Button(L.T("Applica ai movimenti in «Altre uscite» e «Altre entrate»"), () =>
        {
            var moved = Model.ApplyCategoryRules();
            Dialogs.Message(Main, L.F("Movimenti spostati in una nuova categoria: %lld.", moved), L.T("Regole applicate"));
        }, "DialogButton");
        apply.HorizontalAlignment = HorizontalAlignment.Left;

        return Parts.Page(
            Parts.Block(Parts.SectionHeader(L.F("%lld regole", rules.Count), null, Parts.AddButton(L.T("Nuova regola"), () => Edit(null))),
                Parts.ListCard(rows), L.T("Vale la prima regola che corrisponde: usa le frecce per cambiare l'ordine.")),
            apply);
    }

    private void Edit(CategoryRule? rule) => new RuleEditorWindow(Model, rule).ShowOver(Main);
}

public sealed class RuleEditorWindow : SheetWindow
{
    public RuleEditorWindow(LedgerViewModel model, CategoryRule? rule)
    {
        Width = 480;
        Title = (rule == null ? L.T("Nuova regola") : L.T("Modifica")) + " – LanraVia";
        // Starts from the rule's own category; for a new rule it uses the first expense category,
        // or "" if there is none.
        var categoryId = rule?.CategoryId ?? model.Ledger.CategoriesFor(TransactionKind.Expense).FirstOrDefault()?.Id ?? "";

        var pattern = Field(rule?.Pattern ?? "", L.T("Per esempio esselunga"));
        AutomationName(pattern, L.T("Se la descrizione contiene"));
        var picker = CategoryPicker([.. model.Ledger.CategoriesFor(TransactionKind.Expense), .. model.Ledger.CategoriesFor(TransactionKind.Income)], categoryId, id => categoryId = id);
        // Headers are inserted in this order on purpose. With 4 expense categories, "Entrate" goes
        // in at index 4, and inserting "Uscite" at 0 then shifts it to 5, directly after the
        // expenses. Reversing the two inserts would place "Entrate" one slot too early.
        picker.Items.Insert(model.Ledger.CategoriesFor(TransactionKind.Expense).Count, Header(L.T("Entrate")));
        picker.Items.Insert(0, Header(L.T("Uscite")));

        var error = Parts.ErrorLine();
        var body = Parts.Section(null, L.T("Maiuscole e accenti non contano. La regola vale per i movimenti dello stesso tipo della categoria."),
            FormRow(L.T("Se la descrizione contiene"), pattern, labelWidth: Parts.LabelWidth),
            FormRow(L.T("La categoria è"), picker, labelWidth: Parts.LabelWidth),
            error);

        SetBody(body,
            Button(L.T("Annulla"), Close, "DialogButton"),
            Primary(rule == null ? L.T("Crea") : L.T("Salva"), () =>
            {
                // Editing keeps the rule's Id and creating uses a fresh Guid. A non-null message
                // keeps the window open with the error shown.
                var message = model.SaveCategoryRule(new CategoryRule(rule?.Id ?? Guid.NewGuid(), pattern.Text, categoryId));
                if (message != null) { Parts.ShowError(error, message); return; }
                Close();
            }));

        // Focuses the pattern box once the window has loaded.
        Loaded += (_, _) => pattern.Focus();
    }

    /// <summary>
    /// Headers are disabled and unfocusable, so they can't be selected or reached with the
    /// keyboard.
    /// </summary>
    private static ComboBoxItem Header(string title) => new()
    {
        Content = new TextBlock { Text = title, Style = Style("CaptionText"), FontWeight = FontWeights.SemiBold },
        IsEnabled = false,
        Focusable = false,
    };
}
