using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace LanraVia.Views.Screens;

/// <summary>
/// Aggiungere o rinominare un bene. Il valore di partenza è un giro di valutazione, come negli altri
/// bene: il valore corrente è sempre l'ultimo, mai un valore separato da aggiornare a mano.
/// </summary>
public sealed class AssetEditorWindow : SheetWindow
{
    private static readonly string[] Symbols =
    [
        "car", "house", "building.2", "chart.line.uptrend.xyaxis",
        "bitcoinsign.circle", "banknote", "laptopcomputer", "bicycle",
        "sailboat", "airplane", "paintpalette", "gift"
    ];

    public AssetEditorWindow(LedgerViewModel model, Asset? asset)
    {
        Width = 480;
        Title = (asset?.Name ?? L.T("Beni")) + " – LanraVia";

        // A new asset gets a fresh id here, so creating and editing both go through SaveAsset with
        // the same shape.
        var id = asset?.Id ?? Guid.NewGuid();
        // A new asset starts with the first symbol; the grid callback overwrites this local, which
        // is read only when saving.
        var symbol = asset?.Symbol ?? Symbols[0];

        var name = UI.Field(asset?.Name ?? "", L.T("Per esempio Auto"));
        UI.AutomationName(name, L.T("Nome"));

        var value = UI.Field("", "15.000", alignRight: true);
        UI.AutomationName(value, L.T("Valore di oggi (€)"));

        var error = Parts.ErrorLine();

        var section = Parts.Section(null, null,
            UI.FormRow(L.T("Nome"), name),
            // Il valore si chiede solo a un bene nuovo: per cambiare un valore esistente c'è
            // il giro di valutazioni, qui il simbolo e il nome.
            asset == null ? UI.FormRow(L.T("Valore di oggi (€)"), value) : null,
            error);

        var body = UI.VStack(20,
            section,
            Parts.Block(Parts.SectionHeader(L.T("Simbolo"), null),
                UI.Card(Parts.SymbolGrid(Symbols, symbol, choice => symbol = choice))));

        SetBody(body,
            UI.Button(L.T("Annulla"), Close),
            UI.Primary(asset == null ? L.T("Crea") : L.T("Salva"), () =>
            {
                // Editing keeps the existing valuation history untouched; only name and symbol
                // change.
                var history = asset?.Valuations ?? [];

                if (asset == null)
                {
                    // An unparsable value stops the save before anything reaches the model, and
                    // the window stays open.
                    if (AmountParser.Parse(value.Text) is { } amount)
                    {
                        // Un bene nasce con un giro di valutazione: il valore corrente è sempre l'ultimo,
                        // non un valore separato da aggiornare a parte. La data è oggi, a mezzogiorno.
                        history = [new Valuation(Cal.Midday(model.Now), amount)];
                    }
                    else
                    {
                        Parts.ShowError(error, L.T("Scrivi il valore, per esempio 12.000."));
                        return;
                    }
                }

                var message = model.SaveAsset(new Asset(id, name.Text, symbol, history));
                // A non-null message from the model means the save was rejected; it is shown and
                // the window stays open.
                if (message != null)
                {
                    Parts.ShowError(error, message);
                    return;
                }
                Close();
            }));

        Loaded += (_, _) => name.Focus();
    }
}
