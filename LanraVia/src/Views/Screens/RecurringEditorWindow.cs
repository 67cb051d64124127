/*
 * Builds the form for a new or existing recurring rule. Each field starts from the rule or from a
 * default and is kept in a local or field that the pickers' callbacks update. On Save, those
 * values are copied onto the rule record and passed to model.SaveRecurringRule, which returns an
 * error text or null.
 */
using System.Windows.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;
using static UI;

/// <summary>Editor of a recurring movement: what, how much, how often, from when and until when.</summary>
public sealed partial class RecurringEditorWindow
{
    public RecurringEditorWindow(LedgerViewModel model, RecurringRule? rule)
    {
        this.model = model;
        this.rule = rule;
        Width = 480;
        Title = (rule is null ? L.T("Nuova ricorrenza") : L.T("Ricorrenza")) + " – LanraVia";

        kind = rule?.Kind ?? TransactionKind.Expense;
        accountId = rule?.AccountId ?? Account.MainId;
        transferTo = rule?.TransferToAccountId;
        // For a new rule the category defaults to the first category of the expense kind, or to an
        // empty id when that kind has none.
        categoryId = rule?.CategoryId ?? model.Ledger.CategoriesFor(kind).FirstOrDefault()?.Id ?? "";
        what = new ContentControl { Focusable = false };
        // Read when saving; the pickers below write them back.
        var frequency = rule?.Frequency ?? Frequency.Monthly;
        var start = rule?.StartDate ?? Cal.Midday(model.Now);
        var hasEnd = rule?.EndDate is not null;
        // The end date defaults to one year after the start and keeps its value while hidden; it
        // is written only when the toggle is on.
        var end = rule?.EndDate ?? start.AddYears(1);

        var modes = new List<(int, string)> { (0, L.T("Uscita")), (1, L.T("Entrata")) };
        if (model.CanTransfer) modes.Add((2, L.T("Giroconto")));
        // Segment 2 is chosen when the rule transfers, 1 for income and 0 otherwise.
        var mode = Segmented(modes, transferTo != null ? 2 : kind == TransactionKind.Income ? 1 : 0, SetMode);
        var amount = Field(rule is null ? "" : Fmt.Editable(rule.Amount), L.T("0,00"), null, true);
        var note = Field(rule?.Note ?? "", L.T("Facoltativa"));
        var repeat = Picker(new[]
        {
            (Frequency.Weekly, L.T("Ogni settimana")), (Frequency.Monthly, L.T("Ogni mese")),
            (Frequency.Quarterly, L.T("Ogni tre mesi")), (Frequency.Yearly, L.T("Ogni anno")),
        }, frequency, value => frequency = value);
        // Date callbacks store the chosen day at midday, matching the start default built with
        // Cal.Midday.
        var endRow = FormRow(L.T("Fine"), Date(end, value => end = Cal.Midday(value)), Parts.LabelWidth).Hidden(!hasEnd);
        var error = Parts.ErrorLine();
        RebuildWhat();

        var section = Parts.Section(null, null,
            mode,
            FormRow(L.T("Importo (€)"), amount, Parts.LabelWidth),
            what,
            FormRow(L.T("Nota"), note, Parts.LabelWidth),
            FormRow(L.T("Ripeti"), repeat, Parts.LabelWidth),
            FormRow(L.T("Dal"), Date(start, value => start = Cal.Midday(value)), Parts.LabelWidth),
            Toggle(L.T("Ha una data di fine"), hasEnd, value => endRow.Hidden(!(hasEnd = value))),
            endRow,
            error);

        SetBody(section, Button(L.T("Annulla"), Close), Primary(L.T("Salva"), () =>
        {
            // An amount AmountParser cannot turn into a value keeps the window open with the error
            // shown.
            if (AmountParser.Parse(amount.Text) is not { } value)
            {
                Parts.ShowError(error, L.T("Scrivi un importo maggiore di zero, per esempio 12,50."));
                return;
            }
            // Editing keeps the id and the generation cursor, so nothing already made is made again.
            var saved = (rule ?? new RecurringRule()) with
            {
                Kind = kind, Amount = value, AccountId = accountId, TransferToAccountId = transferTo,
                CategoryId = transferTo is null ? categoryId : TransactionCategory.TransferId,
                Note = note.Text.Trim(), Frequency = frequency, StartDate = start, EndDate = hasEnd ? end : null,
            };
            // A non-null result is an error text shown in the form; the window closes only when
            // saving returns null.
            if (model.SaveRecurringRule(saved) is { } failure) Parts.ShowError(error, failure);
            else Close();
        }));

        // Puts the caret in the amount once the window is loaded.
        Loaded += (_, _) => amount.Focus();
    }
}
