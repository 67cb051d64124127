/*
 * Turns a sidebar item into the screen it shows, constructing each screen with the shared view
 * model and main window. Only the saved-search case reads the ledger: it finds the search whose Id
 * matches the item's SearchId and passes null to the search screen when none matches. Any screen
 * kind not listed falls through to an empty Border.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

/// <summary>
/// The saved-search lookup runs at call time, so a search removed since the sidebar item was made
/// reaches SearchScreen as null, the same argument plain Search passes.
/// </summary>
public static class ScreenFactory
{
    /// <summary>
    /// Each call builds a new screen, so per-screen state such as the open goal histories starts
    /// fresh.
    /// </summary>
    public static FrameworkElement Make(SidebarItem item, LedgerViewModel model, MainWindow main) => item.Screen switch
    {
        Screen.Transactions => new TransactionsScreen(model, main),
        Screen.Charts => new ChartsScreen(model, main),
        Screen.Budgets => new BudgetScreen(model, main),
        Screen.Categories => new CategoriesScreen(model, main),
        Screen.Accounts => new AccountsScreen(model, main),
        Screen.Recurring => new RecurringScreen(model, main),
        Screen.Rules => new RulesScreen(model, main),
        Screen.Work => new WorkScreen(model, main),
        Screen.Search => new SearchScreen(model, main, null),
        Screen.SavedSearch => new SearchScreen(model, main, model.Ledger.SavedSearches.FirstOrDefault(search => search.Id == item.SearchId)),
        Screen.Goals => new GoalsScreen(model, main),
        Screen.Wealth => new WealthScreen(model, main),
        Screen.Subscriptions => new SubscriptionsScreen(model, main),
        Screen.Alerts => new AlertsScreen(model, main),
        Screen.Shared => new SharedScreen(model, main),
        Screen.Scenarios => new ScenariosScreen(model, main),
        _ => new Border(),
    };
}
