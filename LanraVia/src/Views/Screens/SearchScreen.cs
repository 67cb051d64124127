/*
 * Shows a transaction search screen built around one TransactionFilter value. Each control
 * replaces that value with a `with` copy and calls Refresh. Update then reruns Model.Search and
 * redraws the totals and either the result table or an empty-state message. Filter controls are
 * created once, seeded from the current filter, and rebuilt only by the reset button. With a saved
 * search, the screen starts from its filter and the actions menu can update, save as new, delete
 * or export it. Without one, it can save or export, and a successful save selects the stored
 * search in the sidebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

public sealed class SearchScreen : ScreenView
{
    /// <summary>
    /// Null means an unsaved search. This decides which actions the menu offers, whether Save
    /// reuses an existing id, and whether focus is restored when the screen loads.
    /// </summary>
    private readonly SavedSearch? savedSearch;
    private readonly ContentControl filters = new() { Focusable = false, IsTabStop = false };
    private readonly ContentControl totals = new() { Focusable = false, IsTabStop = false, Margin = new Thickness(0, 20, 0, 8) };
    private readonly TransactionTable table;
    private readonly ContentControl empty = new() { Focusable = false, IsTabStop = false };

    /// <summary>
    /// The filter is never mutated in place, only replaced. Control handlers replace it through
    /// Change, and the reset button assigns a fresh filter directly.
    /// </summary>
    private TransactionFilter filter;
    /// <summary>
    /// Every BuildFilters call reassigns this, so Update always toggles the button that is
    /// currently on screen.
    /// </summary>
    private Button? reset;

    public SearchScreen(LedgerViewModel model, MainWindow main, SavedSearch? savedSearch) : base(model, main)
    {
        this.savedSearch = savedSearch;
        filter = savedSearch?.Filter ?? new TransactionFilter();
        table = new TransactionTable(model, null);
        DockPanel.SetDock(filters, Dock.Top);
        DockPanel.SetDock(totals, Dock.Top);
        // The table and the empty-state control share one Grid cell. Update either collapses the
        // table and fills the empty-state control, or clears it and shows the table.
        Content = new DockPanel
        {
            Margin = new Thickness(20, 16, 20, 20),
            Children = { filters, totals, new Grid { Children = { table, empty } } }
        };
        BuildFilters();
        if (savedSearch is null)
        {
            // Runs only for a new search. It is deferred to Input priority after loading so the
            // layout exists first. The "search" key matches the focus key given to the search box
            // in BuildFilters.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => UI.RestoreFocus(this, "search")), DispatcherPriority.Input);
        }
    }

    protected override void Update()
    {
        var results = Model.Search(filter);
        totals.Content = Totals(results);
        if (reset is not null)
        {
            reset.Visibility = filter.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        }

        // The message is chosen on the trimmed text. For example, " pane " gives the message
        // naming «pane», while text made only of spaces falls through to the generic message.
        if (results.Count == 0)
        {
            table.Visibility = Visibility.Collapsed;
            empty.Content = filter.Text.Trim().Length > 0
                ? UI.Empty("magnifyingglass", L.F("Nessun risultato per «%@»", filter.Text.Trim()), L.T("Controlla l'ortografia o prova una nuova ricerca."))
                : UI.Empty("magnifyingglass", L.T("Nessun risultato"), L.T("Nessun movimento corrisponde ai filtri."));
            return;
        }

        empty.Content = null;
        table.Visibility = Visibility.Visible;
        // The account column appears only when the model shows accounts and the filter is not
        // already limited to one account.
        table.Show(results, Model.ShowsAccounts && filter.AccountId is null, showsYear: true);
    }

    /// <summary>
    /// Handlers transform the `current` value passed in rather than a copy captured when the
    /// controls were built. Each change therefore stacks on the latest filter.
    /// </summary>
    private void Change(Func<TransactionFilter, TransactionFilter> change)
    {
        filter = change(filter);
        Refresh();
    }

    private void BuildFilters()
    {
        // A rebuild replaces the search box; carry its focus across.
        var search = UI.FocusKey(UI.Field(filter.Text, L.T("Cerca nella descrizione, nella categoria o un importo")), "search");
        // Every keystroke changes the filter and triggers a new search.
        search.TextChanged += (_, _) => Change(current => current with { Text = search.Text });

        var actions = UI.MenuButton(UI.Label("ellipsis.circle", L.T("Azioni")), ActionsMenu, "DialogButton");
        var searchRow = UI.HStack(10, UI.Icon("magnifyingglass", 14, "SecondaryTextBrush"), UI.Fill(search), actions);

        var period = UI.Picker(new[]
        {
            (FilterPeriod.All, L.T("Sempre")), (FilterPeriod.ThisMonth, L.T("Questo mese")),
            (FilterPeriod.ThisYear, L.T("Quest'anno")), (FilterPeriod.Last12Months, L.T("Ultimi 12 mesi")),
            (FilterPeriod.Custom, L.T("Dal… al…"))
        }, filter.Period);
        UI.AutomationName(period, L.T("Periodo"));
        var custom = UI.HStack(8,
            UI.Text(L.T("Dal")), UI.Date(filter.CustomStart ?? DateTime.Today, date => Change(current => current with { CustomStart = date })),
            UI.Text(L.T("al")), UI.Date(filter.CustomEnd ?? DateTime.Today, date => Change(current => current with { CustomEnd = date })));
        // Sets the starting visibility from the saved period. The SelectionChanged handler below
        // keeps it in step afterwards.
        custom.Visibility = filter.Period == FilterPeriod.Custom ? Visibility.Visible : Visibility.Collapsed;
        period.SelectionChanged += (_, _) =>
        {
            var value = UI.Selected<FilterPeriod>(period);
            custom.Visibility = value == FilterPeriod.Custom ? Visibility.Visible : Visibility.Collapsed;
            // Choosing Custom fills any missing start or end with today, the same date the pickers
            // show when empty. Other periods keep the custom dates untouched, so returning to
            // Custom restores them.
            Change(current => current with
            {
                Period = value,
                CustomStart = value == FilterPeriod.Custom ? current.CustomStart ?? DateTime.Today : current.CustomStart,
                CustomEnd = value == FilterPeriod.Custom ? current.CustomEnd ?? DateTime.Today : current.CustomEnd
            });
        };

        var kinds = new (string Value, string Label)[]
        {
            ("all", L.T("Entrate e uscite")), ("expense", L.T("Uscite")), ("income", L.T("Entrate"))
        };
        // A null Kind maps to "all", and the handler maps "all" back to null. Any other value also
        // falls through to "all".
        var kind = UI.Picker(kinds, filter.Kind switch
        {
            TransactionKind.Expense => "expense",
            TransactionKind.Income => "income",
            _ => "all"
        }, value =>
        {
            Change(current => current with { Kind = value switch { "expense" => TransactionKind.Expense, "income" => TransactionKind.Income, _ => null } });
        });
        UI.AutomationName(kind, L.T("Tipo"));

        var row = UI.HStack(12, period, custom, kind, CategoryMenu());

        var min = UI.Field(filter.MinAmount is { } minValue ? Fmt.Editable(minValue) : "", "min", 80);
        var max = UI.Field(filter.MaxAmount is { } maxValue ? Fmt.Editable(maxValue) : "", "max", 80);
        // The parsed result is stored on each keystroke, so whatever AmountParser returns for
        // partly typed text becomes the bound at once.
        min.TextChanged += (_, _) => Change(current => current with { MinAmount = AmountParser.Parse(min.Text) });
        max.TextChanged += (_, _) => Change(current => current with { MaxAmount = AmountParser.Parse(max.Text) });
        var attachments = UI.Check(L.T("Solo con allegati"), filter.OnlyWithAttachments, value => Change(current => current with { OnlyWithAttachments = value }));
        // Every control holds its own displayed value. Reset therefore rebuilds them all from the
        // fresh filter, which also replaces this button and the search box.
        reset = UI.Button(L.T("Azzera i filtri"), () => { filter = new TransactionFilter(); BuildFilters(); Refresh(); }, "DialogButton");
        reset.Visibility = filter.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        var amountRow = UI.HStack(12,
            UI.Text(L.T("Importo da")), min, UI.Text(L.T("a")), max, attachments);

        if (Model.ShowsAccounts)
        {
            // An empty string stands for "all accounts", and the handler maps it back to a null
            // AccountId.
            var accounts = new List<(string Value, string Label)> { ("", L.T("Tutti i conti")) };
            accounts.AddRange(Ledger.Accounts.Select(account => (account.Id, account.Name)));
            var account = UI.Picker(accounts, filter.AccountId ?? "", value => Change(current => current with { AccountId = value.Length == 0 ? null : value }));
            UI.AutomationName(account, L.T("Conto"));
            amountRow.Children.Add(account);
        }
        amountRow.Children.Add(UI.Spacer());
        amountRow.Children.Add(reset);

        filters.Content = UI.VStack(10, searchRow, row, amountRow);
    }

    /// <summary>
    /// The label is shared by the button and the menu lambda, so clicking menu items updates the
    /// button text directly. The menu reads the filter as it is built, so the checkmarks reflect
    /// the categories selected at that moment.
    /// </summary>
    private Button CategoryMenu()
    {
        var label = UI.Text(
            filter.CategoryIds.Count == 0
                ? L.T("Tutte le categorie")
                : L.F("Categorie: %lld", filter.CategoryIds.Count));
        return UI.MenuButton(
            UI.HStack(6, label, UI.Icon("chevron.down", 10, "SecondaryTextBrush")),
            () =>
            {
                var menu = new ContextMenu();

                void RefreshLabel() => label.Text = filter.CategoryIds.Count == 0
                    ? L.T("Tutte le categorie")
                    : L.F("Categorie: %lld", filter.CategoryIds.Count);

                menu.Items.Add(Dialogs.MenuItem(L.T("Tutte le categorie"), null, () =>
                {
                    Change(current => current with { CategoryIds = new HashSet<string>() });
                    RefreshLabel();
                }));
                // Each kind gets a separator and a disabled header item, followed by its
                // categories.
                foreach (var kind in (TransactionKind[])[TransactionKind.Expense, TransactionKind.Income])
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(new MenuItem
                    {
                        Header = kind == TransactionKind.Expense ? L.T("Uscite") : L.T("Entrate"),
                        IsEnabled = false
                    });
                    foreach (var category in Ledger.CategoriesFor(kind))
                    {
                        var item = new MenuItem
                        {
                            Header = category.Name,
                            IsCheckable = true,
                            StaysOpenOnClick = true,
                            IsChecked = filter.CategoryIds.Contains(category.Id)
                        };
                        // A checkable MenuItem flips IsChecked before raising Click, so IsChecked
                        // here is the new state. For example, with {a} selected, checking b gives
                        // {a, b} and the label "Categorie: 2".
                        item.Click += (_, _) =>
                        {
                            // Copies the set so the filter being replaced keeps its own collection
                            // unchanged.
                            var ids = new HashSet<string>(filter.CategoryIds);
                            if (item.IsChecked)
                            {
                                ids.Add(category.Id);
                            }
                            else
                            {
                                ids.Remove(category.Id);
                            }

                            Change(current => current with { CategoryIds = ids });
                            RefreshLabel();
                        };
                        menu.Items.Add(item);
                    }
                }
                return menu;
            });
    }

    private ContextMenu ActionsMenu()
    {
        var menu = new ContextMenu();
        if (savedSearch is not null)
        {
            // "Aggiorna" keeps the current name and overwrites the saved search under its id.
            // "Salva come nuova…" asks for a name and creates a fresh id.
            menu.Items.Add(Dialogs.MenuItem(L.F("Aggiorna «%@»", savedSearch.Name), "arrow.clockwise",
                () => Save(false, savedSearch.Name)));
            menu.Items.Add(Dialogs.MenuItem(L.T("Salva come nuova…"), "plus", () => AskName(true, "")));
            menu.Items.Add(new Separator());
            menu.Items.Add(Dialogs.MenuItem(L.T("Elimina la ricerca"), "trash", () => Model.DeleteSearch(savedSearch.Id)));
        }
        else
        {
            menu.Items.Add(Dialogs.MenuItem(L.T("Salva la ricerca…"), "bookmark", () => AskName(true, "")));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Dialogs.MenuItem(L.T("Esporta i risultati in CSV…"), "square.and.arrow.up",
            () => Model.RequestExport(Model.Search(filter), savedSearch?.Name ?? L.T("ricerca"))));
        return menu;
    }

    private void AskName(bool asNew, string name)
    {
        var result = PromptWindow.Ask(Main, L.T("Salva la ricerca"),
            L.T("Comparirà nella barra laterale. I periodi come «Quest'anno» restano sempre aggiornati."), name, L.T("Nome"), L.T("Salva"));
        // A null result is treated as a cancelled prompt, and nothing is saved.
        if (result is not null)
        {
            Save(asNew, result);
        }
    }

    private void Save(bool asNew, string name)
    {
        // A new save always gets a fresh Guid. An update reuses the saved search's id so the model
        // can replace it, and uses a new Guid if there is none.
        var saved = new SavedSearch(asNew ? Guid.NewGuid() : savedSearch?.Id ?? Guid.NewGuid(), name, filter);
        var error = Model.SaveSearch(saved);
        // On a non-null error, the message goes to the model and the sidebar selection is left
        // unchanged.
        if (error is not null)
        {
            Model.ErrorMessage = error;
            return;
        }
        Model.SidebarSelection = new SidebarItem(Screen.SavedSearch, saved.Id);
    }

    /// <summary>
    /// Transfers count toward the total number of movements but are left out of both sums. For
    /// example, income 100, expense 30 and a transfer of 50 give "3 movimenti", Entrate 100, Uscite
    /// 30 and Saldo 70.
    /// </summary>
    private static HStack Totals(IReadOnlyList<Transaction> results)
    {
        var income = results.Where(item => item.Kind == TransactionKind.Income && !item.IsTransfer).Sum(item => item.Amount);
        var expense = results.Where(item => item.Kind == TransactionKind.Expense && !item.IsTransfer).Sum(item => item.Amount);
        HStack Value(string label, decimal amount, string brush) =>
            UI.HStack(6, UI.Secondary(label, 14), UI.Amount(Fmt.Currency(amount), brush, 14));
        var stack = Parts.SectionHeader(L.F("%lld movimenti", results.Count), null,
            Value(L.T("Entrate"), income, "IncomeBrush"),
            Value(L.T("Uscite"), expense, "ExpenseBrush"),
            Value(L.T("Saldo"), income - expense, "TextBrush"));
        stack.Spacing = 20;
        return stack;
    }
}
