using LanraVia.Core;
using LanraVia.Infrastructure;
using System.Windows.Media;

namespace LanraVia.ViewModels;

/// <summary>A row in the sidebar: a <see cref="Screen"/> and, for its own destinations, the saved search opened with it.</summary>
public readonly record struct SidebarItem(Screen Screen, Guid? SearchId = null)
{
    /// <summary>
    /// Neither row carries a saved search identifier.
    /// </summary>
    public static readonly SidebarItem Transactions = new(Screen.Transactions);
    public static readonly SidebarItem Search = new(Screen.Search);

    /// <summary>A search saved under a name, in the sidebar like any other screen.</summary>
    public static SidebarItem SavedSearch(Guid id) => new(Screen.SavedSearch, id);

    /// <summary>Whether the destination follows the month chosen in the toolbar rather than  keeping its own.</summary>
    public bool FollowsSelectedMonth => Screen is Screen.Transactions or Screen.Charts or Screen.Budgets;

    public ScreenStyle Style => ScreenStyle.Of(Screen);
}

/// <summary>What the sidebar shows for a screen: its name, symbol, tint and the licence that unlocks it.</summary>
public sealed record ScreenStyle(string Title, string Symbol, Color Tint, PaidFeature? Feature)
{
    /// <summary>
    /// Any screen not listed, including ones added to the enum later, falls to the work screen and
    /// its feature.
    /// </summary>
    public static ScreenStyle Of(Screen screen) => screen switch
    {
        Screen.Transactions => new(L.T("Movimenti"), "list.bullet", Tints.Blue, null),
        Screen.Charts => new(L.T("Grafici"), "chart.pie.fill", Tints.Purple, null),
        Screen.Alerts => new(L.T("Avvisi"), "bell.badge.fill", Tints.Red, PaidFeature.SmartAlerts),
        Screen.Search => new(L.T("Cerca"), "magnifyingglass", Tints.Gray, PaidFeature.Search),
        Screen.SavedSearch => new(L.T("Ricerca salvata"), "line.3.horizontal.decrease", Tints.Gray, PaidFeature.Search),
        Screen.Budgets => new(L.T("Budget"), "gauge.with.dots.needle.67percent", Tints.Orange, PaidFeature.Budgets),
        Screen.Goals => new(L.T("Obiettivi"), "target", Tints.Pink, PaidFeature.SavingsGoals),
        Screen.Recurring => new(L.T("Ricorrenti"), "arrow.triangle.2.circlepath", Tints.Teal, PaidFeature.RecurringTransactions),
        Screen.Scenarios => new(L.T("Simulazioni"), "slider.horizontal.3", Tints.Indigo, PaidFeature.Scenarios),
        Screen.Accounts => new(L.T("Conti"), "building.columns.fill", Tints.Green, PaidFeature.MultipleAccounts),
        Screen.Wealth => new(L.T("Patrimonio"), "chart.line.uptrend.xyaxis", Tints.Mint, PaidFeature.NetWorth),
        Screen.Subscriptions => new(L.T("Abbonamenti"), "calendar.badge.clock", Tints.Cyan, PaidFeature.Subscriptions),
        Screen.Shared => new(L.T("Condivise"), "person.2.fill", Tints.Blue, PaidFeature.SharedExpenses),
        Screen.Categories => new(L.T("Categorie"), "tag.fill", Tints.Yellow, PaidFeature.CustomCategories),
        Screen.Rules => new(L.T("Regole"), "wand.and.stars", Tints.Indigo, PaidFeature.CategoryRules),
        _ => new(L.T("Lavoro"), "briefcase.fill", Tints.Brown, PaidFeature.Unemployment),
    };
}
