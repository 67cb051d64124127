/*
 * Builds the work settings page, which has a salary reminder, the current unemployment status and
 * a list of past unemployment periods. Every change goes back through the LedgerViewModel.
 * Reminder edits replace Model.SalaryReminder with a copy made by a record `with` expression.
 * Unemployment edits open UnemploymentEditorWindow, which either saves the period and closes, or
 * shows the error that SaveUnemploymentPeriod returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;

namespace LanraVia.Views.Screens;

// Lavoro — promemoria dello stipendio e periodi di disoccupazione.
public sealed class WorkScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    /// <summary>
    /// The history section is built only when at least one period is not current. Otherwise null is
    /// passed in its place.
    /// </summary>
    protected override UIElement Build() => Parts.Page(
        ReminderSection(),
        UnemploymentSection(),
        Ledger.UnemploymentPeriods.Any(p => !p.IsCurrent) ? HistorySection() : null
    );

    // MARK: Promemoria dello stipendio

    private VStack ReminderSection()
    {
        // The toggle callback reads Model.SalaryReminder again instead of this snapshot, so it
        // changes whatever reminder is current when it is clicked.
        var reminder = Model.SalaryReminder;
        var rows = new List<UIElement>
        {
            UI.Toggle(L.T("Ricordami di registrare lo stipendio"), reminder.IsEnabled,
                value => Model.SalaryReminder = Model.SalaryReminder with { IsEnabled = value })
        };
        if (reminder.IsEnabled)
        {
            // Si sceglie o «il 5» o «il 27»; si apre un selettore solo per un diverso giorno del mese.
            var fiveOrTwentySeven = reminder.Day is 5 or 27;
            // The value 0 stands for "another day". Choosing it stores day 1, which is neither 5
            // nor 27, so fiveOrTwentySeven is false when the section is next built and the day
            // picker is added.
            rows.Add(UI.FormRow(L.T("Giorno"),
                UI.Segmented(new[] { (5, L.T("Il 5")), (27, L.T("Il 27")), (0, L.T("Un altro giorno")) },
                    fiveOrTwentySeven ? reminder.Day : 0,
                    choice => SetDay(choice == 0 ? 1 : choice)),
                150));
            if (!fiveOrTwentySeven)
            {
                // The picker offers days 1 to 28, the same range SetDay clamps to.
                rows.Add(UI.FormRow(L.T("Giorno del mese"),
                    UI.Picker(Enumerable.Range(1, 28).Select(day => (day, day.ToString(L.Culture))),
                        reminder.Day, SetDay, 90),
                    150));
            }
            rows.Add(Parts.TrayIconWarning(Main));
        }
        return Parts.Section(L.T("Promemoria dello stipendio"),
            L.T("Il giorno scelto, alle 9, LanraVia mostra una notifica se lo stipendio del mese non è ancora registrato (serve che LanraVia sia aperto o nell'area di notifica). Nei Movimenti compare anche un avviso con lo stipendio già compilato. Durante la disoccupazione il promemoria tace."),
            rows.ToArray());
    }

    /// <summary>
    /// The day is clamped so it exists in every month. For example, 31 becomes 28 and 0 becomes 1.
    /// </summary>
    private void SetDay(int day) => Model.SalaryReminder = Model.SalaryReminder with { Day = Math.Clamp(day, 1, 28) };

    // MARK: Disoccupazione

    private VStack UnemploymentSection()
    {
        var rows = new List<UIElement>();
        // The same `current` instance is passed to both buttons. "Ho ripreso a lavorare" also sets
        // ending, so the editor opens with an end date already turned on.
        var current = Ledger.CurrentUnemployment;
        if (current is not null)
        {
            rows.Add(UI.Label("person.badge.clock",
                L.F("In disoccupazione dal %@", Fmt.DateLong(current.Start))));
            if (current.Note.Length > 0) rows.Add(UI.Secondary(current.Note));
            rows.Add(UI.HStack(8,
                UI.Primary(L.T("Ho ripreso a lavorare"), () => Edit(current, ending: true)),
                UI.Button(L.T("Modifica"), () => Edit(current), "DialogButton")));
        }
        else
        {
            rows.Add(UI.Secondary(L.T("Stai lavorando.")));
            var report = UI.Button(L.T("Segnala disoccupazione"), () => Edit(null), "DialogButton");
            report.HorizontalAlignment = HorizontalAlignment.Left;
            rows.Add(report);
        }
        return Parts.Section(L.T("Disoccupazione"),
            L.T("Durante la disoccupazione lo stipendio ricorrente non si crea e la previsione non lo conta. Per l'indennità (per esempio la NASpI) c'è la categoria di entrata «Indennità di disoccupazione». Nel grafico Entrate e uscite i mesi di disoccupazione sono in grigio."),
            rows.ToArray());
    }

    private VStack HistorySection()
    {
        // Only closed periods are listed here. The current period is shown in the section above.
        var rows = Ledger.UnemploymentPeriods.Where(p => !p.IsCurrent).Select<UnemploymentPeriod, UIElement>(PeriodRow);
        return Parts.Block(Parts.SectionHeader(L.T("Periodi passati")), Parts.ListCard(rows));
    }

    private static string Range(UnemploymentPeriod period)
    {
        // An open period uses its start date as its end, so it counts as one day.
        var end = period.End ?? period.Start;
        // Both days are counted and any time of day is ignored. For example, 1 to 3 March gives 2
        // + 1 = 3 days.
        var days = (end.Date - period.Start.Date).Days + 1;
        return L.F("Dal %@ al %@ · %@",
            Fmt.DateAbbreviated(period.Start), Fmt.DateAbbreviated(end), L.F("%lld giorni", days));
    }

    private void Edit(UnemploymentPeriod? period, bool ending = false)
        => new UnemploymentEditorWindow(Model, period, ending).ShowOver(Main);

    private UIElement PeriodRow(UnemploymentPeriod period)
        => UI.HStack(12,
            UI.Fill(UI.VStack(2,
                UI.Text(Range(period)),
                period.Note.Length > 0 ? UI.Caption(period.Note) : null)),
            Parts.RowActions(() => Edit(period), () => Model.DeleteUnemploymentPeriod(period.Id)));
}

// Editor dei periodi di disoccupazione: dal giorno in cui si perde il lavoro
// in poi (una data di fine facoltativa quando si sa già, come quando si firma un nuovo contratto).
public sealed class UnemploymentEditorWindow : SheetWindow
{
    /// <summary>
    /// This is Guid.Empty when the window opens with no existing period, and it is passed unchanged
    /// to SaveUnemploymentPeriod.
    /// </summary>
    private readonly Guid id;
    private DateTime start;
    /// <summary>
    /// This defaults to today even when the period has no end. It is kept while the toggle is off,
    /// so turning the toggle back on restores the date picked earlier.
    /// </summary>
    private DateTime end;
    private bool hasEnd;
    private readonly TextBlock error;

    public UnemploymentEditorWindow(LedgerViewModel model, UnemploymentPeriod? period, bool endingNow = false)
    {
        Title = (period is null ? L.T("Nuova disoccupazione") : L.T("Disoccupazione")) + " – LanraVia";
        id = period?.Id ?? Guid.Empty;
        start = period?.Start ?? DateTime.Today;
        end = period?.End ?? DateTime.Today;
        // «Ho ripreso a lavorare» apre una data di fine di default.
        hasEnd = period?.End is not null || endingNow;

        // The date callbacks write straight into the fields. The save handler reads them when it
        // runs.
        var dates = UI.VStack(10, UI.FormRow(L.T("Inizio"), UI.Date(start, d => start = d)));
        var endRow = UI.FormRow(L.T("Fine"), UI.Date(end, d => end = d));
        endRow.Visibility = hasEnd ? Visibility.Visible : Visibility.Collapsed;
        // Turning the toggle off only hides the end row and clears hasEnd. The end value itself
        // stays the same.
        dates.Children.Add(UI.Toggle(L.T("Ho una data di fine"), hasEnd, value =>
        {
            hasEnd = value;
            endRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }));
        dates.Children.Add(endRow);
        dates.Children.Add(UI.Caption(L.T("Senza una data di fine, la disoccupazione continua finché non viene chiusa.")));

        var note = UI.Field(period?.Note ?? "", L.T("Facoltativa"));
        error = Parts.ErrorLine();

        var save = UI.Primary(L.T("Salva"), () =>
        {
            // The end date is sent only when hasEnd is set. A null result means the save worked
            // and the window closes. Otherwise the returned message goes to the error line and the
            // editor stays open for corrections.
            var failure = model.SaveUnemploymentPeriod(new UnemploymentPeriod
            {
                Id = this.id,
                Start = start,
                End = hasEnd ? end : null,
                Note = note.Text.Trim()
            });
            if (failure is null) Close(); else Parts.ShowError(error, failure);
        });
        SetBody(UI.VStack(14, Parts.Section(L.T("Periodo"), null, dates), Parts.Section(L.T("Nota"), null, note), error),
            UI.Button(L.T("Annulla"), Close), save);
    }
}
