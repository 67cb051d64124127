/*
 * Shows the savings goals as cards and hosts the two sheets that change them. GoalsScreen rebuilds
 * its whole content from Ledger.SavingsGoals each time ScrollingScreen calls Build. With no goals
 * it gives an empty-state prompt, otherwise one card per goal. Each card opens GoalEditorWindow to
 * edit the goal, ContributionWindow to pay in or withdraw, and can toggle its payment history. The
 * set of open histories lives in the screen, so it survives rebuilds. Both sheets hand their input
 * to the view model and close only when it reports no failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using static LanraVia.Infrastructure.UI;

namespace LanraVia.Views.Screens;

public sealed class GoalsScreen(LedgerViewModel model, MainWindow main) : ScrollingScreen(model, main)
{
    private static readonly Color Good = Theme.StatusGood;
    private static readonly Color Warning = Theme.StatusWarning;
    private static readonly Color Critical = Theme.StatusCritical;
    /// <summary>
    /// Ids of the goals whose history is shown. This lives in the screen rather than in each card,
    /// because Card reads it afresh every time Build runs.
    /// </summary>
    private readonly HashSet<Guid> expanded = [];

    protected override UIElement Build()
    {
        // With no goals the screen shows only an empty-state panel, whose button opens the editor
        // with a null goal to create one.
        if (Ledger.SavingsGoals.Count == 0)
        {
            return Empty("target", L.T("Nessun obiettivo"),
                L.T("Una vacanza, un'auto, un fondo per le emergenze: scegli quanto e per quando, LanraVia ti dice quanto mettere da parte ogni mese."),
                Primary(L.T("Nuovo obiettivo"), () => Edit(null)));
        }

        // One card per goal, in the ledger's order and spaced 12 apart. The header's count is
        // taken from the same collection.
        var list = VStack(12, Ledger.SavingsGoals.Select(Card).ToArray());
        return Parts.Page(Parts.Block(Parts.SectionHeader(
            L.F("%lld obiettivi", Ledger.SavingsGoals.Count), null,
            Parts.AddButton(L.T("Nuovo obiettivo"), () => Edit(null))), list));
    }

    private void Edit(SavingsGoal? goal) => new GoalEditorWindow(Model, goal).ShowOver(Main);

    private Controls.Card Card(SavingsGoal goal)
    {
        // Status is computed against Model.Now, so a card's state can change on a rebuild even
        // when the goal itself has not changed.
        var status = goal.Status(Model.Now);
        var accent = Theme.ColorOf("AccentBrush");
        // Maps each status to an icon and a tint. The discard arm covers Overdue and any other
        // value, giving the critical triangle.
        var (symbol, tint) = status switch
        {
            GoalStatus.Completed => ("checkmark.seal.fill", Good),
            GoalStatus.OnTrack => ("checkmark.circle.fill", Good),
            GoalStatus.NoDeadline => ("clock", accent),
            GoalStatus.Behind => ("exclamationmark.circle.fill", Warning),
            _ => ("exclamationmark.triangle.fill", Critical),
        };
        // The progress bar takes the good colour only once the goal is completed. Behind and
        // Overdue goals still fill in the accent colour.
        var colour = status == GoalStatus.Completed ? Good : accent;
        var open = expanded.Contains(goal.Id);

        var heading = new TextBlock { Text = goal.Name, Style = UI.Style("BodyStrongText"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var topRow = HStack(12, new Controls.IconBadge { Symbol = goal.Symbol, Tint = Tints.Pink, Size = 28 },
            UI.Fill(heading), Amount(L.F("%@ su %@", Fmt.Currency(goal.Saved), Fmt.Currency(goal.Target)), null, 18, true),
            Parts.RowActions(() => Edit(goal), () => Model.DeleteGoal(goal.Id)));

        var statusLine = HStack(8, UI.WithMargin(Icon(symbol, 14, new SolidColorBrush(tint)), top: 2),
            UI.Fill(Secondary(StatusText(goal, status), 14)));
        statusLine.AlignTop = true;

        // The history link is built only when the goal has contributions; otherwise HStack
        // receives null in its place.
        var actions = HStack(8, Button(L.T("Versa o ritira…"), () => new ContributionWindow(Model, goal).ShowOver(Main)),
            goal.Contributions.Count > 0 ? Link(open ? L.T("Nascondi i versamenti") : L.T("Mostra i versamenti"), () =>
            {
                // Toggles membership: Remove returns false when the id was absent, and in that
                // case it is added.
                if (!expanded.Remove(goal.Id)) expanded.Add(goal.Id);
                // The toggle changes only screen state, so no model change is raised. Refresh
                // schedules the rebuild that redraws the card open or closed.
                Refresh();
            }) : null);

        var stack = VStack(12, topRow, Progress(goal.Fraction, new SolidColorBrush(colour), height: 6), statusLine, actions);
        // The history goes below the actions only for goals whose id is in expanded.
        if (open) stack.Children.Add(History(goal));
        return UI.Card(stack, 16);
    }

    private string StatusText(SavingsGoal goal, GoalStatus status)
    {
        var now = Model.Now;
        // MonthlyNeeded and Deadline may be null; they become empty strings so every format call
        // still gets its arguments.
        var needed = goal.MonthlyNeeded(now) is { } per ? Fmt.Currency(per) : "";
        var deadline = goal.Deadline is { } due ? Fmt.DateLong(due) : "";
        // OnTrack and Behind use both the monthly amount and the deadline, while Overdue uses the
        // deadline and Remaining. NoDeadline, or any unlisted status, projects a completion month
        // from the current pace, or asks for a first payment when ProjectedCompletion gives null.
        return status switch
        {
            GoalStatus.Completed => L.T("Obiettivo raggiunto!"),
            GoalStatus.OnTrack => L.F("In linea: metti da parte %@ al mese fino al %@.", needed, deadline),
            GoalStatus.Behind => L.F("Al ritmo attuale non arrivi in tempo: servono %@ al mese fino al %@.", needed, deadline),
            GoalStatus.Overdue => L.F("La scadenza del %@ è passata: mancano %@.", deadline, Fmt.Currency(goal.Remaining)),
            _ => goal.ProjectedCompletion(now) is { } completion
                ? L.F("Senza scadenza: al ritmo attuale ci arrivi a %@.", Parts.MonthYear(completion))
                : L.T("Senza scadenza: fai il primo versamento per vedere quando ci arrivi."),
        };
    }

    private Controls.VStack History(SavingsGoal goal)
    {
        // Contributions are listed in reverse of their stored order. Negative amounts use
        // ExpenseBrush, while zero or positive ones use IncomeBrush. Each row's delete action is
        // bound to both the contribution id and the goal id.
        IEnumerable<UIElement> rows = goal.Contributions.Reverse().Select(contribution =>
            (UIElement)HStack(12,
                UI.WithWidth(Amount(Fmt.DateAbbreviated(contribution.Date), null, 14), 100),
                UI.Fill(Secondary(contribution.Note, 14)),
                Amount(Fmt.CurrencySigned(contribution.Amount, true), contribution.Amount < 0 ? "ExpenseBrush" : "IncomeBrush", 14),
                Parts.IconAction("trash", L.T("Elimina il versamento"), () => Model.DeleteContribution(contribution.Id, goal.Id))));

        // A divider separates the history from the actions above it, followed by the rows spaced 4
        // apart.
        return VStack(4, [UI.WithMargin(Divider(), bottom: 4), .. rows]);
    }
}

/// <summary>Versamento oppure ritiro su un obiettivo di risparmio.</summary>
public sealed class ContributionWindow : SheetWindow
{
    public ContributionWindow(LedgerViewModel model, SavingsGoal goal)
    {
        Width = 440;
        Title = goal.Name + " – LanraVia";

        // Mode and date live in locals captured by the callbacks below, and they are read only
        // when confirming.
        var isWithdrawal = false;
        var date = DateTime.Today;
        var amount = UI.FocusKey(Field("", L.T("0,00"), null, true), "amount");
        var note = Field("", L.T("Facoltativa"), null, false);
        var error = Parts.ErrorLine();
        // Created with an empty action because the mode callback below must already reference it
        // in order to relabel it. The real work is attached to Click afterwards.
        var confirm = Primary(L.T("Versa"), () => { });

        // Starts on false (deposit), which matches the initial value of isWithdrawal.
        var mode = Segmented([(false, L.T("Versamento")), (true, L.T("Ritiro"))], false, value =>
        {
            isWithdrawal = value;
            confirm.Content = value ? L.T("Ritira") : L.T("Versa");
        });

        confirm.Click += (_, _) =>
        {
            // The raw amount text goes to the view model, which returns an error message, or null
            // on success. On failure the sheet stays open and shows the message.
            var failure = model.AddContribution(amount.Text, isWithdrawal, goal.Id, date, note.Text);
            if (failure is not null)
                Parts.ShowError(error, failure);
            else
                Close();
        };

        var form = Parts.Section(null, null,
            mode,
            FormRow(L.T("Importo (€)"), amount, labelWidth: Parts.LabelWidth),
            FormRow(L.T("Data"), Date(date, value => date = value), labelWidth: Parts.LabelWidth),
            FormRow(L.T("Nota"), note, labelWidth: Parts.LabelWidth),
            error);

        SetBody(form, Button(L.T("Annulla"), Close), confirm);
        Loaded += (_, _) => amount.Focus();
    }
}

/// <summary>Editor di un obiettivo: nome, immagine, importo e scadenza.</summary>
public sealed class GoalEditorWindow : SheetWindow
{
    /// <summary>
    /// Choices offered in the symbol grid; the first one is the default for new goals.
    /// </summary>
    private static readonly string[] Symbols =
        ["star", "airplane", "car", "house", "gift", "graduationcap", "laptopcomputer",
        "bicycle", "heart", "umbrella", "pawprint", "camera", "gamecontroller", "sparkles",
        "banknote", "leaf", "target", "tag"];

    public GoalEditorWindow(LedgerViewModel model, SavingsGoal? goal)
    {
        Width = 480;
        Title = (goal?.Name ?? L.T("Nuovo obiettivo")) + " – LanraVia";

        // The symbol and the deadline are captured by the callbacks below and read when saving.
        var symbol = goal?.Symbol ?? Symbols[0];
        // Default deadline offered when a goal has none: one year from Model.Now, normalised to
        // midday.
        var deadline = goal?.Deadline ?? Cal.Midday(model.Now.AddYears(1));
        // New goals start with the deadline switched on; existing goals only if they already have
        // a deadline.
        var hasDeadline = goal is null || goal.Deadline is not null;

        var name = Field(goal?.Name ?? "", L.T("Per esempio Vacanza"));
        AutomationName(name, L.T("Nome"));
        var target = Field(goal is null ? "" : Fmt.Editable(goal.Target, 0, 2), L.T("0,00"), null, true);
        AutomationName(target, L.T("Cifra da raggiungere (€)"));
        // The date row is hidden while the deadline toggle is off. The toggle callback updates
        // hasDeadline and the row's visibility together.
        var date = FormRow(L.T("Scadenza"), Date(deadline, value => deadline = Cal.Midday(value)), Parts.LabelWidth).Hidden(!hasDeadline);
        var error = Parts.ErrorLine();

        var section = Parts.Section(null, null,
            FormRow(L.T("Nome"), name, Parts.LabelWidth),
            FormRow(L.T("Cifra da raggiungere (€)"), target, Parts.LabelWidth),
            Toggle(L.T("Entro una data"), hasDeadline, value => date.Hidden(!(hasDeadline = value))),
            date,
            error);

        var body = VStack(20, section,
            Parts.Block(Parts.SectionHeader(L.T("Simbolo"), null),
                Card(Parts.SymbolGrid(Symbols, symbol, choice => symbol = choice))));

        // When the toggle is off, saving writes a null Deadline and drops any date that was
        // picked.
        SetBody(body, Button(L.T("Annulla"), Close), Primary(goal is null ? L.T("Crea") : L.T("Salva"), () =>
        {
            // A null from the parser means the input is rejected, so the error is shown and the
            // sheet stays open.
            if (AmountParser.Parse(target.Text) is not { } amount)
            {
                Parts.ShowError(error, L.T("Scrivi un importo maggiore di zero, per esempio 12,50."));
                return;
            }
            // Editing keeps the id, the creation date and the payments made so far.
            var saved = (goal ?? new SavingsGoal { CreatedAt = Cal.Midday(model.Now) }) with
            {
                Name = name.Text, Symbol = symbol, Target = amount, Deadline = hasDeadline ? deadline : null,
            };
            // SaveGoal may still refuse the goal and return a message to show; only a null result
            // closes the sheet.
            if (model.SaveGoal(saved) is { } failure) Parts.ShowError(error, failure);
            else Close();
        }));

        Loaded += (_, _) => name.Focus();
    }
}
