/*
 * Builds three WPF screens on ScrollingScreen: detected subscriptions, alerts with their settings,
 * and money shared with other people. Each Build reads Model and Ledger and returns a fresh
 * element tree. User actions go to LedgerViewModel methods; several of them return an error
 * string, or null on success. SharedScreen keeps its selection and half-filled form in private
 * fields, so the values survive Build recreating every control; after an action it calls Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using Colors = System.Windows.Media.Colors;

namespace LanraVia.Views.Screens;

/// <summary>
/// The recurring charges LanraVia has noticed on its own: the same
/// description, an amount that barely moves, more or less the same interval.
/// </summary>
public sealed class SubscriptionsScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        var items = Model.Subscriptions;
        // The count of ignored subscriptions decides whether a restore button exists at all; with
        // none ignored, restore stays null.
        var dismissed = Ledger.IgnoredSubscriptions.Count;
        // The same restore button is passed to the empty state and to the section header, so it
        // shows up in whichever one is built.
        var restore = dismissed == 0 ? null : UI.Button(L.F("Mostra di nuovo quelli ignorati (%lld)", dismissed),
            Model.RestoreIgnoredSubscriptions, "DialogButton");
        if (items.Count == 0)
        {
            return UI.Empty("repeat.circle", L.T("Nessun abbonamento trovato"),
                L.T("LanraVia cerca le spese con la stessa descrizione e un importo simile che tornano ogni settimana, mese o anno. Servono almeno tre addebiti (due per quelli annuali)."),
                restore);
        }
        // Totals add up every detected item's MonthlyCost and AnnualCost, whatever its frequency,
        // for the two summary tiles.
        var monthly = items.Sum(item => item.MonthlyCost);
        var annual = items.Sum(item => item.AnnualCost);
        return Parts.Page(
            Parts.Tiles(Parts.Tile(L.T("Al mese"), "calendar", Tints.Cyan, Fmt.Currency(monthly), "TextBrush"),
                Parts.Tile(L.T("All'anno"), "calendar.badge.clock", Tints.Cyan, Fmt.Currency(annual), "TextBrush")),
            Parts.Block(Parts.SectionHeader(L.F("%lld abbonamenti", items.Count), null, restore),
                Parts.ListCard(items.Select(Row))));
    }

    private HStack Row(DetectedSubscription subscription)
    {
        var name = new TextBlock { Text = subscription.Name, Style = UI.Style("BodyStrongText"),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var title = UI.HStack(8, name);
        // The price-rise badge needs both the flag and a PreviousAmount value, because the badge
        // text quotes the old amount.
        if (subscription.PriceIncreased && subscription.PreviousAmount is { } previous)
            title.Children.Add(Badge(L.F("Aumentato da %@", Fmt.Currency(previous)),
                "arrow.up.circle.fill", Theme.StatusWarning));
        // Lateness is checked against Model.Now, not the system clock, so the row agrees with the
        // rest of the model.
        if (subscription.IsLate(Model.Now))
            title.Children.Add(Badge(L.T("Non è arrivato"), "clock.badge.exclamationmark", Theme.StatusCritical));
        var details = UI.Caption(Details(subscription));
        details.TextWrapping = TextWrapping.Wrap;
        var month = UI.Amount(Fmt.Currency(subscription.Amount), size: 14);
        month.HorizontalAlignment = HorizontalAlignment.Right;
        var year = UI.Caption(L.F("%@ all'anno", Fmt.Currency(subscription.AnnualCost)));
        year.HorizontalAlignment = HorizontalAlignment.Right;
        // Three outcomes: already recurring gives a caption; otherwise a button appears only if
        // the RecurringTransactions paid feature is allowed; otherwise nothing.
        UIElement? recurring = subscription.IsRecurring
            ? UI.HStack(4, UI.Icon("arrow.triangle.2.circlepath", 12, brush: "SecondaryTextBrush"),
                UI.Caption(L.T("Già ricorrente")))
            : Model.Allows(PaidFeature.RecurringTransactions)
                ? UI.Button(L.T("Rendi ricorrente"), () => MakeRecurring(subscription), "DialogButton") : null;
        // The context menu is produced by a lambda, so a new menu with the single "not a
        // subscription" item is built each time.
        var more = UI.MenuButton(UI.Icon("ellipsis"), () => new System.Windows.Controls.ContextMenu
        {
            Items = { Dialogs.MenuItem(L.T("Non è un abbonamento"), "eye.slash", () => Model.IgnoreSubscription(subscription.Id)) }
        }, "SubtleButton", L.T("Altro"));
        // Makes the ellipsis button a square 32 by 32 icon target with no inner padding.
        more.Width = more.Height = 32;
        more.Padding = new System.Windows.Thickness(0);
        UI.AutomationName(more, L.T("Altro"));
        // The name and details column fills the space left over; the amounts, the recurring
        // control and the menu keep their natural width, with 4 of vertical margin per row.
        return UI.WithMargin(UI.HStack(12, UI.Fill(UI.VStack(2, title, details)), UI.VStack(2, month, year), recurring, more), 0, 4, 0, 4);
    }

    private string Details(DetectedSubscription subscription)
    {
        // Only Weekly and Yearly get their own text; any other Frequency value, Monthly for
        // example, falls to "ogni mese".
        var frequency = subscription.Frequency switch
        {
            Frequency.Weekly => L.T("ogni settimana"),
            Frequency.Yearly => L.T("ogni anno"),
            _ => L.T("ogni mese"),
        };
        // When CategoryId matches no category, the category slot is an empty string, so the line
        // still keeps its four parts.
        return L.F("%@ · %@ · addebiti: %lld · prossimo verso il %@", frequency,
            Ledger.Category(subscription.CategoryId)?.Name ?? "", subscription.Occurrences,
            Fmt.DateAbbreviated(subscription.NextExpected));
    }

    /// <summary>
    /// The icon takes the raw status Color wrapped in a SolidColorBrush, unlike the brush-key
    /// strings used elsewhere.
    /// </summary>
    private static HStack Badge(string text, string symbol, Color color) =>
        UI.HStack(4, UI.Icon(symbol, 12, brush: new SolidColorBrush(color)), UI.Caption(text));

    private void MakeRecurring(DetectedSubscription subscription)
    {
        // Model.MakeRecurring returns a problem message or null. Null counts as success and shows
        // the confirmation, which warns that imported statements may bring the same movement
        // again.
        var message = Model.MakeRecurring(subscription) is { } problem ? problem
            : L.F("«%@» ora è un movimento ricorrente: il prossimo il %@. Se importi gli estratti conto, quel movimento arriverà anche dall'import: in quel caso elimina la ricorrenza.",
                subscription.Name, Fmt.DateLong(subscription.NextExpected));
        // A dialog appears in both cases, showing either the problem or the confirmation.
        Dialogs.Message(Main, message, L.T("Abbonamenti"));
    }
}

/// <summary>
/// The alerts worth a glance, the kinds to watch, and whether a warning is
/// worth interrupting Windows for.
/// </summary>
public sealed class AlertsScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    protected override UIElement Build()
    {
        var alerts = Model.Alerts;
        // With no alerts, a single "all fine" line in a card replaces the list.
        var list = alerts.Count == 0
            ? UI.Card((UIElement)Parts.EmptyLine("checkmark.circle", L.T("Nessun avviso: va tutto bene.")))
            : Parts.ListCard(alerts.Select(alert => UI.WithMargin(Parts.AlertRow(Model, alert), 0, 4, 4, 4)));
        var kinds = new List<UIElement>();
        foreach (var kind in AlertKinds.All)
        {
            // One toggle per entry in AlertKinds.All, each starting on if its kind is in the
            // current Enabled set.
            kinds.Add(UI.Toggle(Title(kind), Model.AlertSettings.Enabled.Contains(kind), isOn =>
            {
                // Copies the set and assigns a new settings record built with `with`. Changing
                // Enabled in place would never go through the AlertSettings setter.
                var enabled = new HashSet<AlertKind>(Model.AlertSettings.Enabled);
                if (isOn) enabled.Add(kind); else enabled.Remove(kind);
                Model.AlertSettings = Model.AlertSettings with { Enabled = enabled };
            }));
        }
        // This toggle writes straight to Model.AlertNotifications.
        kinds.Add(UI.Toggle(L.T("Avvisami anche con una notifica di Windows"), Model.AlertNotifications,
            isOn => Model.AlertNotifications = isOn));
        // The tray-icon warning is added only if notifications were on when this Build ran.
        if (Model.AlertNotifications) kinds.Add(Parts.TrayIconWarning(Main));
        return Parts.Page(
            Parts.Block(Parts.SectionHeader(L.T("Avvisi")), list),
            Parts.Section(L.T("Cosa controllare"),
                L.T("La soglia del saldo basso si imposta per ogni conto, in Conti → Modifica. Un avviso ignorato non torna più."),
                kinds.ToArray()));
    }

    /// <summary>
    /// Any kind not named here, the month-end forecast among them, gets the last title.
    /// </summary>
    private static string Title(AlertKind kind) => kind switch
    {
        AlertKind.UnusualSpending => L.T("Spesa insolita in una categoria"),
        AlertKind.PossibleDuplicate => L.T("Possibili addebiti doppi"),
        AlertKind.LowBalance => L.T("Saldo di un conto sotto la soglia"),
        _ => L.T("Previsione di fine mese negativa"),
    };
}

/// <summary>
/// Shared expenses: the people you split costs with, what they owe you, what
/// you owe them, and the settlements between you.
/// </summary>
public sealed class SharedScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    /// <summary>
    /// Id of the person shown in the detail pane; Build replaces it with the first person when it
    /// is null or no longer exists.
    /// </summary>
    private Guid? selected;
    /// <summary>
    /// Error from the last add-person attempt, shown under the name field until the next attempt.
    /// </summary>
    private string? addError;
    private string newName = "";
    /// <summary>
    /// The entry form fields (kind, amount text, date, note, error) live here, so typing survives
    /// rebuilds; Select resets them all.
    /// </summary>
    private SharedEntryKind kind = SharedEntryKind.PaymentReceived;
    private string amountText = "";
    private DateTime date = DateTime.Today;
    private string note = "";
    private string? entryError;

    protected override UIElement Build()
    {
        // Falls back to the first person when the selection is null or was deleted; with no people
        // at all, person is null.
        var person = Ledger.People.FirstOrDefault(item => item.Id == selected) ?? Ledger.People.FirstOrDefault();
        // Stores the fallback so the list highlight and later actions use the same person.
        selected = person?.Id;
        if (person is null)
        {
            return UI.Empty("person.2", L.T("Spese condivise"),
                L.T("Aggiungi le persone con cui dividi le spese. Poi, nella scheda di un'uscita, scegli «Dividi con»: LanraVia tiene il conto di chi deve cosa."),
                AddPersonRow(220));
        }
        var split = new SplitPanel { LeadWidth = 300, Children = { People(), Detail(person) } };
        return Parts.Page(split);
    }

    /// <summary>
    /// Positive means the person owes the user. For example, -8 shows as "gli devi" with 8, and
    /// exactly 0 shows "In pari".
    /// </summary>
    private static TextBlock Balance(decimal balance, double size = 14)
    {
        if (balance > 0)
            return UI.Colored(UI.Text(L.F("ti deve %@", Fmt.Currency(balance)), size), "IncomeBrush");
        if (balance < 0)
            return UI.Colored(UI.Text(L.F("gli devi %@", Fmt.Currency(-balance)), size), "ExpenseBrush");
        return UI.Secondary(L.T("In pari"), size);
    }

    private VStack People()
    {
        var stack = UI.VStack(8, Parts.SectionHeader(L.T("Persone")));
        if (Ledger.People.Count > 0)
        {
            // A template that holds only an ItemsPresenter drops the ListBox's default border and
            // scroll chrome, so only the styled items show.
            var list = new ListBox
            {
                Template = new System.Windows.Controls.ControlTemplate(typeof(ListBox))
                {
                    VisualTree = new FrameworkElementFactory(typeof(ItemsPresenter)),
                },
                Background = Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
            };
            UI.AutomationName(list, L.T("Persone"));
            foreach (var person in Ledger.People)
            {
                // Tag carries the person's Id, which the selection handler reads back.
                var item = new ListBoxItem
                {
                    Style = UI.Style("SidebarItem"), Margin = new System.Windows.Thickness(0, 1, 0, 1),
                    Tag = person.Id,
                    Content = UI.HStack(8,
                        UI.Fill(UI.Label("person.crop.circle", person.Name)),
                        Balance(Ledger.SharedBalance(person.Id), 12)),
                    ContextMenu = Parts.EditDelete(null, () => ConfirmDeletion(person)),
                };
                UI.AutomationName(item, person.Name);
                list.Items.Add(item);
                // The initial selection is set before the SelectionChanged handler is attached, so
                // it does not run Select and wipe the form.
                if (person.Id == selected) list.SelectedItem = item;
            }
            list.SelectionChanged += (_, _) =>
            {
                // The id != selected check skips reselecting the current person, which would reset
                // the form for nothing.
                if (list.SelectedItem is ListBoxItem { Tag: Guid id } && id != selected) Select(id);
            };
            stack.Children.Add(UI.Card(list, 6));
        }
        stack.Children.Add(AddPersonRow());
        return stack;
    }

    /// <summary>
    /// A width is passed only from the empty state, giving a fixed-width field; in the sidebar the
    /// field fills the row.
    /// </summary>
    private UIElement AddPersonRow(double? width = null)
    {
        var name = UI.OnEnter(UI.FocusKey(UI.Field(newName, L.T("Aggiungi una persona"), width), "person-name"), AddPerson);
        UI.AutomationName(name, L.T("Nome"));
        var button = UI.Button(L.T("Aggiungi"), AddPerson, "DialogButton");
        // The button is enabled only for a non-blank name; the TextChanged handler below keeps
        // both the field and newName in sync.
        button.IsEnabled = newName.Trim().Length > 0;
        name.TextChanged += (_, _) => { newName = name.Text; button.IsEnabled = newName.Trim().Length > 0; };
        var row = width is not null
            ? UI.HStack(8, name, button)
            : UI.HStack(8, UI.Fill(name), button);
        return UI.VStack(6, row, addError is null ? null : UI.WithMargin(UI.Error(addError), 4, 0, 4, 0));
    }

    private void AddPerson()
    {
        // Needed because Enter calls AddPerson directly and skips the disabled button.
        if (newName.Trim().Length == 0) return;
        // Model.AddPerson returns an error or null; on error the typed name stays so it can be
        // corrected.
        addError = Model.AddPerson(newName);
        if (addError is null) newName = "";
        Refresh();
    }

    /// <summary>
    /// Switching person clears the entry form, so a half-typed amount is never recorded against
    /// someone else.
    /// </summary>
    private void Select(Guid id)
    {
        selected = id;
        kind = SharedEntryKind.PaymentReceived;
        amountText = "";
        date = DateTime.Today;
        note = "";
        entryError = null;
        Refresh();
    }

    private void ConfirmDeletion(Person person)
    {
        if (!Dialogs.Confirm(Main, L.F("Eliminare «%@»?", person.Name),
            L.T("Le sue quote spariscono dalle spese e i suoi pagamenti vengono eliminati. Le spese restano."),
            L.T("Elimina"), destructive: true)) return;
        // Deletes only after the destructive confirmation returns true.
        Model.DeletePerson(person.Id);
        // Clearing the selection lets the next Build fall back to the first remaining person.
        if (selected == person.Id) selected = null;
    }

    private VStack Detail(Person person)
    {
        var balance = Ledger.SharedBalance(person.Id);
        var title = new TextBlock { Text = person.Name, Style = UI.Style("SubtitleText"),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var header = UI.Card(UI.HStack(12,
            new IconBadge { Symbol = "person.fill", Tint = Tints.Blue, Size = 32 },
            UI.Fill(title), Balance(balance), Parts.IconAction("trash", L.T("Elimina…"), () => ConfirmDeletion(person))));
        // The picker writes into the kind field without refreshing; the value is read when Record
        // runs.
        var kinds = UI.Picker(
            [(SharedEntryKind.PaymentReceived, L.T("Mi ha restituito")),
             (SharedEntryKind.PaymentMade, L.T("Gli ho restituito")),
             (SharedEntryKind.TheyPaidForMe, L.T("Ha pagato per me"))],
            kind, value => kind = value);
        // The amount stays raw text; Model.AddSharedEntry handles parsing and reports problems
        // through entryError.
        var amount = UI.OnEnter(UI.FocusKey(UI.Field(amountText, L.T("0,00"), alignRight: true), "shared-amount"), () => Record(person));
        amount.TextChanged += (_, _) => amountText = amount.Text;
        var noteField = UI.OnEnter(UI.FocusKey(UI.Field(note, L.T("Facoltativa")), "shared-note"), () => Record(person));
        noteField.TextChanged += (_, _) => note = noteField.Text;
        // There is no settle button when the balance is already zero.
        var settle = balance == 0 ? null : UI.Button(L.T("Saldo tutto"), () =>
        {
            // A positive balance means the person owes the user, so settling is a repayment they
            // made (PaymentReceived). A negative one is the user paying them back. The amount is always
            // positive, e.g. a balance of -12.50 fills "12,50" with PaymentMade.
            kind = balance > 0 ? SharedEntryKind.PaymentReceived : SharedEntryKind.PaymentMade;
            amountText = Fmt.Editable(Math.Abs(balance), 2, 2);
            // Refresh rebuilds the form so the picker and amount field show the values just set.
            Refresh();
        }, "DialogButton");
        var registration = UI.HStack(8, settle, UI.Spacer(),
            UI.Primary(L.T("Registra"), () => Record(person)));
        var form = UI.VStack(20, header,
            Parts.Section(L.T("Registra"), null,
                UI.FormRow(L.T("Cosa"), kinds, Parts.LabelWidth),
                UI.FormRow(L.T("Importo (€)"), amount, Parts.LabelWidth),
                UI.FormRow(L.T("Data"), UI.Date(date, chosen => date = chosen), Parts.LabelWidth),
                UI.FormRow(L.T("Nota"), noteField, Parts.LabelWidth),
                entryError is null ? null : UI.Error(entryError),
                registration));
        var history = Ledger.SharedHistory(person.Id);
        if (history.Count > 0)
        {
            // Ids of real shared entries. Only history items whose Id is among them can be
            // deleted.
            var entries = Ledger.SharedEntries.Select(entry => entry.Id).ToHashSet();
            form.Children.Add(Parts.Block(Parts.SectionHeader(L.T("Storia")),
                Parts.ListCard(history.Select(item =>
                {
                    var stack = UI.HStack(12,
                        UI.WithWidth(UI.Amount(Fmt.DateAbbreviated(item.Date)), 100),
                        UI.Fill(new TextBlock { Text = item.Description, TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = VerticalAlignment.Center }),
                        UI.Amount(Fmt.CurrencySigned(item.Effect, true), item.Effect > 0 ? "IncomeBrush" : "ExpenseBrush", 14),
                        entries.Contains(item.Id)
                            ? Parts.IconAction("trash", L.T("Elimina"), () => Model.DeleteSharedEntry(item.Id))
                            : (FrameworkElement)new Border { Width = 32 });
                    return stack;
                })), null));
        }
        return form;
    }

    private void Record(Person person)
    {
        // On success only the amount and note are cleared; kind and date stay for the next entry.
        entryError = Model.AddSharedEntry(kind, amountText, person.Id, date, note);
        if (entryError is null) { amountText = ""; note = ""; }
        Refresh();
    }
}
