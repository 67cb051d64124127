using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace LanraVia.Views.Screens;

/// <summary>
/// Registra un nuovo valore di un bene. Il giorno è preimpostato a oggi — nella quasi totalità dei
/// casi quello giusto — e modificabile, per poter ricostruire o correggere una data passata senza
/// essere costretti a farlo il giorno stesso.
/// </summary>
public sealed class ValuationWindow : SheetWindow
{
    public ValuationWindow(LedgerViewModel model, Asset asset)
    {
        Width = 440;
        Title = asset.Name + " – LanraVia";

        // Today without a time of day; the date picker replaces it through the closure that Save
        // reads.
        var date = DateTime.Today;

        // The current value is given only as placeholder, so an empty field is passed as empty
        // text to AddValuation.
        var value = UI.Field("", Fmt.Editable(asset.CurrentValue), alignRight: true);
        UI.AutomationName(value, L.T("Nuovo valore (€)"));

        var error = Parts.ErrorLine();

        var section = Parts.Section(L.F("Valore di «%@»", asset.Name), null,
            UI.FormRow(L.T("Nuovo valore (€)"), value),
            UI.FormRow(L.T("Al"), UI.Date(date, chosen => date = chosen)),
            error);

        UI.OnEnter(value, Save);

        SetBody(section,
            UI.Button(L.T("Annulla"), Close),
            UI.Primary(L.T("Salva"), Save));

        Loaded += (_, _) => value.Focus();

        void Save()
        {
            // Parsing and validation of the text are left to the model; a non-null message keeps
            // the window open with the error shown.
            var message = model.AddValuation(value.Text, asset.Id, date);
            if (message != null)
            {
                Parts.ShowError(error, message);
                return;
            }
            Close();
        }
    }
}
