using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

/// <summary>
/// Create/edit loan with live amortization preview.
/// </summary>
public sealed class LoanEditorWindow : SheetWindow
{
    private const double LabelWidth = 160;

    public LoanEditorWindow(LedgerViewModel model, Loan? existing)
    {
        Title = Str.Account.LoanEdit;

        // A new loan gets its id now so the draft, the save and the recurring-rule lookup all use
        // the same one.
        var id = existing?.Id ?? Guid.NewGuid();
        var name = new TextBox { Width = 240, Text = existing?.Name ?? "" };
        var principal = new TextBox
        {
            Width = 240,
            Text = existing is { Principal: > 0 }
                ? existing.Principal.ToString("0.##", L.Culture)
                : ""
        };
        var rate = new TextBox { Width = 240, Text = existing?.AnnualRate.ToString("0.##", L.Culture) ?? "" };
        // The term starts at 240 months for a new loan and is never below 1, the same floor the
        // adjust buttons keep.
        int months = Math.Max(existing?.Months ?? 240, 1);
        var duration = new TextBlock { Foreground = Theme.Muted };
        var firstPayment = existing?.FirstPayment ?? DateTime.Today.AddMonths(1);
        var preview = new VStack { Spacing = 4, Visibility = Visibility.Collapsed };
        var installment = new TextBlock();
        var interest = new TextBlock();

        // A new loan defaults to the first ledger account; this throws if the ledger has no
        // accounts.
        string accountId = existing?.AccountId ?? model.Ledger.Accounts[0].Id.ToString();
        string? categoryId = existing?.CategoryId;
        bool createRecurring = false;
        var options = new VStack { Spacing = Theme.Tokens.Spacing.S, Visibility = Visibility.Collapsed };
        var error = new TextBlock();

        // Builds a loan from the current inputs, or null when the principal is not positive or the
        // rate cannot be parsed. It is shared by the preview, the amortization table and Save, so
        // all three see the same values.
        Func<Loan?> draft = () =>
        {
            decimal? amount = AmountParser.Parse(principal.Text);
            if (amount is not (> 0) || months <= 0)
            {
                return null;
            }
            // An empty or blank rate counts as zero, so an interest-free loan still previews and
            // saves.
            decimal? parsedRate = AmountParser.Parse(rate.Text.Trim().Length == 0 ? "0" : rate.Text);
            if (parsedRate is not { } rateValue)
            {
                return null;
            }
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

        // Updates the duration label first so it stays current even when the inputs are invalid
        // and the preview hides.
        Action refresh = () =>
        {
            duration.Text = L.F("Durata in mesi: %lld (anni: %@)", months,
                (months / 12.0).ToString("0.#", L.Culture));
            var item = draft();
            preview.Visibility = item is null ? Visibility.Collapsed : Visibility.Visible;
            if (item is null) return;
            installment.Text = Fmt.Currency(item.Installment);
            interest.Text = Fmt.Currency(item.TotalInterest());
        };

        Action<int> adjust = delta =>
        {
            // The term stays between 1 and 480 months; pressing the 12-month buttons near a bound
            // stops at the bound rather than skipping the step.
            months = Math.Clamp(months + delta, 1, 480);
            refresh();
        };
        principal.TextChanged += (_, _) => refresh();
        rate.TextChanged += (_, _) => refresh();

        var maturityPicker = new MaterialDatePicker
        {
            Value = firstPayment,
            Width = LabelWidth,
        };
        // The closure captures firstPayment, so the draft reads the picked date on its next call.
        maturityPicker.DateChanged += (_, date) =>
        {
            firstPayment = date;
            refresh();
        };

        var categoryCombo = Parts.CategoryCombo(model, TransactionType.Expense,
            existing?.CategoryId, LabelWidth - 40,
            value => categoryId = value);
        var accountCombo = Parts.AccountCombo(model, existing?.AccountId, LabelWidth - 40,
            value => accountId = value);

        var recurringToggle = new CheckBox { IsChecked = false };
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

        // Runs once before the content is built so the duration label and preview match the
        // starting values.
        refresh();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = Str.Account.LoanEdit, Style = (Style)System.Windows.Application.Current.FindResource("L.Title") },
                new TextBlock
                {
                    Text = L.T("Tasso annuo % (TAN). Il tasso annuo effettivo (TAEG) include spese."),
                    Foreground = Theme.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = Theme.Tokens.FontSize.Caption,
                    Margin = new Thickness(0, 0, 0, Theme.Tokens.Spacing.M),
                },
                LoanRow(LabelWidth, Str.Misc.Name, name),
                LoanRow(LabelWidth, Str.Thing.StartDate, new TextBlock { Text = L.T("Inizio ammortamento") }),
                new DockPanel { LastChildFill = false, Children =
                {
                    new TextBlock { Width = LabelWidth, Text = L.T("Inizio ammortamento") },
                    maturityPicker,
                } },
                LoanRow(LabelWidth, Str.Account.LoanPrincipal, principal),
                LoanRow(LabelWidth, Str.Account.LoanRate, rate),
                new DockPanel { LastChildFill = false, Children =
                {
                    new TextBlock { Width = LabelWidth, Text = Str.Account.LoanDuration },
                    new StackPanel { Orientation = Orientation.Horizontal, Children =
                    {
                        new Button { Content = Str.Misc.MinusSymbol, Padding = new Thickness(12, 4, 12, 4), BorderBrush = Theme.Line,
                            Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(0, 0, 2, 0), Cursor = System.Windows.Input.Cursors.Hand, Command = new RelayCommand(() => adjust(-12)) },
                        new Button { Content = "−", Padding = new Thickness(12, 4, 12, 4), BorderBrush = Theme.Line,
                            Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(0, 0, 2, 0), Cursor = System.Windows.Input.Cursors.Hand, Command = new RelayCommand(() => adjust(-1)) },
                        duration,
                        new Button { Content = "+", Padding = new Thickness(12, 4, 12, 4), BorderBrush = Theme.Line,
                            Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(2, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Command = new RelayCommand(() => adjust(1)) },
                        new Button { Content = Str.Misc.PlusSymbol, Padding = new Thickness(12, 4, 12, 4), BorderBrush = Theme.Line,
                            Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(2, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Command = new RelayCommand(() => adjust(12)) },
                    } },
                } },
                LoanRow(LabelWidth, Str.Misc.Category, categoryCombo),
                LoanRow(LabelWidth, Str.Misc.Account, accountCombo),
                new Border
                {
                    Background = Theme.Card, CornerRadius = new CornerRadius(Theme.Tokens.Radius.M), Padding = new Thickness(12),
                    Child = new Parts.Loan.LoanAmortizationTable
                    {
                        ProjectedLoan = draft,
                        Preview = preview,
                        Installment = installment,
                        Interest = interest,
                    },
                },
                new StackPanel
                {
                    Margin = new Thickness(0, Theme.Tokens.Spacing.M, 0, 0),
                    Children =
                    {
                        recurringToggle,
                        options,
                        error,
                    },
                },
                new WrapPanel
                {
                    Margin = new Thickness(0, Theme.Tokens.Spacing.M, 0, 0),
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Parts.TextButton(Str.Misc.Cancel, primary: false, Close),
                        Parts.TextButton(Str.Misc.Save, primary: true, () =>
                        {
                            // The draft is rebuilt on Save, so an invalid principal or rate is
                            // reported here even though the preview just hid.
                            var item = draft();
                            if (item is null)
                            {
                                Parts.ShowError(error, CoreException.Describe(ErrorCode.InvalidAmount));
                                return;
                            }
                            // The recurring rule id is taken from the ledger's current copy of
                            // this loan, keeping an existing link when editing; a new loan gets
                            // null.
                            var updated = item with
                            {
                                RecurringRuleId = model.Ledger.Loans.FirstOrDefault(item => item.Id == id)?.RecurringRuleId,
                            };
                            // A non-null result is an error message; the window stays open so the
                            // user can correct it.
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

        Loaded += (_, _) => name.Focus();
    }

    /// <summary>
    /// Two-column row: a label of fixed width, then content filling the rest.
    /// </summary>
    private static Grid LoanRow(double labelWidth, string label, UIElement content)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var header = new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 0, Theme.Tokens.Spacing.S, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(header, 0);
        Grid.SetColumn(content, 1);
        grid.Children.Add(header);
        grid.Children.Add(content);
        return grid;
    }
}
