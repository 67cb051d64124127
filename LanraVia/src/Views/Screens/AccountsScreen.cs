/*
 * Shows every account with its icon, name, transaction count and current balance, followed by a
 * total row, and opens an editor window to create or change one. Balances come from the model's
 * precomputed AccountBalances dictionary, and counts come from the ledger. Creating, updating and
 * deleting all go through the model, which returns an error string on failure or null on success.
 * The screen puts a delete failure into Model.ErrorMessage. The editor shows a failure in its own
 * error line and stays open.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using static LanraVia.Infrastructure.UI;

namespace LanraVia.Views.Screens;

/// <summary>The accounts or cards, each with its balance.</summary>
public sealed class AccountsScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        var addButton = UI.Tip(Parts.AddButton(L.T("Nuovo conto"), () => new AccountEditorWindow(Model, null).ShowOver(Main)), L.T("Nuovo conto o carta"));
        // The dictionary is read once and used for both the rows and the total, so an account with
        // no entry shows 0 rather than throwing.
        var balances = Model.AccountBalances;
        var rows = Ledger.Accounts.Select(account =>
        {
            var name = HStack(8, new TextBlock { Text = account.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                account.IsMain ? Caption(L.T("Principale")) : null);
            var delete = Parts.IconAction("trash", L.T("Elimina"), () => ConfirmDeletion(account));
            // The main account can't be deleted, so its button is disabled, and ShowOnDisabled
            // keeps the explanatory tooltip visible on the disabled control.
            if (account.IsMain) { delete.IsEnabled = false; delete.ToolTip = L.T("Il conto principale non si può eliminare."); ToolTipService.SetShowOnDisabled(delete, true); }
            return (UIElement)HStack(12, new IconBadge { Symbol = account.Symbol, Tint = Tints.Green, Size = 24 }, UI.Fill(name),
                Secondary(L.F("%lld movimenti", Ledger.TransactionCountInAccount(account.Id)), 12),
                Balance(balances.GetValueOrDefault(account.Id)),
                HStack(4, Parts.IconAction("pencil", L.T("Modifica"), () => new AccountEditorWindow(Model, account).ShowOver(Main)), delete));
        }).ToList();
        // Sums the same dictionary the rows use, so the total always matches the column above. For
        // example, balances of 1200 and -300 give 900.
        var total = Ledger.Accounts.Sum(account => balances.GetValueOrDefault(account.Id));
        rows.Add(HStack(12,
            UI.Fill(Text(L.T("Totale"), bold: true)),
            Balance(total, bold: true),
            new Border { Width = 68 })); // as wide as the rows' buttons, so the money columns line up with the ones above
        return Parts.Page(Parts.Block(Parts.SectionHeader(L.T("Saldo attuale"), null, addButton),
            Parts.ListCard(rows), L.T("Il saldo è il saldo iniziale più tutti i movimenti del conto.")));
    }

    /// <summary>
    /// Centred text with a 100-pixel minimum width keeps every balance, including the bold total,
    /// in one aligned column.
    /// </summary>
    private static TextBlock Balance(decimal balance, bool bold = false)
    {
        var amount = Amount(Fmt.Currency(balance), null, 14, bold);
        amount.TextAlignment = System.Windows.TextAlignment.Center; amount.MinWidth = 100;
        return amount;
    }

    /// <summary>
    /// The prompt shows the account's current transaction count. Cancelling returns before anything
    /// changes, and a non-null result from DeleteAccount is a failure message for the screen.
    /// </summary>
    private void ConfirmDeletion(Account account)
    {
        if (!Dialogs.Confirm(Main, L.F("Eliminare «%@»?", account.Name),
            L.F("I suoi %lld movimenti e le sue ricorrenze passano al conto principale.", Ledger.TransactionCountInAccount(account.Id)),
            L.T("Elimina"), destructive: true)) return;
        if (Model.DeleteAccount(account.Id) is { } message) Model.ErrorMessage = message;
    }
}

/// <summary>Add or edit an account or card: the name, the opening balance, the low-balance alert and the icon.</summary>
public sealed class AccountEditorWindow : SheetWindow
{
    /// <summary>
    /// Null means the window creates a new account, and otherwise it edits this one.
    /// </summary>
    private readonly Core.Account? account;
    private readonly LedgerViewModel model;
    /// <summary>
    /// Starts as the account's icon (or a default), is rewritten by the symbol grid's callback, and
    /// is only read when saving.
    /// </summary>
    private string symbol;
    private readonly System.Windows.Controls.TextBlock error;
    private readonly System.Windows.Controls.TextBox opening;
    private readonly System.Windows.Controls.TextBox threshold;
    private readonly System.Windows.Controls.TextBox name;

    public AccountEditorWindow(LedgerViewModel model, Account? account)
    {
        this.account = account; this.model = model;
        Width = 480;
        Title = (account?.Name ?? L.T("Nuovo conto")) + " – LanraVia";
        symbol = account?.Symbol ?? "creditcard";
        name = Field(account?.Name ?? "", L.T("Per esempio Carta di credito"), null, false);
        AutomationName(name, L.T("Nome"));
        // A zero opening balance is shown as an empty field so the placeholder appears, and an
        // empty field is read back as 0 on save.
        opening = Field(account is null || account.OpeningBalance == 0 ? "" : Fmt.Editable(account.OpeningBalance, 0, 2), L.T("0,00"), null, true);
        AutomationName(opening, L.T("Saldo iniziale (€)"));
        // No threshold is shown as an empty field, which saves as null, meaning no alert.
        threshold = Field(account?.LowBalanceThreshold is { } value ? Fmt.Editable(value, 0, 2) : "", L.T("Nessun avviso"), null, true);
        AutomationName(threshold, L.T("Avvisami se il saldo scende sotto (€)"));
        error = Parts.ErrorLine();

        var fields = Parts.Section(null, L.T("Il saldo del conto prima del primo movimento registrato qui. Per una carta di " +
            "credito con un debito, scrivilo con il meno."),
            FormRow(L.T("Nome"), name, Parts.LabelWidth), FormRow(L.T("Saldo iniziale (€)"), opening, Parts.LabelWidth),
            model.Allows(PaidFeature.SmartAlerts) ? FormRow(L.T("Avvisami se il saldo scende sotto (€)"), threshold, Parts.LabelWidth) : null,
            error);
        var body = VStack(20, fields, Parts.Block(Parts.SectionHeader(L.T("Simbolo")),
            Card(Parts.SymbolGrid(Account.SymbolChoices, symbol, choice => symbol = choice, columns: 9), 16)));
        SetBody(body,
            Button(L.T("Annulla"), Close, "DialogButton"),
            Primary(account is null ? L.T("Crea") : L.T("Salva"), () =>
            {
                var balanceText = opening.Text.Trim();
                // ParseSignedAmount yields null for text it can't read, which stops the save with
                // an error. Empty text bypasses the parser and counts as 0.
                if ((balanceText.Length == 0 ? 0m : CsvImporter.ParseSignedAmount(balanceText)) is not { } parsedBalance)
                { ShowError(L.T("Scrivi il saldo come importo, per esempio 1.250,00 o -300.")); return; }
                var thresholdText = threshold.Text.Trim();
                var lowThreshold = thresholdText.Length > 0 ? CsvImporter.ParseSignedAmount(thresholdText) : null;
                // Only non-empty text that fails to parse is an error, because an empty threshold
                // is a valid "no alert".
                if (thresholdText.Length > 0 && lowThreshold is null)
                { ShowError(L.T("Scrivi la soglia come importo, per esempio 200.")); return; }
                // Creating or updating is chosen by whether an account was passed in. The window
                // closes only when the model reports no failure.
                var failure = account is null
                    ? model.AddAccount(name.Text, symbol, parsedBalance, lowThreshold)
                    : model.UpdateAccount(account.Id, name.Text, symbol, parsedBalance, lowThreshold);
                if (failure is not null) ShowError(failure);
                else Close();
            }));
        Loaded += (_, _) => name.Focus();
    }

    private void ShowError(string message) => Parts.ShowError(error, message);
}
