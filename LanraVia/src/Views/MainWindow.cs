/*
 * Builds the main window in code as a two-column grid. The left column holds the profile switch
 * above the sidebar, and the right column holds the toolbar above the current screen. The window
 * listens to the profiles controller, the theme and the attached LedgerViewModel, and almost every
 * change goes through RebuildSoon, which merges a burst of changes into one Rebuild at DataBind
 * priority. Rebuild always recreates the sidebar and the toolbar, but it replaces the screen only
 * when the model, the selection or the lock state differ from what is shown, so a screen keeps its
 * own state across ordinary edits. Switching model always goes through Detach and then Attach, so
 * the window only hears one model's events at a time.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using LanraVia.Views.Screens;
using Screen = LanraVia.ViewModels.Screen;

namespace LanraVia.Views;

/// <summary>
/// The app's hub: a sidebar of the screens and saved searches, a toolbar for the month, the
/// account and the movements, and the screen chosen. It follows the profile on screen and answers
/// what the model asks of it (see MainWindow.Editors.cs).
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Subscribed to in the constructor and unsubscribed in Closed.
    /// </summary>
    private readonly ProfilesController profiles;
    /// <summary>
    /// The model whose events the window currently hears; it is replaced only through Attach.
    /// </summary>
    private LedgerViewModel model;
    private readonly ListBox sidebar = new() { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 4, 0, 8) };
    private readonly ContentControl profileHost = new() { Focusable = false, Margin = new Thickness(12, 12, 12, 4) };
    private readonly ContentControl toolbar = new() { Focusable = false };
    private readonly ContentControl content = new() { Focusable = false };
    /// <summary>What the content shows, so it is rebuilt only when that changes.</summary>
    private (LedgerViewModel Model, SidebarItem Item, bool Locked)? shown;
    /// <summary>
    /// Set while FillSidebar clears and re-adds rows, because those steps raise SelectionChanged
    /// and would otherwise write a selection back to the model halfway through a fill.
    /// </summary>
    private bool isFillingSidebar;
    /// <summary>
    /// Set while a rebuild is queued, so further requests before it runs are dropped.
    /// </summary>
    private bool isRebuildPending;

    public MainWindow(ProfilesController profiles)
    {
        this.profiles = profiles;
        model = profiles.Model;

        Title = "LanraVia";
        Width = 1180;
        Height = 760;
        MinWidth = 820;
        MinHeight = 520;
        UseLayoutRounding = true;
        FontSize = 14;
        SetResourceReference(ForegroundProperty, "TextBrush");
        SetResourceReference(BackgroundProperty, "SidebarBrush");
        // The title bar is styled once the native window exists, which is what SourceInitialized
        // signals.
        SourceInitialized += (_, _) => TitleBar.Apply(this);
        // Restored before the content is built; the matching Save runs in Closing.
        WindowPlacement.Restore(this);

        ScrollViewer.SetHorizontalScrollBarVisibility(sidebar, ScrollBarVisibility.Disabled);
        sidebar.SelectionChanged += (_, _) =>
        {
            // Ignores events raised during a fill and rows whose tag is not a SidebarItem.
            if (isFillingSidebar || sidebar.SelectedItem is not ListBoxItem { Tag: SidebarItem item }) return;
            // Setting the model raises PropertyChanged, which only queues a rebuild, so the
            // ListBox is not cleared while it is still raising this event.
            model.SidebarSelection = item;
        };
        var side = new DockPanel { Children = { profileHost, sidebar } };
        // DockPanel lets its last child fill the remaining space, so the sidebar takes all the
        // room below the profile header.
        DockPanel.SetDock(profileHost, Dock.Top);

        toolbar.Margin = new Thickness(24, 14, 24, 10);
        var detail = new Border
        {
            BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(8, 0, 0, 0),
            Child = new DockPanel { Children = { toolbar, content } },
        };
        // For the same reason, the content fills everything below the toolbar.
        DockPanel.SetDock(toolbar, Dock.Top);
        detail.SetResourceReference(Border.BackgroundProperty, "WindowBrush");
        detail.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        var grid = new Grid();
        // The left column has a fixed width and the detail column takes the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(detail, 1);
        grid.Children.Add(side);
        grid.Children.Add(detail);
        Content = grid;

        profiles.PropertyChanged += OnProfilesChanged;
        // A theme change reuses the model handler, so it only queues a rebuild; this handler is
        // removed again in Closed.
        Theme.Changed += OnModelChanged;
        Attach(model);
        // Answers requests raised before the window was shown.
        Loaded += (_, _) => AnswerRequests();
        Closing += (_, _) => WindowPlacement.Save(this);
        Closed += (_, _) =>
        {
            profiles.PropertyChanged -= OnProfilesChanged;
            Theme.Changed -= OnModelChanged;
            Detach(model);
            App.Current.MainWindowClosed();
        };
    }

    /// <summary>Opens the settings on <paramref name="tab"/>.</summary>
    public void OpenSettings(SettingsTab tab) => SettingsWindow.Open(profiles, tab, this);

    /// <summary>
    /// Order matters: store the model, subscribe, rebuild synchronously, then queue AnswerRequests
    /// so it runs against the new content.
    /// </summary>
    private void Attach(LedgerViewModel value)
    {
        model = value;
        model.Changed += OnModelChanged;
        model.PropertyChanged += OnModelPropertyChanged;
        Rebuild();
        // What the model asked for before the window was listening (an error while loading, say).
        Dispatcher.BeginInvoke(AnswerRequests);
    }

    private void Detach(LedgerViewModel value)
    {
        value.Changed -= OnModelChanged;
        value.PropertyChanged -= OnModelPropertyChanged;
    }

    private void OnProfilesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A profile switch brings a different model instance, which is reattached; any other
        // profile change only needs the header and sidebar refreshed.
        if (!ReferenceEquals(profiles.Model, model))
        {
            Detach(model);
            Attach(profiles.Model);
        }
        else
        {
            RebuildSoon();
        }
        // Queued in both branches, so requests from a newly attached model or an existing one are
        // answered after the rebuild.
        Dispatcher.BeginInvoke(AnswerRequests);
    }

    private void OnModelChanged(object? sender, EventArgs e) => RebuildSoon();

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a sidebar selection change rebuilds through this path; any other property change
        // only answers requests.
        if (e.PropertyName == nameof(LedgerViewModel.SidebarSelection)) RebuildSoon();
        else Dispatcher.BeginInvoke(AnswerRequests);
    }

    /// <summary>
    /// Rebuilds once the current event is over, so a picker or the sidebar is never replaced while
    /// it is still reporting its own change; bursts of changes make one rebuild.
    /// </summary>
    private void RebuildSoon()
    {
        // Five changes raised in one event give a single rebuild.
        if (isRebuildPending) return;
        isRebuildPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before Rebuild, so a change raised during the rebuild schedules a further
            // pass instead of being lost.
            isRebuildPending = false;
            Rebuild();
        }, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    /// <summary>The sidebar, the toolbar and, when what it shows changed, the screen.</summary>
    private void Rebuild()
    {
        FillSidebar();
        profileHost.Content = ProfileSwitch();
        toolbar.Content = Toolbar();

        var item = model.SidebarSelection;
        var feature = item.Style.Feature;
        // A screen is locked only when its style names a feature the model does not allow; a
        // screen without a feature is never locked.
        var locked = feature is { } paid && !model.Allows(paid);
        // The nullable tuple is compared element by element with ==, and shown starts as null, so
        // the first Rebuild always builds a screen and a new model always gets a new one.
        if (shown == (model, item, locked)) return;
        shown = (model, item, locked);
        // locked can only be true when feature has a value, which is why the null-forgiving Value
        // is used.
        content.Content = locked ? new LockedFeatureView(feature!.Value, this) : ScreenFactory.Make(item, model, this);
    }

    private void FillSidebar()
    {
        isFillingSidebar = true;
        sidebar.Items.Clear();
        // Lists every Screen value except SavedSearch in enum order, then one row per saved search
        // in stored order.
        var items = Enum.GetValues<Screen>().Where(screen => screen != Screen.SavedSearch).Select(screen => new SidebarItem(screen))
            .Concat(model.Ledger.SavedSearches.Select(search => SidebarItem.SavedSearch(search.Id)));
        foreach (var item in items)
        {
            var style = item.Style;
            // The id comes from the same SavedSearches list enumerated just above, so First finds
            // it.
            var title = item.SearchId is { } id ? model.Ledger.SavedSearches.First(search => search.Id == id).Name : style.Title;
            var row = new ListBoxItem
            {
                Tag = item,
                Style = UI.Style("SidebarItem"),
                Content = UI.HStack(10, new IconBadge { Symbol = style.Symbol, Tint = style.Tint, Size = 22 },
                    UI.Fill(UI.Text(title)),
                    style.Feature is { } feature && !model.Allows(feature) ? UI.Icon("lock.fill", 11, "SecondaryTextBrush") : null),
            };
            UI.AutomationName(row, title);
            sidebar.Items.Add(row);
            // The row equal to the model's selection is selected while the fill flag is still set,
            // so no selection is written back.
            if (item == model.SidebarSelection) sidebar.SelectedItem = row;
        }
        isFillingSidebar = false;
    }

    /// <summary>The name of the finances on screen; with managed profiles, a menu to switch between them.</summary>
    private UIElement ProfileSwitch()
    {
        var name = UI.HStack(8, UI.Icon(profiles.Current?.Symbol ?? "person.crop.circle.fill", 16, "AccentBrush"),
            UI.Fill(new TextBlock { Text = profiles.CurrentName, Style = UI.Style("BodyStrongText"), TextTrimming = TextTrimming.CharacterEllipsis }));
        // Without managed profiles the header is just the name, with no menu.
        if (profiles.List.Profiles.Count == 0) return name;
        return UI.MenuButton(UI.HStack(6, UI.Fill(name), UI.Icon("chevron.down", 10, "SecondaryTextBrush")), () =>
        {
            var menu = new ContextMenu();
            // Opening null returns to the user's own finances; only profiles accepted by IsUsable
            // follow.
            menu.Items.Add(Dialogs.MenuItem(L.T("Le mie finanze"), "person.crop.circle", () => profiles.Open(null)));
            foreach (var profile in profiles.List.Profiles.Where(profiles.IsUsable))
                menu.Items.Add(Dialogs.MenuItem(profile.DisplayName, profile.Symbol, () => profiles.Open(profile.Id)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Dialogs.MenuItem(L.T("Gestioni…"), "person.2", () => OpenSettings(SettingsTab.Profiles)));
            return menu;
        }, "SubtleButton");
    }

    private UIElement Toolbar()
    {
        var item = model.SidebarSelection;
        // Unlike the sidebar, this uses FirstOrDefault and falls back to the screen's own title
        // when the saved search is no longer in the ledger.
        var title = item.SearchId is { } id
            ? model.Ledger.SavedSearches.FirstOrDefault(search => search.Id == id)?.Name ?? item.Style.Title
            : item.Style.Title;
        var bar = UI.HStack(8, UI.Headline(title), UI.Spacer());

        if (model.IsDemo)
            bar.Children.Add(UI.Button(L.T("Esci dalla demo"), model.EndDemo, "DialogButton", "xmark.circle.fill"));
        // Month navigation appears only on screens that follow the selected month, and "Oggi" only
        // appears when another month is shown.
        if (item.FollowsSelectedMonth)
        {
            bar.Children.Add(UI.IconButton("chevron.left", L.T("Mese precedente"), model.ShowPreviousMonth));
            bar.Children.Add(UI.WithWidth(new TextBlock { Text = model.MonthTitle, Style = UI.Style("BodyStrongText"), TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, 130));
            bar.Children.Add(UI.IconButton("chevron.right", L.T("Mese successivo"), model.ShowNextMonth));
            if (!model.IsCurrentMonth) bar.Children.Add(UI.Button(L.T("Oggi"), model.ShowCurrentMonth));
        }
        if (model.ShowsAccounts)
        {
            // The empty id stands for all accounts; the picker maps it back to a null
            // SelectedAccountId, so selecting it clears the filter.
            var accounts = new[] { ("", L.T("Tutti i conti")) }.Concat(model.Ledger.Accounts.Select(account => (account.Id, account.Name)));
            var picker = UI.Picker(accounts, model.SelectedAccountId ?? "", id => model.SelectedAccountId = id.Length == 0 ? null : id, 170);
            UI.AutomationName(picker, L.T("Conto"));
            bar.Children.Add(picker);
        }
        bar.Children.Add(UI.MenuButton(UI.Label("plus", L.T("Nuovo")), () =>
        {
            var menu = new ContextMenu();
            menu.Items.Add(Dialogs.MenuItem(L.T("Uscita"), "minus.circle", () => model.StartNewTransaction(NewTransactionKind.Expense)));
            menu.Items.Add(Dialogs.MenuItem(L.T("Entrata"), "plus.circle", () => model.StartNewTransaction(NewTransactionKind.Income)));
            // The transfer entry is offered only when the model reports CanTransfer.
            if (model.CanTransfer)
                menu.Items.Add(Dialogs.MenuItem(L.T("Giroconto"), "arrow.left.arrow.right", () => model.StartNewTransaction(NewTransactionKind.Transfer)));
            return menu;
        }, "PrimaryButton", L.T("Nuovo movimento")));
        bar.Children.Add(UI.IconButton("square.and.arrow.down", L.T("Importa un file CSV…"), model.RequestImport));
        bar.Children.Add(UI.MenuButton(UI.Icon("square.and.arrow.up", 13), () => new ContextMenu
        {
            Items =
            {
                Dialogs.MenuItem(L.T("Esporta il mese"), null, () => model.RequestExport(onlySelectedMonth: true)),
                Dialogs.MenuItem(L.T("Esporta tutti i movimenti"), null, () => model.RequestExport(onlySelectedMonth: false)),
            },
        }, "SubtleButton", L.T("Esporta in CSV")));
        // Opens the settings with no particular tab.
        bar.Children.Add(UI.IconButton("gearshape", L.T("Impostazioni"), () => SettingsWindow.Open(profiles, null, this)));
        return bar;
    }
}
