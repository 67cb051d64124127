/*
 * Dialog for creating or editing a loan. Each input lives in a local that lambdas capture. draft
 * builds a Loan from those values, refresh runs draft to update the duration text and the
 * installment/interest preview, and Save runs draft again before calling model.SaveLoan. Text
 * edits, the duration buttons and the date picker all call refresh, so the preview follows every
 * input. Failures appear in the error text block and the window stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

/// <summary>
/// Create/edit loan with live amortization preview.
/// </summary>
public sealed class LoanEditorWindow : SheetWindow
{
    private const double LabelWidth = Parts.LabelWidth;

    public LoanEditorWindow(LedgerViewModel model, Loan? existing)
    {
        Title = L.T("Prestito o mutuo");

        // The id stays fixed for the window's lifetime, so Save looks up the stored loan's
        // recurring rule under the same id it saves.
        var id = existing?.Id ?? Guid.NewGuid();
        var name = new TextBox { Width = 240, Text = existing?.Name ?? "" };
        // A principal that is not positive shows as empty rather than 0.
        var principal = new TextBox
        {
            Width = 240,
            Text = existing is { Principal: > 0 }
                ? existing.Principal.ToString("0.##", L.Culture)
                : ""
        };
        var rate = new TextBox { Width = 240, Text = existing?.AnnualRate.ToString("0.##", L.Culture) ?? "" };
        // A new loan starts at 240 months, and the value never goes below 1.
        int months = Math.Max(existing?.Months ?? 240, 1);
        var duration = new TextBlock { Foreground = Theme.Brush("SecondaryTextBrush"), VerticalAlignment = VerticalAlignment.Center };
        // A new loan's first payment defaults to one month from today.
        var firstPayment = existing?.FirstPayment ?? DateTime.Today.AddMonths(1);
        // Hidden until draft succeeds, so no preview appears for incomplete input.
        var preview = new VStack { Spacing = 4, Visibility = Visibility.Collapsed };
        var installment = new TextBlock();
        var interest = new TextBlock();
        preview.Children.Add(UI.FormRow(L.T("Rata"), installment, LabelWidth));
        preview.Children.Add(UI.FormRow(L.T("Interessi totali"), interest, LabelWidth));

        // A new loan defaults to the first account, which requires the ledger to hold at least one
        // account.
        string accountId = existing?.AccountId ?? model.Ledger.Accounts[0].Id.ToString();
        // A new loan takes its category from the default on a freshly constructed Loan.
        string categoryId = existing?.CategoryId ?? new Loan().CategoryId;
        bool createRecurring = false;
        var options = new VStack { Spacing = 8, Visibility = Visibility.Collapsed };
        var error = new TextBlock();

        // Builds a loan from the current inputs, or null when the principal is not positive or the
        // rate cannot be parsed. It is shared by the preview and Save, so both see the same
        // values.
        Func<Loan?> draft = () =>
        {
            decimal? amount = AmountParser.Parse(principal.Text);
            if (amount is not (> 0) || months <= 0)
            {
                return null;
            }
            // An empty rate counts as 0, so an interest-free loan is valid; non-empty text that
            // fails to parse yields null.
            decimal? parsedRate = AmountParser.Parse(rate.Text.Trim().Length == 0 ? "0" : rate.Text);
            if (parsedRate is not { } rateValue)
            {
                return null;
            }
            // RecurringRuleId is left unset here and filled in by Save.
            return new Loan
            {
                Id = id,
                Name = name.Text,
                Principal = amount.Value,
                AnnualRate = rateValue,
                Months = months,
                FirstPayment = firstPayment,
                AccountId = accountId,
                CategoryId = categoryId,
            };
        };

        Action refresh = () =>
        {
            // Shows months together with years to one decimal in L.Culture: 30 months gives 2.5
            // years.
            duration.Text = L.F("Durata in mesi: %lld (anni: %@)", months,
                (months / 12.0).ToString("0.#", L.Culture));
            var item = draft();
            preview.Visibility = item is null ? Visibility.Collapsed : Visibility.Visible;
            if (item is null) return;
            installment.Text = Fmt.Currency(item.Installment);
            interest.Text = Fmt.Currency(item.TotalInterest());
        };

        // Clamps the duration to 1 to 480 months: 475 + 12 gives 480, and 5 − 12 gives 1.
        Action<int> adjust = delta =>
        {
            months = Math.Clamp(months + delta, 1, 480);
            refresh();
        };
        // Principal and rate changes refresh the preview on every keystroke.
        principal.TextChanged += (_, _) => refresh();
        rate.TextChanged += (_, _) => refresh();

        // The picker writes the chosen date into the captured firstPayment, which the next draft
        // uses.
        var maturityPicker = UI.WithWidth(UI.Date(firstPayment, date =>
        {
            firstPayment = date;
            refresh();
        }), LabelWidth);

        // Offers only expense categories; the callback overwrites the captured categoryId.
        var categoryCombo = UI.WithWidth(UI.CategoryPicker(model.Ledger.CategoriesFor(TransactionKind.Expense),
            categoryId,
            value => categoryId = value), LabelWidth - 40);
        // A new loan passes null as the preselection, although accountId already holds the first
        // account's id.
        var accountCombo = UI.WithWidth(UI.AccountPicker(model.Ledger.Accounts, existing?.AccountId,
            value => accountId = value), LabelWidth - 40);

        var recurringToggle = new CheckBox { IsChecked = false, Content = L.T("Registra la rata come movimento ricorrente") };
        // The checkbox drives both the flag passed to SaveLoan and the visibility of the options
        // block.
        recurringToggle.Checked += (_, _) =>
        {
            createRecurring = true;
            options.Visibility = Visibility.Visible;
        };
        recurringToggle.Unchecked += (_, _) =>
        {
            createRecurring = false;
            options.Visibility = Visibility.Collapsed;
        };

        // The first refresh fills the duration text and preview before the window is shown.
        refresh();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = L.T("Prestito o mutuo"), Style = UI.Style("TitleText") },
                new TextBlock
                {
                    Text = L.T("Tasso annuo % (TAN). Il tasso annuo effettivo (TAEG) include spese."),
                    Foreground = Theme.Brush("SecondaryTextBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 12),
                },
                LoanRow(LabelWidth, L.T("Nome"), name),
                LoanRow(LabelWidth, L.T("Data di inizio"), new TextBlock { Text = L.T("Inizio ammortamento") }),
                new DockPanel { LastChildFill = false, Children =
                {
                    new TextBlock { Width = LabelWidth, Text = L.T("Inizio ammortamento") },
                    maturityPicker,
                } },
                LoanRow(LabelWidth, L.T("Capitale (€)"), principal),
                LoanRow(LabelWidth, L.T("Tasso annuo (%)"), rate),
                new DockPanel { LastChildFill = false, Children =
                {
                    new TextBlock { Width = LabelWidth, Text = L.T("Durata") },
                    new StackPanel { Orientation = Orientation.Horizontal, Children =
                    {
                        UI.WithMargin(UI.Button("−12", () => adjust(-12)), right: 2),
                        UI.WithMargin(UI.Button("−", () => adjust(-1)), right: 2),
                        duration,
                        UI.WithMargin(UI.Button("+", () => adjust(1)), left: 2),
                        UI.WithMargin(UI.Button("+12", () => adjust(12)), left: 2),
                    } },
                } },
                LoanRow(LabelWidth, L.T("Categoria"), categoryCombo),
                LoanRow(LabelWidth, L.T("Conto"), accountCombo),
                new Border
                {
                    Background = Theme.Brush("CardBrush"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
                    Child = preview,
                },
                new StackPanel
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        recurringToggle,
                        options,
                        error,
                    },
                },
                new WrapPanel
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        UI.Button(L.T("Annulla"), Close),
                        UI.Primary(L.T("Salva"), () =>
                        {
                            // Save runs draft again so it uses the latest inputs; null means the
                            // principal or rate is invalid.
                            var item = draft();
                            if (item is null)
                            {
                                Parts.ShowError(error, CoreException.Describe(ErrorCode.InvalidLoan));
                                return;
                            }
                            // Copies the recurring rule id from the stored loan with the same id,
                            // so an existing link is kept; a new loan gets null.
                            var updated = item with
                            {
                                RecurringRuleId = model.Ledger.Loans.FirstOrDefault(item => item.Id == id)?.RecurringRuleId,
                            };
                            // SaveLoan returns a message on failure or null on success; only
                            // success closes the window.
                            string? failure = model.SaveLoan(updated, createRecurring);
                            if (failure is not null)
                            {
                                Parts.ShowError(error, failure);
                                return;
                            }
                            Close();
                        }),
                    },
                },
            },
        };

        // Focus goes to the name box once the window has loaded.
        Loaded += (_, _) => name.Focus();
    }

    /// <summary>
    /// Builds a two-column row: the label sits in a fixed-width first column with an 8-unit gap,
    /// and the content fills the remaining column.
    /// </summary>
    private static Grid LoanRow(double labelWidth, string label, UIElement content)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var header = new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(header, 0);
        Grid.SetColumn(content, 1);
        grid.Children.Add(header);
        grid.Children.Add(content);
        return grid;
    }
}
