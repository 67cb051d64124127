/*
 * Shows the recurring movement rules as a scrolling list, or an empty-state prompt when there are
 * none. Each row shows a transfer badge or the rule's category, an amount coloured by kind, a
 * caption built by Details, and edit and delete actions. Edit opens RecurringEditorWindow over the
 * main window, with null meaning a new rule. The editor keeps the chosen kind, category, source
 * account and transfer destination in fields. SetMode changes them together, and RebuildWhat then
 * redraws the pickers inside the `what` container to match.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;
using static UI;

/// <summary>Versamenti, stipendio, abbonamenti: i movimenti che tornano da soli.</summary>
public sealed class RecurringScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        // With no rules, the empty state's only action opens the editor for a new rule.
        if (Ledger.RecurringRules.Count == 0)
        {
            return Empty("arrow.triangle.2.circlepath", L.T("Nessun movimento ricorrente"),
                L.T("Affitto, stipendio, abbonamenti: LanraVia li registra da solo quando arriva la data."),
                Primary(L.T("Nuova ricorrenza"), () => Edit(null)));
        }

        var rows = Ledger.RecurringRules.Select(rule =>
        {
            var category = Ledger.Category(rule.CategoryId);
            // A rule counts as a transfer exactly when TransferToAccountId is set; only
            // non-transfers get their category badge.
            var head = rule.TransferToAccountId != null
                ? HStack(8, new CategoryBadge { Symbol = "arrow.left.arrow.right", Tint = Theme.Brush("TransferBrush"), Size = 22 }, Text(L.T("Giroconto")))
                : Parts.Category(category, 22);
            // Transfers show the bare amount. Income stays positive and any other kind is negated,
            // so an expense of 50 appears as -50 in the expense brush.
            var amount = rule.TransferToAccountId != null
                ? Amount(Fmt.Currency(rule.Amount))
                : Amount(Fmt.CurrencySigned(rule.Kind == TransactionKind.Income ? rule.Amount : -rule.Amount),
                    rule.Kind == TransactionKind.Income ? "IncomeBrush" : "ExpenseBrush");
            // The caption's 30 left margin equals the 22 badge size plus the 8 spacing of the
            // transfer heading, so it sits under the label text.
            return HStack(12,
                UI.Fill(VStack(2, head, UI.WithMargin(Caption(Details(rule)), 30, 0, 0, 0))),
                amount,
                Parts.RowActions(() => Edit(rule), () => Model.DeleteRecurringRule(rule.Id), L.T("Elimina la ricorrenza; i movimenti già creati restano")));
        });

        return Parts.Page(Parts.Block(Parts.SectionHeader(L.F("%lld ricorrenze", Ledger.RecurringRules.Count), null, Parts.AddButton(L.T("Nuova ricorrenza"), () => Edit(null))), Parts.ListCard(rows)));
    }

    private void Edit(RecurringRule? rule) => new RecurringEditorWindow(Model, rule).ShowOver(Main);

    /// <summary>
    /// Builds the caption from the note (skipped when empty), the frequency text, and the next date
    /// or "terminata". For transfers it adds "from → to"; otherwise it adds the account name. The
    /// parts are joined with " · ", e.g. "Affitto · ogni mese, il giorno 5 · prossimo …".
    /// </summary>
    private string Details(RecurringRule rule)
    {
        var parts = new List<string>();
        if (rule.Note.Length > 0) parts.Add(rule.Note);
        parts.Add(RecurringEditorWindow.Describe(rule.Frequency, rule.StartDate));
        // NextOccurrence is measured from Model.Now; a null result marks the rule as ended.
        parts.Add(rule.NextOccurrence(Model.Now) is { } next ? L.F("prossimo %@", Fmt.DateAbbreviated(next)) : L.T("terminata"));
        if (rule.TransferToAccountId is { } destination)
        {
            // An account that can't be found contributes an empty name rather than hiding the
            // transfer line.
            var from = Ledger.FindAccount(rule.AccountId)?.Name ?? "";
            var to = Ledger.FindAccount(destination)?.Name ?? "";
            parts.Add($"{from} → {to}");
        }
        else if (Model.ShowsAccounts && Ledger.FindAccount(rule.AccountId) is { } account)
        {
            parts.Add(account.Name);
        }
        return string.Join(" · ", parts);
    }
}

public sealed partial class RecurringEditorWindow : SheetWindow
{
    private readonly LedgerViewModel model;
    private readonly RecurringRule? rule;
    /// <summary>
    /// Host whose content RebuildWhat replaces wholesale each time.
    /// </summary>
    private readonly ContentControl what;
    private TransactionKind kind;
    private string categoryId;
    private string accountId;
    /// <summary>
    /// A non-null value puts the editor in transfer mode.
    /// </summary>
    private string? transferTo;

    /// <summary>«ogni mese, il giorno 5».</summary>
    public static string Describe(Frequency frequency, DateTime start) => frequency switch
    {
        Frequency.Weekly => L.F("ogni %@", Fmt.Weekday(start)),
        Frequency.Quarterly => L.F("ogni tre mesi, il giorno %lld", start.Day),
        Frequency.Yearly => L.F("ogni anno, il %@", Fmt.DayMonth(start)),
        _ => L.F("ogni mese, il giorno %lld", start.Day),
    };

    /// <summary>
    /// Mode 2 is a transfer, 1 is income, and anything else is expense. With only one account no
    /// destination is found, transferTo stays null, and the category pickers are shown instead.
    /// </summary>
    private void SetMode(int mode)
    {
        if (mode == 2)
        {
            kind = TransactionKind.Expense;
            transferTo = model.Ledger.Accounts.FirstOrDefault(account => account.Id != accountId)?.Id;
        }
        else
        {
            transferTo = null;
            kind = mode == 1 ? TransactionKind.Income : TransactionKind.Expense;
            var categories = model.Ledger.CategoriesFor(kind);
            // Keeps the current category if it suits the new kind; otherwise it falls to the first
            // one, or "" if the kind has none.
            if (!categories.Any(category => category.Id == categoryId)) categoryId = categories.FirstOrDefault()?.Id ?? "";
        }
        RebuildWhat();
    }

    private void RebuildWhat()
    {
        var stack = new VStack { Spacing = 12 };
        if (transferTo != null)
        {
            stack.Children.Add(FormRow(L.T("Da"),
                AccountPicker(model.Ledger.Accounts, accountId, id =>
                {
                    accountId = id;
                    // If the new source equals the destination, the destination moves to another
                    // account so the two never match.
                    if (transferTo == id) transferTo = model.Ledger.Accounts.FirstOrDefault(account => account.Id != id)?.Id;
                    // The rebuild is queued rather than run at once, so the picker raising this
                    // callback isn't replaced mid-handler. It refreshes the destination list,
                    // which excludes the source.
                    Dispatcher.BeginInvoke(RebuildWhat);
                }), Parts.LabelWidth));
            stack.Children.Add(FormRow(L.T("Verso"),
                AccountPicker(model.Ledger.Accounts.Where(account => account.Id != accountId), transferTo!, id => transferTo = id), Parts.LabelWidth));
        }
        else
        {
            // Category and account choices only update fields, since neither changes which pickers
            // are shown.
            stack.Children.Add(FormRow(L.T("Categoria"), CategoryPicker(model.Ledger.CategoriesFor(kind), categoryId, id => categoryId = id), Parts.LabelWidth));
            if (model.ShowsAccounts)
                stack.Children.Add(FormRow(L.T("Conto"), AccountPicker(model.Ledger.Accounts, accountId, id => accountId = id), Parts.LabelWidth));
        }
        what.Content = stack;
    }
}
