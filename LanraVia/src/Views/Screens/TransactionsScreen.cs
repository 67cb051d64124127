/*
 * Builds the screen for the selected month's transactions: summary tiles, notice banners and
 * quick-add buttons above a transaction table, or a set of starting cards when the month has no
 * rows. The constructor builds a fixed frame once, with a dock panel (header slot plus table) and
 * a separate empty-state slot sharing one grid cell. Update reads the view model, rebuilds the
 * header content and toggles which of the two overlaid parts is visible. SummaryTiles is public
 * and static so other code can build the same tiles, while ForecastTile and ForecastDetails add
 * the projection tile and its popup breakdown. Deletions requested by the table pass through a
 * confirmation dialog before reaching the model.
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
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;
using Screen = LanraVia.ViewModels.Screen;

namespace LanraVia.Views.Screens;

/// <summary>
/// The transactions of the selected month together with the tiles summarising it.
/// </summary>
public sealed class TransactionsScreen : ScreenView
{
    /// <summary>
    /// Holds the header slot above the table; it is collapsed as a whole while the month is empty.
    /// </summary>
    private readonly DockPanel layout;
    /// <summary>
    /// Slot for the header when the month has rows; Update sets it to null on the empty path so an
    /// old header does not stay behind.
    /// </summary>
    private readonly ContentControl top;
    private readonly TransactionTable table;
    /// <summary>
    /// Used only while the month has no transactions, holding a scrollable header followed by the
    /// starting cards.
    /// </summary>
    private readonly ContentControl empty;

    public TransactionsScreen(LedgerViewModel model, MainWindow main) : base(model, main)
    {
        // With LastChildFill, the table, added last and not docked, takes all the space left below
        // the header.
        layout = new DockPanel { Margin = new Thickness(20, 16, 20, 20), LastChildFill = true };

        top = new ContentControl { Focusable = false };
        empty = new ContentControl { Focusable = false };
        // The table receives ConfirmDeletion, so every deletion it starts asks the user first.
        table = new TransactionTable(model, ConfirmDeletion);

        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        layout.Children.Add(table);

        // Both children sit in the same grid cell and overlap; Update keeps only one of them
        // visible at a time.
        Content = new System.Windows.Controls.Grid { Children = { layout, empty } };
    }

    protected override void Update()
    {
        var transactions = Model.MonthTransactions;
        // For an empty month the header is built without the list header, since there are no rows
        // to count, and is placed in the empty slot together with the starting cards.
        if (transactions.Count == 0)
        {
            top.Content = null;
            empty.Content = UI.Scroller(UI.VStack(0, Header(hasRows: false), EmptyMonth()));
            empty.Visibility = Visibility.Visible;
            layout.Visibility = Visibility.Collapsed;
            return;
        }

        // The header is rebuilt on every call, so banners and totals follow the model's current
        // state.
        top.Content = Header(hasRows: true);
        empty.Content = null;
        empty.Visibility = Visibility.Collapsed;
        layout.Visibility = Visibility.Visible;
        table.Visibility = Visibility.Visible;
        // The account column appears only when the model shows accounts and no single account is
        // selected; once one account is picked, every row would show the same value. The year
        // column is never shown here.
        table.Show(transactions, showsAccount: Model.ShowsAccounts && Model.SelectedAccountId == null, showsYear: false);
    }

    /// <summary>
    /// Adds parts in a fixed order: tiles, salary notice, alerts, unemployment notice, exceeded
    /// budgets, then the list header. Each part is added only when its condition holds.
    /// </summary>
    private VStack Header(bool hasRows)
    {
        var header = UI.VStack(20);
        header.Margin = new Thickness(0, 0, 0, 8);
        // This tests Model.HasTransactions, not the month's count, so the tiles can also appear
        // above the empty-month cards.
        if (Model.HasTransactions)
            header.Children.Add(SummaryTiles(Model.MonthTotals, Model.Forecast, Model.PreviousMonthTotals, Model.PreviousMonthName));
        if (Model.IsSalaryDue)
            header.Children.Add(new NoticeBanner
            {
                Symbol = "briefcase.fill",
                Tint = Theme.ColorOf("IncomeBrush"),
                Message = L.F("È passato il giorno dello stipendio (il %lld): non l'hai ancora registrato questo mese.", Model.SalaryReminder.Day),
                Actions = UI.HStack(8,
                    UI.Button(L.T("Più tardi"), Model.PostponeSalaryReminder, style: "DialogButton"),
                    UI.Primary(L.T("Aggiungi stipendio"), Model.StartSalaryEntry)),
            });
        if (Model.Alerts.Count > 0)
            header.Children.Add(AlertsBanner());
        // The pattern binds period only when CurrentUnemployment is not null.
        if (Model.CurrentUnemployment is { } period)
            header.Children.Add(new NoticeBanner
            {
                Symbol = "person.badge.clock",
                Tint = Tints.Gray,
                Message = L.F("In disoccupazione dal %@: lo stipendio ricorrente e il promemoria sono sospesi.",
                              Fmt.DateLong(period.Start)),
            });
        if (Model.ExceededBudgets.Count > 0)
        {
            // Remaining is negative for an exceeded budget and is negated for display: a Remaining
            // of -25 is shown as "+" followed by 25 formatted as currency.
            var names = Parts.List(Model.ExceededBudgets.Select(status =>
                $"{status.Category.Name} (+{Fmt.Currency(-status.Remaining)})").ToList());
            header.Children.Add(new NoticeBanner
            {
                Symbol = "exclamationmark.triangle.fill",
                Tint = Tints.Orange,
                Message = L.F("Budget superato: %@", names),
                Actions = UI.Button(L.T("Vedi i budget"),
                    () => Model.SidebarSelection = new SidebarItem(Screen.Budgets), style: "DialogButton"),
            });
        }
        if (hasRows)
            header.Children.Add(ListHeader());
        return header;
    }

    /// <summary>
    /// The title counts the month's transactions. The transfer button is added only when
    /// CanTransfer is true; otherwise null is passed in its place.
    /// </summary>
    private HStack ListHeader() =>
        Parts.SectionHeader(L.F("%lld movimenti", Model.MonthTransactions.Count), null,
            UI.Tip(QuickAddButton(L.T("Uscita"), "minus", "ExpenseBrush",
                () => Model.StartNewTransaction(NewTransactionKind.Expense)), L.T("Nuova uscita")),
            UI.Tip(QuickAddButton(L.T("Entrata"), "plus", "IncomeBrush",
                () => Model.StartNewTransaction(NewTransactionKind.Income)), L.T("Nuova entrata")),
            Model.CanTransfer ? UI.Tip(QuickAddButton(L.T("Giroconto"), "arrow.left.arrow.right", "TransferBrush",
                () => Model.StartNewTransaction(NewTransactionKind.Transfer)), L.T("Nuovo giroconto tra due conti")) : null);

    /// <summary>
    /// Builds a small button with a bold icon and a title. Its automation name is set to the title
    /// because the content is a composite panel rather than plain text.
    /// </summary>
    private static Button QuickAddButton(string title, string symbol, string brush, Action action)
    {
        var icon = UI.Icon(symbol, 12, brush);
        icon.FontWeight = FontWeights.Bold;
        var button = new Button { Style = UI.Style("DialogButton") };
        button.Click += (_, _) => action();
        button.Content = UI.HStack(6, icon,
            new TextBlock { Text = title, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        UI.AutomationName(button, title);
        return button;
    }

    /// <summary>
    /// Lists at most two alerts. The "see all" button appears only with more than two: with 5
    /// alerts, two rows are shown under "Vedi tutti (5)".
    /// </summary>
    private Card AlertsBanner()
    {
        var alerts = Model.Alerts;
        var header = new BlockHeader
        {
            Title = L.T("Avvisi"),
            Symbol = "bell.badge.fill",
            Tint = Tints.Red,
            Trailing = alerts.Count > 2
                ? UI.Button(L.F("Vedi tutti (%lld)", alerts.Count),
                    () => Model.SidebarSelection = new SidebarItem(Screen.Alerts),
                    style: "DialogButton")
                : null,
        };
        var stack = UI.VStack(12, header);
        foreach (var alert in alerts.Take(2))
            stack.Children.Add(Parts.AlertRow(Model, alert));
        return UI.Card(stack, 16);
    }

    // MARK: - Tiles

    /// <summary>The tiles summarising a month: income, expenses, balance and the forecast.</summary>
    public static TileGrid SummaryTiles(PeriodTotals totals, MonthForecast forecast, PeriodTotals? previous,
                                        string previousName)
    {
        // Returns null, so no caption is shown, when there is no previous value, when
        // PeriodChange.Change gives null, or when the change's magnitude is below 0.005.
        UIElement? Change(decimal? before, decimal now, bool upIsGood)
        {
            if (before is not { } value || PeriodChange.Change(value, now) is not { } percentage
                || Math.Abs(percentage) < 0.005)
                return null;
            // Whether a change is good depends on the figure. For expenses upIsGood is false, so a
            // rise (percentage > 0) gives good = false and an up arrow in ExpenseBrush.
            var good = percentage > 0 == upIsGood;
            var row = UI.HStack(4,
                UI.WithMargin(UI.Icon(percentage > 0 ? "arrowtriangle.up.fill" : "arrowtriangle.down.fill",
                    9, good ? "IncomeBrush" : "ExpenseBrush"), 0, 3, 0, 0),
                UI.Fill(UI.Caption(L.F("%@ rispetto a %@", Fmt.Percent(Math.Abs(percentage)), previousName))));
            row.AlignTop = true;
            return row;
        }

        // The fourth tile is null when there is no forecast.
        return Parts.Tiles(
            Parts.Tile(L.T("Entrate"), "arrow.down.left", Theme.ColorOf("IncomeBrush"),
                Fmt.Currency(totals.Income), "IncomeBrush", Change(previous?.Income, totals.Income, upIsGood: true)),
            Parts.Tile(L.T("Uscite"), "arrow.up.right", Theme.ColorOf("ExpenseBrush"),
                Fmt.Currency(totals.Expenses), "ExpenseBrush", Change(previous?.Expenses, totals.Expenses, upIsGood: false)),
            Parts.Tile(L.T("Saldo"), "equal", Tints.Blue, Fmt.Currency(totals.Balance), Parts.BalanceBrush(totals.Balance),
                Change(previous?.Balance, totals.Balance, upIsGood: true)),
            forecast is null ? null : ForecastTile(forecast));
    }

    private static Card ForecastTile(MonthForecast forecast)
    {
        // A popup rather than a tooltip: it lists five figures.
        var info = UI.IconButton("info.circle",
            L.T("Saldo previsto a fine mese: come è calcolato"), () => { }, 14, "SecondaryTextBrush");
        info.Margin = new Thickness(0, -6, -8, -6);
        // The popup is created on the first click and then reused, because the closure captures
        // this variable.
        System.Windows.Controls.Primitives.Popup? popup = null;
        info.Click += (_, _) =>
        {
            popup ??= new System.Windows.Controls.Primitives.Popup
            {
                Child = ForecastDetails(forecast),
                PlacementTarget = info,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
            };
            // Each click toggles the popup. With StaysOpen false, a click elsewhere also closes
            // it.
            popup.IsOpen = !popup.IsOpen;
        };
        return Parts.Tile(L.T("Saldo previsto"), "calendar.badge.clock", Tints.Purple,
            Fmt.Currency(forecast.ProjectedBalance), Parts.BalanceBrush(forecast.ProjectedBalance),
            UI.Caption(L.T("Stima a fine mese")), info);
    }

    /// <summary>
    /// How the projection of the month is built, to be read from the `i` button of the tile it
    /// refers to.
    /// </summary>
    private static Card ForecastDetails(MonthForecast forecast)
    {
        // Two auto-sized columns hold the label and the figure.
        var details = new System.Windows.Controls.Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Uses the current row count as the new row's index, so rows appear in the order Row is
        // called. The label goes in column 0 and the figure in column 1.
        void Row(string label, decimal value, bool bold = false)
        {
            var index = details.RowDefinitions.Count;
            details.RowDefinitions.Add(new RowDefinition());
            var name = UI.Text(label, bold: bold);
            var figure = UI.Amount(Fmt.CurrencySigned(value), size: 14, bold: bold);
            figure.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            figure.Margin = new Thickness(16, 0, 0, 6);
            name.Margin = new Thickness(0, 0, 0, 6);
            System.Windows.Controls.Grid.SetRow(name, index);
            System.Windows.Controls.Grid.SetRow(figure, index);
            System.Windows.Controls.Grid.SetColumn(figure, 1);
            details.Children.Add(name);
            details.Children.Add(figure);
        }

        Row(L.T("Saldo del mese finora"), forecast.Actual.Balance);
        Row(L.T("Entrate ricorrenti in arrivo"), forecast.UpcomingRecurring.Income);
        // Expense figures are negated so each row shows its signed contribution and the list reads
        // as a sum toward the projected balance.
        Row(L.T("Uscite ricorrenti in arrivo"), -forecast.UpcomingRecurring.Expenses);
        Row(L.T("Spesa variabile stimata"), -forecast.EstimatedVariableExpenses);

        // A line, then the figure the rest of the list adds up to, then how it was obtained.
        var separator = UI.WithMargin(UI.Divider(), 0, 2, 0, 8);
        // The separator takes the next row index before its row definition is added, the same way
        // Row assigns indices.
        System.Windows.Controls.Grid.SetRow(separator, details.RowDefinitions.Count);
        System.Windows.Controls.Grid.SetColumnSpan(separator, 2);
        details.RowDefinitions.Add(new RowDefinition());
        details.Children.Add(separator);
        Row(L.T("Saldo previsto"), forecast.ProjectedBalance, bold: true);

        // The text depends on BasisMonths: above zero it describes averaging over earlier months,
        // otherwise it describes the estimate taken from this month's elapsed days.
        var note = UI.Caption(forecast.BasisMonths > 0
            ? L.F("Spesa variabile stimata: la media giornaliera dei mesi precedenti (%lld), esclusi i movimenti ricorrenti, moltiplicata per i giorni che restano (%lld).",
                  forecast.BasisMonths, forecast.DaysRemaining)
            : L.F("Non ci sono ancora mesi precedenti: la spesa variabile è stimata dai giorni già passati di questo mese, moltiplicata per i giorni che restano (%lld).",
                  forecast.DaysRemaining));
        note.MaxWidth = 300;
        note.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        var card = UI.Card(UI.VStack(4, details, note), 16);
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 16,
            ShadowDepth = 2,
            Opacity = 0.25,
        };
        card.Margin = new Thickness(8);
        return card;
    }

    /// <summary>What the screen shows while the month has no transactions.</summary>
    private FrameworkElement EmptyMonth()
    {
        // Separates an empty month in a ledger that has data from a ledger with no transactions at
        // all. Only the second case adds the import and demo cards and the welcome text.
        var hasTransactions = Model.HasTransactions;

        // The places to begin.
        var grid = new TileGrid { MinItemWidth = 180 };
        grid.Children.Add(StartCard("minus", Theme.ColorOf("ExpenseBrush"),
            L.T("Registra una spesa"), L.T("Importo, categoria e una nota: bastano pochi secondi."),
            plan: null, action: () => Model.StartNewTransaction(NewTransactionKind.Expense)));
        grid.Children.Add(StartCard("plus", Theme.ColorOf("IncomeBrush"),
            L.T("Registra un'entrata"), L.T("Stipendio, rimborsi, regali."),
            plan: null, action: () => Model.StartNewTransaction(NewTransactionKind.Income)));
        if (!hasTransactions)
        {
            grid.Children.Add(StartCard("square.and.arrow.down", Tints.Teal,
                L.T("Importa dalla banca"), L.T("Il file CSV del tuo estratto conto."),
                plan: Model.Allows(PaidFeature.CsvImport) ? null : Edition.Pro,
                action: Model.RequestImport));
            grid.Children.Add(StartCard("sparkles", Tints.Purple,
                L.T("Prova con dati di esempio"), L.T("Un anno di movimenti finti, per vedere come funziona."),
                plan: null, action: Model.StartDemo));
        }

        // One row of tiles, sized to them (the grid fills whatever width it is given).
        grid.MaxColumns = grid.Children.Count;
        // Caps the width at 212 per card plus the gaps between them: with four cards and spacing
        // s, that is 848 + 3s.
        grid.MaxWidth = grid.Children.Count * 212 + (grid.Children.Count - 1) * grid.Spacing;

        var content = UI.VStack(22,
            new IconBadge { Symbol = hasTransactions ? "calendar" : "tray.full.fill", Tint = Tints.Blue, Size = 64, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
            UI.VStack(6,
                new TextBlock { Text = hasTransactions ? L.T("Nessun movimento in questo mese") : L.T("Benvenuto in LanraVia"), Style = UI.Style("SubtitleText"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = hasTransactions
                    ? L.T("Aggiungi un movimento, oppure scegli un altro mese con le frecce in alto.")
                    : L.T("Comincia in uno di questi modi. I tuoi dati restano sul tuo computer."), Style = UI.Style("SecondaryText"), TextAlignment = TextAlignment.Center }),
            grid);
        content.Margin = new Thickness(24, 30, 24, 24);
        return content;
    }

    /// <summary>A card to begin with, full-sized so the whole thing is the thing that is clicked.</summary>
    private static Button StartCard(string symbol, System.Windows.Media.Color tint, string title, string text,
                                    Edition? plan, Action action)
    {
        var card = new Card
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            MinHeight = 150,
            BorderThickness = new Thickness(1.5),
            Child = UI.VStack(10,
                UI.HStack(8, new IconBadge { Symbol = symbol, Tint = tint, Size = 32 },
                    UI.Spacer(), plan is { } edition ? new PlanTag { Edition = edition } : null),
                UI.Headline(title),
                UI.Secondary(text, 14)),
        };

        // The hover border is the card's tint with alpha 0x99.
        var hover = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x99, tint.R, tint.G, tint.B));
        var button = new Button
        {
            Style = UI.Style("SubtleButton"),
            Padding = new Thickness(0),
            Content = card,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
        };
        UI.AutomationName(button, title);
        button.MouseEnter += (_, _) => card.BorderBrush = hover;
        // On leave the border returns to a resource reference rather than a fixed brush, so a
        // later change to SeparatorBrush still applies.
        button.MouseLeave += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");
        button.Click += (_, _) => action();
        return button;
    }

    // MARK: - Actions

    private void ConfirmDeletion(IReadOnlyList<Guid> ids)
    {
        // Uses a singular message for one id and a counted message otherwise, for example
        // "Eliminare 3 movimenti?".
        var message = ids.Count == 1 ? L.T("Eliminare il movimento?") : L.F("Eliminare %lld movimenti?", ids.Count);
        // If the user declines, the method returns and nothing is deleted.
        if (!Dialogs.Confirm(Main, message, "", confirm: L.T("Elimina"), destructive: true)) return;
        Model.Delete(ids);
    }
}
