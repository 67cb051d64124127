/*
 * Maps each paid feature to the lowest edition that unlocks it and to a translated display name,
 * and lists every feature. License.Allows checks the active edition against RequiredEdition.
 */
namespace LanraVia.Core;

/// <summary>
/// Funzioni riservate alle edizioni a pagamento, con l’edizione minima richiesta da ciascuna.
/// </summary>
public static class PaidFeatures
{
    /// <summary>
    /// Six features need Pro, and every other value, including one added later, falls to Advanced.
    /// License.Allows compares with &gt;=, so this depends on Advanced ordering above Pro in the
    /// enum.
    /// </summary>
    public static Edition RequiredEdition(this PaidFeature feature) => feature switch
    {
        // Pro: tutto ciò che si usa quotidianamente.
        PaidFeature.CsvImport or PaidFeature.CsvExport or PaidFeature.CustomCategories
            or PaidFeature.Budgets or PaidFeature.Search or PaidFeature.SavingsGoals => Edition.Pro,
        // Il resto è per chi vuole di più.
        _ => Edition.Advanced,
    };

    /// <summary>
    /// The default arm gives the last name to every value not listed above, so a new enum value
    /// shows that name until it gets its own arm.
    /// </summary>
    public static string DisplayName(this PaidFeature feature) => feature switch
    {
        PaidFeature.CsvImport => L.T("Import di estratti conto CSV"),
        PaidFeature.CsvExport => L.T("Export in CSV"),
        PaidFeature.CustomCategories => L.T("Categorie personalizzate"),
        PaidFeature.Budgets => L.T("Budget mensili per categoria"),
        PaidFeature.Search => L.T("Ricerca e filtri su tutti i movimenti"),
        PaidFeature.SavingsGoals => L.T("Obiettivi di risparmio"),
        PaidFeature.MultipleAccounts => L.T("Più conti e carte"),
        PaidFeature.RecurringTransactions => L.T("Movimenti ricorrenti automatici"),
        PaidFeature.CategoryRules => L.T("Regole di categorizzazione automatica"),
        PaidFeature.Forecasts => L.T("Previsione del saldo di fine mese"),
        PaidFeature.SalaryReminder => L.T("Promemoria dello stipendio"),
        PaidFeature.Unemployment => L.T("Periodi di disoccupazione"),
        PaidFeature.Transfers => L.T("Giroconti tra conti"),
        PaidFeature.NetWorth => L.T("Patrimonio, prestiti e mutui"),
        PaidFeature.Subscriptions => L.T("Abbonamenti trovati in automatico"),
        PaidFeature.SmartAlerts => L.T("Avvisi intelligenti"),
        PaidFeature.SharedExpenses => L.T("Spese condivise"),
        PaidFeature.MultiCurrency => L.T("Movimenti in altre valute"),
        PaidFeature.Scenarios => L.T("Simulazioni «E se…»"),
        _ => L.T("Finanze di altre persone e nuclei familiari"),
    };

    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying numbers, so this list follows
    /// the enum's numeric order.
    /// </summary>
    public static readonly IReadOnlyList<PaidFeature> All = Enum.GetValues<PaidFeature>();
}
