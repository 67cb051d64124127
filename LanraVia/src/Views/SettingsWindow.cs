/*
 * Shows a single settings window: a sidebar with one entry per SettingsTab and, on the right, the
 * page for the selected tab. The page is thrown away and rebuilt by Rebuild whenever the
 * selection, the profiles controller, the current model or the theme changes. Text typed into
 * fields and the outcome messages live in fields of the window, not in the controls, so they
 * survive each rebuild. License operations go through Run, which marks the window busy, rebuilds,
 * awaits the operation and rebuilds again with its outcome. Two small panels, AdaptiveRow and
 * Columns, switch between side-by-side and stacked layouts depending on the width they get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using LanraVia.Infrastructure;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.ViewModels;
using WinClipboard = System.Windows.Clipboard;

namespace LanraVia.Views;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The one open instance. Open creates it when this is null and reuses it otherwise; the Closed
    /// handler sets it back to null, so the next Open builds a fresh window.
    /// </summary>
    private static SettingsWindow? shared;

    private readonly ProfilesController profiles;
    /// <summary>
    /// Not readonly because Profiles_PropertyChanged replaces it when the controller switches to
    /// another model, moving the Changed subscription along with it.
    /// </summary>
    private LedgerViewModel model;
    private readonly ListBox nav = new() { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// One sidebar item per tab, filled once in the constructor; used to select a tab by value and
    /// to refresh every row's content on each rebuild.
    /// </summary>
    private readonly Dictionary<SettingsTab, ListBoxItem> items = [];
    private readonly TextBlock pageTitle = new() { Margin = new Thickness(32, 20, 32, 16) };
    private readonly ScrollViewer scroller = new();
    private readonly ContentControl page = new() { Focusable = false };
    /// <summary>
    /// The tab that Rebuild last drew, null before the first rebuild. Rebuild compares it with the
    /// selected tab to decide whether to keep the scroll offset, and the selection handler falls
    /// back to it when the selection is emptied.
    /// </summary>
    private SettingsTab? shownTab;
    /// <summary>
    /// Typed text for the license key, activation code and add-on fields. Each rebuild creates new
    /// text boxes, so these fields carry the text across; each is reset to empty after a successful
    /// use.
    /// </summary>
    private string keyText = "";
    private string codeText = "";
    private string addonText = "";
    /// <summary>
    /// Outcome of the last license action, shown by Feedback. Run clears it when an action starts,
    /// and removing the license clears it too.
    /// </summary>
    private (string Message, bool IsError)? result;
    /// <summary>
    /// Outcome of the last add-on insertion. It is replaced by the next attempt and otherwise stays
    /// on the Profiles page.
    /// </summary>
    private (string Message, bool IsError)? addonMessage;
    /// <summary>
    /// Error returned by the last profile removal; a successful removal stores null and hides the
    /// banner.
    /// </summary>
    private string? profileError;
    /// <summary>
    /// True only while Run awaits an operation. Feedback shows a progress banner in that state, and
    /// LicensePage disables its sections.
    /// </summary>
    private bool isWorking;

    /// <summary>
    /// Private: windows are created only through Open, which keeps at most one in shared.
    /// </summary>
    private SettingsWindow(ProfilesController profiles)
    {
        this.profiles = profiles;
        this.model = profiles.Model;

        Title = L.T("Impostazioni") + " – LanraVia";
        Width = 880;
        Height = 660;
        MinWidth = 680;
        MinHeight = 460;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        FontSize = 14;
        SetResourceReference(ForegroundProperty, "TextBrush");
        SetResourceReference(BackgroundProperty, "SidebarBrush");
        SourceInitialized += (_, _) => TitleBar.Apply(this);

        // Items are added in enum order. That order is both the sidebar order and the order
        // Ctrl+Tab cycles through.
        foreach (var tab in Enum.GetValues<SettingsTab>())
        {
            var item = new ListBoxItem { Tag = tab, Style = UI.Style("SidebarItem") };
            UI.AutomationName(item, PageTitle(tab));
            items[tab] = item;
            nav.Items.Add(item);
        }
        // Disabling horizontal scrolling gives the rows a finite width, so a long label is cut
        // with an ellipsis instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(nav, ScrollBarVisibility.Disabled);

        pageTitle.Style = UI.Style("TitleText");
        scroller.Style = UI.Style("ScreenScroller");
        scroller.Padding = new Thickness(32, 0, 32, 32);
        scroller.Focusable = false;
        // The right-hand pane: a border open on the right and bottom, with only the top-left
        // corner rounded. The title is docked at the top and the page fills the rest, because a
        // DockPanel's last child fills by default.
        Border detail = new()
        {
            BorderThickness = new Thickness(1, 1, 0, 0),
            CornerRadius = new CornerRadius(8, 0, 0, 0),
            Child = new DockPanel { Children = { pageTitle, page } }
        };
        DockPanel.SetDock(pageTitle, Dock.Top);
        detail.SetResourceReference(Border.BackgroundProperty, "WindowBrush");
        detail.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");

        // The sidebar column is fixed at 232 pixels, and the detail pane takes all the remaining
        // width.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(detail, 1);
        grid.Children.Add(nav);
        grid.Children.Add(detail);
        Content = grid;

        // The initial selection comes from the persisted tab. It is set before the
        // SelectionChanged handler is attached, so it neither saves nor rebuilds; the Rebuild at
        // the end of the constructor draws it.
        nav.SelectedItem = items[Saved];
        nav.SelectionChanged += (_, _) =>
        {
            // If the selection is cleared, or lands on something that is not a tab item, the tab
            // on screen (or the saved one) is selected again without a rebuild.
            if (nav.SelectedItem is not ListBoxItem { Tag: SettingsTab tab })
            {
                nav.SelectedItem = items[shownTab ?? Saved];
                return;
            }
            // The tab is persisted before rebuilding, so reopening the window returns to the last
            // tab viewed.
            SaveTab(tab);
            Rebuild();
        };
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Tab moves forward and Ctrl+Shift+Tab moves back, wrapping at both ends. Adding
            // Count keeps the left operand non-negative, because % keeps the sign in C#. With 5
            // items, going back from index 0 gives (0 - 1 + 5) % 5 = 4.
            if (e.Key == System.Windows.Input.Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                int direction = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
                nav.SelectedIndex = (nav.SelectedIndex + direction + nav.Items.Count) % nav.Items.Count;
                (nav.SelectedItem as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape closes the window from anywhere inside it. Closing runs the Closed
                // handler, which drops every subscription.
                Close();
                e.Handled = true;
            }
        };
        Loaded += (_, _) =>
        {
            // Gives the sidebar item focus on load, but only when keyboard focus is not already on
            // an element inside this window.
            if (Keyboard.FocusedElement as DependencyObject is not { } focused || !IsAncestorOf(focused))
                (nav.SelectedItem as ListBoxItem)?.Focus();
        };
        // Theme.Changed reuses Model_Changed so that swatches and theme-dependent colors are
        // redrawn. The Closed handler reads the model field at close time, so it unsubscribes from
        // whichever model is current then.
        this.profiles.PropertyChanged += Profiles_PropertyChanged;
        model.Changed += Model_Changed;
        Theme.Changed += Model_Changed;
        Closed += (_, _) =>
        {
            this.profiles.PropertyChanged -= Profiles_PropertyChanged;
            model.Changed -= Model_Changed;
            Theme.Changed -= Model_Changed;
            shared = null;
        };

        // First render. The selected item already matches the saved tab, so Rebuild has a tab to
        // draw.
        Rebuild();
    }

    public static void Open(ProfilesController profiles, SettingsTab? tab, Window? owner)
    {
        // The requested tab is persisted first, so a window constructed below reads it through
        // Saved as its initial selection.
        if (tab is { } chosen)
            SettingsStore.Shared.Set(SettingsStore.SettingsTab, Key(chosen));

        if (shared is null)
        {
            shared = new SettingsWindow(profiles);
            // The owner is only assigned when the window is created and the owner is visible; a
            // reused window keeps its original placement.
            if (owner is not null && owner.IsVisible)
            {
                shared.Owner = owner;
                shared.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                shared.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }
        // On a reused window, selecting a different tab raises SelectionChanged, which saves it
        // and rebuilds. On a new window the item is already selected, so nothing fires.
        if (tab is { } show)
            shared.nav.SelectedItem = shared.items[show];
        shared.Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings it to the front.
        if (shared.WindowState == WindowState.Minimized)
            shared.WindowState = WindowState.Normal;
        shared.Activate();
    }

    /// <summary>
    /// Stable keys stored in settings. General and any value not listed both map to "general".
    /// </summary>
    private static string Key(SettingsTab tab) => tab switch
    {
        SettingsTab.Backup => "backup",
        SettingsTab.Appearance => "appearance",
        SettingsTab.License => "license",
        SettingsTab.Profiles => "profiles",
        _ => "general",
    };

    /// <summary>
    /// Finds the tab whose key equals the stored string. If nothing is stored or nothing matches,
    /// it falls back to General.
    /// </summary>
    private static SettingsTab Saved => Enum.GetValues<SettingsTab>()
        .FirstOrDefault(tab => Key(tab) == SettingsStore.Shared.GetString(SettingsStore.SettingsTab), SettingsTab.General);

    /// <summary>
    /// Localized title used for the sidebar label, the sidebar item's automation name and the page
    /// header.
    /// </summary>
    private static string PageTitle(SettingsTab tab) => tab switch
    {
        SettingsTab.Backup => L.T("Backup"),
        SettingsTab.Appearance => L.T("Aspetto"),
        SettingsTab.License => L.T("Licenza"),
        SettingsTab.Profiles => L.T("Gestioni"),
        _ => L.T("Generali"),
    };

    /// <summary>
    /// Runs on any property change of the controller. When the controller's Model instance has been
    /// replaced, the Changed subscription moves from the old model to the new one, so later model
    /// changes still reach this window. The page is rebuilt in every case.
    /// </summary>
    private void Profiles_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(profiles.Model, model))
        {
            model.Changed -= Model_Changed;
            model = profiles.Model;
            model.Changed += Model_Changed;
        }
        Rebuild();
    }

    private void Model_Changed(object? sender, EventArgs e) => Rebuild();

    /// <summary>
    /// Each accessor reads the current model at call time, so page builders follow a model swap
    /// without extra work.
    /// </summary>
    private LicenseState LicenseState => model.LicenseState;
    private License CurrentLicense => model.License;
    private string? DeviceCode => model.DeviceCode;
    private string? LicenseProblem => model.LicenseProblem;
    private IReadOnlyList<BackupInfo> Backups => model.Backups;
    private string? BackupFolder => model.BackupFolder;

    private static void SaveTab(SettingsTab tab) => SettingsStore.Shared.Set(SettingsStore.SettingsTab, Key(tab));

    /// <summary>
    /// Rebuilds the whole content for the selected tab. It does nothing while no tab item is
    /// selected. It captures the focused element's key and the scroll offset before replacing the
    /// controls, and restores both after layout.
    /// </summary>
    private void Rebuild()
    {
        if (nav.SelectedItem is not ListBoxItem { Tag: SettingsTab tab })
            return;
        var focus = UI.FocusedKey(this);
        // The offset is kept only when the same tab is redrawn; switching to another tab starts at
        // the top.
        double offset = shownTab == tab ? scroller.VerticalOffset : 0;
        // Every sidebar row is rebuilt, not just the selected one, because the Profiles row's lock
        // state depends on the current model.
        foreach (var (navTab, item) in items)
            item.Content = NavRow(navTab);
        pageTitle.Text = PageTitle(tab);

        // Without the managed-profiles feature, the Profiles page is replaced by a locked-feature
        // view that sits directly in page, outside the scroller.
        if (tab == SettingsTab.Profiles && !model.Allows(PaidFeature.ManagedProfiles))
        {
            scroller.Content = null;    // toglie anche l'ordine di tasto sui campi non visibili
            // The view's license action selects the License tab, which goes through
            // SelectionChanged and rebuilds.
            page.Content = new LockedFeatureView(PaidFeature.ManagedProfiles,
                                                 openLicense: () => nav.SelectedItem = items[SettingsTab.License]);
        }
        else
        {
            // Each builder returns its sections in display order. Some entries can be null, for
            // example BackupPage's profile card when no managed profile is open.
            FrameworkElement[] pageControls = tab switch
            {
                SettingsTab.Backup => BackupPage(),
                SettingsTab.Appearance => AppearancePage(),
                SettingsTab.License => LicensePage(),
                SettingsTab.Profiles => ProfilesPage(),
                _ => GeneralPage(),
            };
            // The stack is capped at 1000 pixels and aligned left, so on a wide window the extra
            // space stays empty on the right.
            var stack = UI.VStack(28, [.. pageControls]);
            stack.MaxWidth = 1000;
            stack.HorizontalAlignment = HorizontalAlignment.Left;
            scroller.Content = stack;
            page.Content = scroller;
        }
        shownTab = tab;
        // Deferred to Loaded priority so that the new content is laid out first. Only then can the
        // saved offset be applied against its real extent and the focus key be found among the new
        // controls.
        Dispatcher.BeginInvoke(() =>
        {
            scroller.ScrollToVerticalOffset(offset);
            UI.RestoreFocus(this, focus);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds one sidebar row: icon, a label that trims with an ellipsis, and an optional plan tag.
    /// Only the Profiles row can be locked; when it is, the icon is drawn at 55% opacity, the label
    /// uses the secondary brush, and a PlanTag in the third column shows the edition the feature
    /// requires.
    /// </summary>
    private Grid NavRow(SettingsTab tab)
    {
        var (symbol, tint, locked) = tab switch
        {
            SettingsTab.Backup => ("externaldrive.badge.timemachine", Tints.Teal, false),
            SettingsTab.Appearance => ("paintpalette", Tints.Pink, false),
            SettingsTab.License => ("key", Tints.Orange, false),
            SettingsTab.Profiles => ("person.2", Tints.Purple, !model.Allows(PaidFeature.ManagedProfiles)),
            _ => ("gearshape", Tints.Gray, false),
        };
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new IconBadge { Symbol = symbol, Tint = tint, Size = 20, Opacity = locked ? 0.55 : 1 });
        var label = new TextBlock
        {
            Text = PageTitle(tab),
            Margin = new Thickness(12, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (locked)
            label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        if (locked)
        {
            PlanTag tag = new() { Edition = PaidFeatures.RequiredEdition(PaidFeature.ManagedProfiles) };
            Grid.SetColumn(tag, 2);
            row.Children.Add(tag);
        }
        return row;
    }

    /// <summary>
    /// Stacks an optional section header above its cards. Null cards are skipped, so callers can
    /// pass conditional cards inline as ternaries.
    /// </summary>
    private static VStack Group(string? header, params UIElement?[] cards)
    {
        var stack = UI.VStack(4);
        if (header is not null)
            stack.Children.Add(new TextBlock
            {
                Text = header,
                Style = UI.Style("SectionHeaderText"),
                Margin = new Thickness(2, 0, 0, 4),
            });
        foreach (var card in cards)
            if (card is not null)
                stack.Children.Add(card);
        return stack;
    }

    // Si spezza in due righe quando non c'è spazio per titolo e selettore affiancati: così un controllo largo, come il selettore della lingua, non lascia il titolo attaccato al bordo sinistro, e non si vede nulla tagliato.
    private sealed class AdaptiveRow : Panel
    {
        /// <summary>
        /// Gap is the horizontal space between header and control when side by side. MinHeaderWidth
        /// is the narrowest header accepted before the row switches to stacked.
        /// </summary>
        private const double Gap = 16;
        private const double MinHeaderWidth = 220;
        private readonly UIElement header;
        private readonly UIElement? control;
        /// <summary>
        /// Left offset of the control when stacked. Row passes 36 after an icon, so the control
        /// lines up under the title text instead of under the icon.
        /// </summary>
        private readonly double indent;
        /// <summary>
        /// Decided in MeasureOverride and read in ArrangeOverride, so arrangement follows the last
        /// measure pass.
        /// </summary>
        private bool stacked;

        public AdaptiveRow(UIElement header, UIElement? control, double indent)
        {
            this.header = header;
            this.control = control;
            this.indent = indent;
            Children.Add(header);
            if (control is not null)
                Children.Add(control);
        }

        protected override Size MeasureOverride(Size available)
        {
            // Without a control, the header alone takes the whole slot.
            if (control is null)
            {
                header.Measure(available);
                return header.DesiredSize;
            }
            // The control is measured with unlimited width first, to learn its natural width
            // before deciding on the layout.
            control.Measure(new Size(double.PositiveInfinity, available.Height));
            var controlSize = control.DesiredSize;
            // With unlimited width, for example inside a horizontal stack, the row never stacks
            // and reports the side-by-side size.
            if (double.IsInfinity(available.Width))
            {
                stacked = false;
                header.Measure(available);
                return new Size(header.DesiredSize.Width + Gap + controlSize.Width, Math.Max(header.DesiredSize.Height, controlSize.Height));
            }
            // The header would get the width left after the control and the gap. For example, with
            // 400 available and a 200-wide control, 400 - 200 - 16 = 184 is below 220, so the row
            // stacks; with 500 available, 284 remains and the row stays side by side.
            stacked = available.Width - controlSize.Width - Gap < MinHeaderWidth;
            if (stacked)
            {
                // Stacked: the header gets the full width, and the control is measured again with
                // the width left after the indent, never below zero. The reported height is header
                // + 12 + control.
                header.Measure(new Size(available.Width, double.PositiveInfinity));
                control.Measure(new Size(Math.Max(0, available.Width - indent), double.PositiveInfinity));
                return new Size(available.Width, header.DesiredSize.Height + 12 + control.DesiredSize.Height);
            }
            // Side by side: the header wraps within the width left of the control, and the row is
            // as tall as the taller of the two.
            header.Measure(new Size(available.Width - controlSize.Width - Gap, double.PositiveInfinity));
            return new Size(available.Width, Math.Max(header.DesiredSize.Height, controlSize.Height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            if (control is null)
            {
                header.Arrange(new Rect(final));
                return final;
            }
            // This is the control's desired size from the last measure. In the stacked case that
            // is the second, narrower measure.
            var controlSize = control.DesiredSize;
            if (stacked)
            {
                header.Arrange(new Rect(0, 0, final.Width, header.DesiredSize.Height));
                // Placed under the header after the same 12-pixel gap used in MeasureOverride. Its
                // width is capped to what remains right of the indent.
                control.Arrange(new Rect(indent, header.DesiredSize.Height + 12, Math.Min(controlSize.Width, Math.Max(0, final.Width - indent)), controlSize.Height));
            }
            else
            {
                // The header takes the left part, and the control sits flush right and vertically
                // centered. With a final size of 500×40 and a 200×30 control, the control lands at
                // x = 300, y = 5.
                header.Arrange(new Rect(0, 0, Math.Max(0, final.Width - controlSize.Width - Gap), final.Height));
                control.Arrange(new Rect(final.Width - controlSize.Width, (final.Height - controlSize.Height) / 2, controlSize.Width, controlSize.Height));
            }
            return final;
        }
    }

    // Titolo con descrizione facoltativa e, se c'è un simbolo, l'icona davanti; il controllo va sulla destra.
    private static AdaptiveRow Row(string? symbol, string title, object? description, UIElement? control)
    {
        // The title wraps. A string description becomes a caption, an element is used as given,
        // and anything else adds nothing below the title.
        UIElement titleText = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        UIElement? detail = description switch
        {
            string caption => new TextBlock { Text = caption, Style = UI.Style("CaptionText") },
            UIElement element => element,
            _ => null,
        };
        var labels = UI.VStack(2, titleText, detail);
        labels.VerticalAlignment = VerticalAlignment.Center;
        // Without a symbol, a stacked control starts at the left edge.
        if (symbol is null)
            return new AdaptiveRow(labels, control, 0);
        var icon = UI.Icon(symbol, 18, (string?)null);
        icon.Width = 20;
        icon.TextAlignment = TextAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The 20-pixel icon plus the 16-pixel spacing give the 36-pixel indent, so a stacked
        // control lines up with the labels.
        return new AdaptiveRow(UI.HStack(16, icon, UI.Fill(labels)), control, 36);
    }

    // Un'impostazione su una riga: icona, titolo e descrizione a sinistra, il controllo sulla destra.
    private static Card Setting(string symbol, string title, object? description, UIElement control)
    {
        // The control is placed inside the Row. MinHeight 64 keeps single-line settings the same
        // height as rows with a description.
        var header = Row(symbol, title, description, control);
        header.VerticalAlignment = VerticalAlignment.Center;
        return new Card
        {
            Padding = new Thickness(16, 12, 16, 12),
            MinHeight = 64,
            Child = header,
        };
    }

    // Una scheda con le righe separate da un filetto, come nelle tabelle di Impostazioni di sistema; ogni riga tiene il minimo con cui un campo di testo e un pulsante stanno impilati, così la scheda resta leggibile anche senza opzioni accanto a una riga.
    private static Card ListCard(params UIElement?[] rows)
    {
        // Null rows are skipped before any divider is added. A divider goes in only when a row
        // already exists, so dividers appear only between rows and never at the top or bottom.
        VStack stack = new();
        foreach (var row in rows)
            if (row is not null)
            {
                if (stack.Children.Count > 0)
                    stack.Children.Add(UI.Divider());
                stack.Children.Add(new Border
                {
                    Padding = new Thickness(16, 12, 16, 12),
                    MinHeight = 52,
                    Child = row,
                });
            }
        // The card has no padding of its own; each row's border supplies it, so dividers run to
        // the card's edges.
        return new Card { Padding = new Thickness(0), Child = stack };
    }

    private static TextBlock Footnote(string text) => new()
    {
        Text = text,
        Style = UI.Style("CaptionText"),
        Margin = new Thickness(2, 4, 2, 0),
    };

    private static NoticeBanner Notice(string text, Color tint, string symbol, object? actions = null) =>
        new() { Message = text, Tint = tint, Symbol = symbol, Actions = actions };

    /// <summary>
    /// Maps an outcome to its banner: red with a cross for errors, green with a check mark
    /// otherwise.
    /// </summary>
    private static NoticeBanner Outcome(string text, bool isError) =>
        isError ? Notice(text, Tints.Red, "xmark") : Notice(text, Tints.Green, "checkmark");

    private static ToggleButton Switch(string name, bool isOn, Action<bool> changed)
    {
        // IsChecked is set in the initializer, before the handlers are attached, so the callback
        // runs only for user changes and not for the initial state.
        ToggleButton toggle = new() { IsChecked = isOn, Style = UI.Style("ToggleSwitch"), VerticalAlignment = VerticalAlignment.Center };
        UI.AutomationName(toggle, name);
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    private static TextBlock Value(string text) => new()
    {
        Text = text,
        Style = UI.Style("SecondaryText"),
        TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // Un'azione discreta messa a filo col testo sopra, scostata a sinistra così il testo del pulsante cade sul bordo della scheda: come il «Si è verificato un problema...» di Impostazioni di sistema.
    private static Button Leading(Button link)
    {
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.Margin = new Thickness(-2, 0, 0, 0);
        return link;
    }

    /// <summary>
    /// Lets Enter in a field trigger a button as a click would. The disabled check means a button
    /// disabled for empty input cannot be fired this way either.
    /// </summary>
    private static void Press(Button button)
    {
        if (!button.IsEnabled)
            return;
        // Raises the Click routed event, so handlers attached to Click run the same way as for a
        // mouse click.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    // MARK: Generali

    private FrameworkElement[] GeneralPage()
    {
        // The switch persists the choice and applies it to the tray icon right away.
        var trayIcon = Switch(L.T("Icona nell'area di notifica"), Notifier.Shared.ShowsIcon, value =>
        {
            SettingsStore.Shared.Set(SettingsStore.ShowsTrayIcon, value);
            Notifier.Shared.ShowsIcon = value;
        });
        var saved = AppLanguages.Saved;
        var language = UI.Picker(AppLanguages.All.Select(option => (option, AppLanguages.Title(option))),
            saved, option =>
            {
                AppLanguages.Save(option);
                // The restart banner below compares the saved language with the one the app
                // started with. Rebuilding after saving makes it appear, or disappear when the
                // launch language is picked again.
                Rebuild();      // mostra l'avviso per il riavvio
            });
        language.MinWidth = 200;
        UI.FocusKey(language, "language");
        UI.AutomationName(language, L.T("Lingua dell'app"));
        // The banner is shown only when the saved language differs from the language in use since
        // launch.
        NoticeBanner? restart = saved == AppLanguages.AtLaunch
            ? null
            : Notice(L.T("La nuova lingua si applica al riavvio di LanraVia."), Tints.Blue, "arrow.clockwise", UI.Button(L.T("Riavvia ora"), AppLanguages.Relaunch, "DialogButton"));
        return
        [
            Group(null, Setting("bell", L.T("Icona nell'area di notifica"), L.T("Un'icona accanto all'orologio di Windows per aggiungere un movimento senza aprire la finestra di LanraVia. Con l'icona, chiudere la finestra lascia LanraVia attivo per l'aggiunta rapida e le notifiche."), trayIcon)),
            Group(L.T("Lingua"), Setting("globe", L.T("Lingua dell'app"), null, language), restart),
        ];
    }

    // MARK: Backup

    private FrameworkElement[] BackupPage()
    {
        FrameworkElement? profileCard = null;
        // The profile card appears only while a managed profile is open; otherwise the first
        // section is null.
        if (model.Profile is { } profile)
            profileCard = UI.Card(UI.HStack(16, new IconBadge { Symbol = profile.Symbol, Tint = Tints.Purple, Size = 40 },
                UI.Fill(UI.VStack(2,
                    UI.Headline(L.F("Backup di %@", profile.DisplayName)),
                    UI.Caption(L.T("Ogni backup porta questo nome, anche nella cartella in Esplora file.")))))
            , padding: 16);

        // The "last backup" text is taken from the first entry of Backups, and reads "Nessuno"
        // when the list is empty.
        var last = Backups.FirstOrDefault();
        string lastText = last is null ? L.T("Nessuno") : DateAndTime(last.Date);
        // The full path would be trimmed with an ellipsis, so it is also given as the tooltip. A
        // dash is shown when there is no folder.
        TextBlock pathText = new()
        {
            Text = BackupFolder ?? "—",
            Style = UI.Style("CaptionText"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = BackupFolder,
        };
        // The link to go back to the default folder is offered only while a custom folder is set.
        // The -4 left margin lines its text up with the path above.
        var folderButtons = UI.VStack(2,
            pathText,
            model.CustomBackupFolder is not null
                ? UI.WithMargin(UI.Link(L.T("Usa la cartella predefinita"), model.UseDefaultBackupFolder), left: -4)
                : null);
        folderButtons.HorizontalAlignment = HorizontalAlignment.Stretch;
        var picker = UI.HStack(8,
            UI.Button(L.T("Scegli cartella…"), ChooseBackupFolder, "DialogButton"),
            UI.Button(L.T("Mostra in Esplora file"), () =>
            {
                if (BackupFolder is { } path)
                {
                    // The folder is created before it is revealed, so the button works even before
                    // the first backup has been written there. If the folder already exists, this
                    // step changes nothing.
                    Directory.CreateDirectory(path);
                    Dialogs.Reveal(path);
                }
            }, "DialogButton"));
        // A backup error banner appears inside this group only when the model reports one. The
        // footnote includes the number of backups kept.
        var backupSection = Group(L.T("Backup automatici"),
            Setting("clock", L.T("Ultimo backup"), lastText, UI.Button(L.T("Esegui un backup ora"), model.BackupNow, "DialogButton")),
            Setting("folder", L.T("Cartella"), folderButtons, picker),
            model.BackupError is { } problem ? Notice(problem, Tints.Red, "exclamationmark.triangle") : null,
            Footnote(L.F("LanraVia fa un backup al giorno di movimenti e allegati e tiene gli ultimi %lld. Scegli una cartella su OneDrive o su un disco esterno per averli anche fuori da questo computer.", BackupStore.Kept)));

        FrameworkElement? availableSection = null;
        // The list of available backups appears only when at least one exists, so there is no
        // empty card.
        if (Backups.Count > 0)
        {
            var rows = Backups.Select(backup =>
            {
                FrameworkElement? tag = null;
                if (backup.ProfileName is { } tagged)
                    tag = new Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(7, 1, 7, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Background = new SolidColorBrush(Color.FromArgb(38, Tints.Purple.R, Tints.Purple.G, Tints.Purple.B)),
                        Child = new TextBlock
                        {
                            Text = tagged,
                            FontSize = 12,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Tints.Purple),
                        },
                    };
                Button button = UI.Button(L.T("Ripristina…"), () => Restore(backup), "DialogButton");
                // Restoring is disabled in demo mode, but the row is still listed.
                button.IsEnabled = !model.IsDemo;
                return new AdaptiveRow(UI.HStack(12,
                    UI.Icon("clock", 14, "SecondaryTextBrush"),
                    UI.Text(DateAndTime(backup.Date)),
                    tag), button, 0) { VerticalAlignment = VerticalAlignment.Center };
            }).ToArray();
            availableSection = Group(L.T("Backup disponibili"), ListCard(rows));
        }

        return [profileCard, backupSection, availableSection];
    }

    private static string DateAndTime(DateTime date) => Fmt.DateTimeShort(date);

    private void ChooseBackupFolder()
    {
        OpenFolderDialog dialog = new() { Title = L.T("Scegli cartella…") };
        // The dialog opens at the current folder only if it still exists on disk.
        if (model.BackupFolder is { } current && Directory.Exists(current))
            dialog.InitialDirectory = current;
        // ShowDialog returns bool?, so only an explicit confirmation changes the folder.
        if (dialog.ShowDialog(this) == true)
            model.ChooseBackupFolder(dialog.FolderName);
    }

    private void Restore(BackupInfo backup)
    {
        // When the backup has no profile name, the message uses the label for one's own finances
        // instead.
        string text = L.F("Movimenti e allegati di %@ tornano com'erano il %@. Prima LanraVia fa un backup della situazione attuale, così puoi tornare indietro.",
            backup.ProfileName ?? L.T("le mie finanze"), DateAndTime(backup.Date));
        if (Dialogs.Confirm(this, L.T("Ripristinare questo backup?"), text, L.T("Ripristina"), destructive: true))
            model.Restore(backup);
    }

    // MARK: Aspetto

    private FrameworkElement[] AppearancePage()
    {
        // The -4 left margin cancels the first swatch's 4-pixel margin, so the swatches line up
        // with the text above.
        WrapPanel swatches = new() { Margin = new Thickness(-4, 0, 0, -8) };
        foreach (var theme in Theme.All)
            swatches.Children.Add(ThemeSwatch(theme, theme == Theme.Current));

        var card = UI.Card(UI.VStack(16,
            Row("paintpalette", L.T("Tema"), L.T("Il tema vale per tutte le finestre di LanraVia. «Automatico» segue la modalità chiara o scura scelta nelle Impostazioni di Windows."), null),
            swatches), padding: 16);
        return [Group(null, card)];
    }

    // Un'anteprima di finestra col nome del tema sotto; se scelta, un segno di spunta accanto al nome.
    private static ToggleButton ThemeSwatch(AppTheme theme, bool isSelected)
    {
        // The system-following theme is previewed as light and dark halves side by side; every
        // other theme shows one preview.
        UIElement preview = theme == AppTheme.System
            ? new UniformGrid
            {
                Columns = 2,
                Children = { MiniWindow(AppTheme.Light), MiniWindow(AppTheme.Dark) },
            }
            : MiniWindow(theme);
        Border canvas = new()
        {
            Width = 140, Height = 76, ClipToBounds = true,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = preview,
        };
        canvas.SetResourceReference(Border.BorderBrushProperty, "SeparatorBrush");
        TextBlock label = new() { Text = Theme.Title(theme), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var name = UI.HStack(6, isSelected ? UI.Icon("checkmark.circle.fill", 14, "AccentBrush") : null, label);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        ToggleButton toggle = new()
        {
            Style = UI.Style("SymbolChoice"),
            Width = 156,
            Margin = new Thickness(4, 0, 4, 8),
            Padding = new Thickness(0),
            IsChecked = isSelected,
            Content = UI.WithMargin(UI.VStack(8, canvas, name), 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        UI.AutomationName(toggle, Theme.Title(theme));
        // A ToggleButton click flips IsChecked, so it is forced back to true. Clicking the theme
        // already chosen therefore cannot uncheck its swatch.
        toggle.Click += (_, _) =>
        {
            toggle.IsChecked = true;
            Theme.Choose(theme);
        };
        return toggle;
    }

    // Piccola schermata coi colori di un tema: due righe di testo e un'entrata e un'uscita di esempio.
    private static Grid MiniWindow(AppTheme theme)
    {
        // The preview uses the theme's own palette from Theme.Swatch rather than resource brushes,
        // so each swatch keeps its colors whatever theme is active.
        var colors = Theme.Swatch(theme);
        var textBrush = new SolidColorBrush(colors.Text);
        var page = new Border { Background = new SolidColorBrush(colors.Card), CornerRadius = new CornerRadius(4), Margin = new Thickness(10), Padding = new Thickness(8) };
        page.Child = UI.VStack(5,
            new Border { Width = 34, Height = 4, CornerRadius = new CornerRadius(2), Background = textBrush, HorizontalAlignment = HorizontalAlignment.Left },
            new Border { Width = 22, Height = 4, CornerRadius = new CornerRadius(2), Background = textBrush, Opacity = 0.45, HorizontalAlignment = HorizontalAlignment.Left },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "+12", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(colors.Income), Margin = new Thickness(0, 0, 4, 0) },
                    new TextBlock { Text = "−8", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(colors.Expense) },
                },
            });
        return new Grid { Background = new SolidColorBrush(colors.Window), Children = { page } };
    }

    // MARK: Licenza

    private FrameworkElement[] LicensePage()
    {
        // Sections depend on the license state. Free offers key entry. NeedsActivation offers
        // online and manual activation, the license details and removal. Active shows the details
        // and deactivation. Any other state adds no sections.
        List<FrameworkElement> sections = [];
        switch (LicenseState)
        {
            case LicenseState.Free:
                sections.Add(EnterKeyGroup());
                sections.Add(ThisComputerGroup(null));
                break;

            case LicenseState.NeedsActivation status:
                sections.Add(Group(L.T("Attivazione"),
                    Setting("key", L.T("Attiva su questo computer"), L.T("L'attivazione usa internet una volta sola, per occupare una postazione della licenza. Poi LanraVia funziona anche offline."), UI.Primary(L.T("Attiva"), () => Run(model.ActivateThisComputerAsync, () => SuccessMessage))),
                    ManualActivationCard()));
                sections.Add(DetailsGroup(status.Info));
                sections.Add(ThisComputerGroup(Setting("trash", L.T("Rimuovi la licenza"), L.T("Toglie la licenza da questo computer: LanraVia torna al piano Gratuito."), UI.Colored(UI.Button(L.T("Rimuovi"), () =>
                {
                    // Removing the license also clears the last outcome, so a stale activation
                    // message does not remain after the state changes.
                    model.RemoveLicense();
                    result = null;
                    Rebuild();
                }, "DialogButton"), "ExpenseBrush"))));
                break;

            case LicenseState.Active active:
                sections.Add(DetailsGroup(active.Info));
                sections.Add(ThisComputerGroup(Setting("power", L.T("Disattiva questo computer"),
                    L.F("Libera la postazione, così puoi attivare la licenza su un altro computer. Postazioni della licenza: %lld.", active.Info.Seats),
                    UI.Colored(UI.Button(L.T("Disattiva"), ConfirmDeactivation, "DialogButton"), "ExpenseBrush"))));
                break;
        }
        // While an operation runs, every state-specific section is disabled. The summary, feedback
        // and plans stay enabled.
        foreach (var section in sections)
            section?.SetValue(IsEnabledProperty, !isWorking);
        // Order on the page: plan summary, feedback (which may be null), the state's sections,
        // then the plans.
        return [PlanSummary(), Feedback(), .. sections, PlansGroup()];
    }

    private Card PlanSummary()
    {
        License license = CurrentLicense;
        Edition edition = license.Edition;
        VStack text = UI.VStack(4);
        // A perpetual title, when the license has one, replaces the generic "Piano" plus edition
        // name.
        text.Children.Add(new TextBlock
        {
            Text = license.PerpetualTitle ?? L.F("Piano %@", Editions.DisplayName(edition)),
            Style = UI.Style("SubtitleText"),
        });
        // The status line depends on the state: activation date when active, a warning naming
        // edition and holder when activation is pending, and an invitation to enter a license
        // otherwise.
        switch (LicenseState)
        {
            case LicenseState.Active { Activation: var activation }:
                text.Children.Add(StatusLine("checkmark.seal.fill", "IncomeBrush",
                    L.F("Attiva su questo computer dal %@", Fmt.DateLong(activation.ActivatedAt))));
                break;
            case LicenseState.NeedsActivation { Info: var info }:
                text.Children.Add(StatusLine("exclamationmark.circle", "WarningBrush",
                    L.F("La licenza %@ di %@ non è ancora attiva su questo computer.", Editions.DisplayName(info.Edition), info.Holder)));
                break;
            default:
                text.Children.Add(UI.Secondary(L.T("Stai usando il piano Gratuito. Inserisci una licenza per sbloccare Pro o Avanzato."), 14));
                break;
        }
        text.VerticalAlignment = VerticalAlignment.Center;
        return new Card
        {
            Padding = new Thickness(20),
            Child = UI.HStack(16,
                new IconBadge { Symbol = EditionSymbol(edition), Tint = EditionTint(edition), Size = 48, VerticalAlignment = VerticalAlignment.Top },
                UI.Fill(text)),
        };
    }

    private static HStack StatusLine(string symbol, string brush, string text)
    {
        HStack row = UI.HStack(8, UI.Icon(symbol, 14, brush), UI.Fill(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }));
        row.AlignTop = true;
        return row;
    }

    private static string EditionSymbol(Edition edition) => edition switch
    {
        Edition.Pro => "star.circle",
        Edition.Advanced => "star.circle.fill",
        _ => "person.crop.circle",
    };

    private static Color EditionTint(Edition edition) => edition switch
    {
        Edition.Pro => Tints.Orange,
        Edition.Advanced => Tints.Purple,
        _ => Tints.Gray,
    };

    /// <summary>
    /// The progress banner and the last outcome exclude each other. A license problem is added in
    /// either case. Returns null when there is nothing to show, so no empty section is placed on
    /// the page.
    /// </summary>
    private FrameworkElement? Feedback()
    {
        VStack stack = UI.VStack(8);
        if (isWorking)
        {
            ProgressBar indicator = new() { IsIndeterminate = true, Width = 120, Height = 4, VerticalAlignment = VerticalAlignment.Center };
            UI.AutomationName(indicator, L.T("Contatto il servizio delle licenze…"));
            stack.Children.Add(Notice(L.T("Contatto il servizio delle licenze…"), Tints.Blue, "arrow.triangle.2.circlepath", indicator));
        }
        else if (result is { } outcome)
            stack.Children.Add(Outcome(outcome.Message, outcome.IsError));
        if (LicenseProblem is { } problem)
            stack.Children.Add(Notice(problem, Tints.Orange, "exclamationmark.triangle"));
        return stack.Children.Count > 0 ? stack : null;
    }

    private VStack DetailsGroup(LicenseInfo info)
    {
        License license = CurrentLicense;
        // The plan row appears only for perpetual licenses, and the email row only when one is
        // present. A missing expiry day reads "Nessuna". Seats are formatted with the app's
        // culture.
        return Group(L.T("Dettagli della licenza"), ListCard(
            license.IsPerpetual ? Row(null, L.T("Piano"), null, Value(Editions.DisplayName(info.Edition))) : null,
            Row(null, L.T("Intestata a"), null, Value(info.Holder)),
            info.Email is { } email ? Row(null, L.T("Email"), null, Value(email)) : null,
            Row(null, L.T("Scadenza"), null, Value(info.ExpiryDay ?? L.T("Nessuna"))),
            Row(null, L.T("Postazioni"), L.T("I computer su cui la licenza può essere attiva nello stesso momento."), UI.Amount(info.Seats.ToString(L.Culture), "SecondaryTextBrush", 14))));
    }

    private VStack ThisComputerGroup(FrameworkElement? action)
    {
        Card? fairUse = null;
        // The device-code card appears only when the model has a code; without one, the group
        // holds only the action, if any.
        if (DeviceCode is { } code)
        {
            var formatted = DeviceIdentity.Formatted(code);
            // A borderless, read-only TextBox is used so the code can be selected like text. The
            // copy button copies the same formatted string that is displayed.
            TextBox box = new()
            {
                Text = formatted,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                MinHeight = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            UI.AutomationName(box, L.T("Codice di questo computer"));
            fairUse = Setting("laptopcomputer", L.T("Codice di questo computer"), null,
                UI.HStack(4, box, UI.IconButton("doc.on.doc", L.T("Copia il codice di questo computer"), () => WinClipboard.SetText(formatted))));
        }
        return Group(L.T("Questo computer"), fairUse, action);
    }

    private VStack EnterKeyGroup()
    {
        // Each edit is pushed into keyText through KeyField's callback, including text set by the
        // paste button, so a rebuild keeps the key.
        var box = UI.FocusKey(KeyField(keyText, "ST1-…", 3, value => keyText = value), "licenseKey");
        UI.AutomationName(box, L.T("Chiave di licenza"));
        var activate = UI.Primary(L.T("Attiva"), () =>
        {
            // keyText is cleared in the success callback, which runs only when the activation
            // returned no error, so a failed key stays in the field for correction.
            Run(() => model.ActivateLicenseAsync(keyText), () =>
            {
                keyText = "";
                return SuccessMessage;
            });
        });
        // The button is enabled only when the key is non-empty after normalization. It is set once
        // from the stored text and then updated on every edit.
        activate.IsEnabled = LicenseKey.Normalized(keyText).Length > 0;
        box.TextChanged += (_, _) => activate.IsEnabled = LicenseKey.Normalized(box.Text).Length > 0;
        UI.OnEnter(box, () => Press(activate));
        var card = UI.Card(UI.VStack(12,
            Row("key", L.T("Chiave di licenza"), L.T("L'attivazione usa internet una volta sola, per occupare una postazione della licenza. Poi LanraVia funziona anche offline."), null),
            box,
            UI.HStack(8, UI.Button(L.T("Incolla"), () => box.Text = WinClipboard.ContainsText() ? WinClipboard.GetText() : box.Text, "DialogButton"), UI.Spacer(), activate)), padding: 16);
        return Group(L.T("Inserisci una licenza"), card, Leading(UI.Link(L.T("Chiedi informazioni"), () => Dialogs.OpenUrl(Dialogs.InfoMail))));
    }

    private Card ManualActivationCard()
    {
        var box = UI.FocusKey(KeyField(codeText, "STA1-…", 2, value => codeText = value), "activationCode");
        UI.AutomationName(box, L.T("Codice di attivazione"));
        var use = UI.Button(L.T("Usa il codice"), () =>
        {
            // Manual activation is synchronous and does not go through Run. An error string
            // becomes an error outcome; null clears the code and reports success, and the page is
            // rebuilt either way.
            string? error = model.ActivateWithCode(codeText);
            if (error is not null)
                result = (error, true);
            else
            {
                codeText = "";
                result = (SuccessMessage, false);
            }
            Rebuild();
        }, "DialogButton");
        use.IsEnabled = LicenseKey.Normalized(codeText).Length > 0;
        box.TextChanged += (_, _) => use.IsEnabled = LicenseKey.Normalized(box.Text).Length > 0;
        UI.OnEnter(box, () => Press(use));
        return UI.Card(UI.VStack(12,
            Row("doc.on.doc", L.T("Attivazione manuale, senza internet"), L.T("Manda il codice di questo computer a chi ti ha venduto la licenza: riceverai un codice di attivazione da incollare qui."), null),
            box,
            UI.HStack(8, UI.Button(L.T("Incolla"), () => box.Text = WinClipboard.ContainsText() ? WinClipboard.GetText() : box.Text, "DialogButton"), UI.Spacer(), use)), padding: 16);
    }

    /// <summary>
    /// A fixed-pitch field for pasted keys and codes. Return is not accepted, and the field shows
    /// between lines and lines + 2 rows.
    /// </summary>
    private static TextBox KeyField(string text, string prompt, int lines, Action<string> changed)
    {
        var box = UI.Field(text, prompt);
        box.AcceptsReturn = false;
        box.TextWrapping = TextWrapping.Wrap;
        box.MinLines = lines;
        box.MaxLines = lines + 2;
        box.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        box.VerticalContentAlignment = VerticalAlignment.Top;
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>
    /// Only Pro and Advanced get a card; the free plan is not listed here.
    /// </summary>
    private VStack PlansGroup()
    {
        Columns columns = new();
        foreach (var edition in new[] { Edition.Pro, Edition.Advanced })
            columns.Children.Add(PlanCard(edition));
        return Group(L.T("Piani"), columns, Footnote(L.T("Il piano Avanzato comprende anche tutto ciò che offre il Pro. Le funzioni a pagamento arriveranno con i prossimi aggiornamenti.")));
    }

    private Card PlanCard(Edition edition)
    {
        Edition current = CurrentLicense.Edition;
        string status;
        bool included;
        // Editions are compared by their enum values. A card for the current edition reads "your
        // plan"; if the current value is lower than the card's, the card is marked not included
        // and gets a lock; if it is higher, the card is marked included.
        if (current == edition) { status = L.T("Il tuo piano"); included = true; }
        else if (current < edition) { status = L.T("Non incluso nel tuo piano"); included = false; }
        else { status = L.T("Incluso nel tuo piano"); included = true; }

        Border badge = new()
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 1, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = UI.HStack(4,
                included ? null : UI.Icon("lock.fill", 9, "SecondaryTextBrush"),
                UI.Colored(new TextBlock { Text = status, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }, included ? "AccentBrush" : "SecondaryTextBrush")),
        };
        badge.SetResourceReference(Border.BackgroundProperty, included ? "AccentSoftBrush" : "SubtleFillBrush");

        VStack text = UI.VStack(4, UI.Headline(L.F("Piano %@", Editions.DisplayName(edition))), badge);

        var features = UI.VStack(8);
        // The Advanced card first lists everything from Pro, counted as included only when the
        // current edition is at least Advanced.
        if (edition == Edition.Advanced)
            features.Children.Add(Feature(L.T("Tutto il piano Pro"), current >= Edition.Advanced));
        // Then come the features whose required edition is exactly this card's edition, each
        // checked against the current license.
        foreach (var feature in PaidFeatures.All.Where(feature => PaidFeatures.RequiredEdition(feature) == edition))
            features.Children.Add(Feature(PaidFeatures.DisplayName(feature), CurrentLicense.Allows(feature)));

        var card = UI.Card(UI.VStack(12,
            UI.HStack(12, new IconBadge { Symbol = EditionSymbol(edition), Tint = EditionTint(edition), Size = 32 }, UI.Fill(text)),
            UI.Divider(),
            features), padding: 16);
        // Senza questo, leggerebbe più etichette messe in colonna e non si capirebbe a quale piano appartiene un'indicazione.
        UI.AutomationName(card, L.F("Piano %@", Editions.DisplayName(edition)) + ": " + status);
        return card;
    }

    /// <summary>
    /// Included features get a filled check mark in the accent color. Others get a lock and
    /// secondary-colored text.
    /// </summary>
    private static HStack Feature(string title, bool isIncluded)
    {
        TextBlock text = new() { Text = title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        if (!isIncluded)
            text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        HStack row = UI.HStack(8, UI.Icon(isIncluded ? "checkmark.circle.fill" : "lock", 14, isIncluded ? "AccentBrush" : "SecondaryTextBrush"), UI.Fill(text));
        row.AlignTop = true;
        return row;
    }

    /// <summary>
    /// Computed at call time, so after an activation it names the edition just obtained.
    /// </summary>
    private string SuccessMessage => L.F("Licenza attivata su questo computer: piano %@.", Editions.DisplayName(CurrentLicense.Edition));

    private void ConfirmDeactivation()
    {
        if (!Dialogs.Confirm(this, L.T("Disattivare questo computer?"), L.T("LanraVia torna al piano Gratuito su questo computer e la postazione si libera. Puoi riattivare la stessa licenza quando vuoi."), L.T("Disattiva"), destructive: true))
            return;
        // The success callback returns null, so a successful deactivation shows no green banner,
        // and a failure shows its error.
        Run(model.DeactivateThisComputerAsync, () => null);
    }

    /// <summary>
    /// Shared flow for asynchronous license operations started from buttons. It marks the window
    /// busy, clears the last outcome and rebuilds to show progress and disable the sections. It
    /// then awaits the operation, which returns an error string or null. An error becomes an error
    /// outcome; otherwise the success callback supplies a message, or null for none. A final
    /// rebuild shows the result.
    /// </summary>
    private async void Run(Func<Task<string?>> action, Func<string?> success)
    {
        isWorking = true;
        result = null;
        Rebuild();
        string? failure = await action();
        isWorking = false;
        if (failure is not null)
            result = (failure, true);
        else if (success() is { } message)
            result = (message, false);
        Rebuild();
    }

    // MARK: Gestioni

    private FrameworkElement[] ProfilesPage()
    {
        // The owner's own finances come first, as a row with no managed profile, followed by every
        // managed profile in list order.
        List<UIElement> list = [ProfileRow(L.T("Le mie finanze"), "person.crop.circle", null)];
        foreach (var profile in profiles.List.Profiles)
            list.Add(ProfileRow(profile.DisplayName, profile.Symbol, profile));

        // The add button opens the profile editor with no profile, over this window.
        var add = UI.Colored(UI.Subtle(L.T("Aggiungi persona o nucleo familiare…"), () =>
            new ProfileEditorWindow(profiles, null).ShowOver(this), "person.badge.plus"), "AccentBrush");
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(-10, -4, 0, -4);
        list.Add(add);

        List<UIElement> extras = [];
        // La parte compresa nel piano, mostrata allo stesso modo delle licenze aggiuntive, così si vede la somma e a che cosa corrisponde.
        extras.Add(Row(null, L.T("Inclusa nel piano Avanzato"), null, UI.Amount("1", null, 14)));
        // One row per add-on showing the number of extra profiles it grants, with a button that
        // removes it from this computer.
        foreach (var addon in profiles.Addons)
        {
            extras.Add(Row(null, L.F("Licenza aggiuntiva del %@", Fmt.DateAbbreviated(addon.IssuedAt)), null,
                UI.HStack(8,
                    UI.Amount($"+{addon.Profiles}", null, 14),
                    UI.IconButton("minus.circle", L.T("Togli questa licenza aggiuntiva da questo computer"), () => profiles.RemoveAddon(addon.Id), 13, "ExpenseBrush"))));
        }
        var field = UI.FocusKey(UI.Field(addonText, "STG1-…"), "addon");
        UI.AutomationName(field, L.T("Inserisci una licenza aggiuntiva"));
        var addAddon = UI.Button(L.T("Aggiungi"), () =>
        {
            // AddAddon returns an error string or null. Only on success is the typed text cleared;
            // the outcome banner is shown after the rebuild.
            string? message = profiles.AddAddon(addonText);
            if (message is not null)
                addonMessage = (message, true);
            else
            {
                addonMessage = (L.T("Licenza aggiuntiva inserita."), false);
                addonText = "";
            }
            Rebuild();
        }, "DialogButton");
        // Enabled only for non-blank text; each edit stores the text in addonText and updates the
        // button.
        addAddon.IsEnabled = addonText.Trim().Length > 0;
        field.TextChanged += (_, _) =>
        {
            addonText = field.Text;
            addAddon.IsEnabled = addonText.Trim().Length > 0;
        };
        UI.OnEnter(field, () => Press(addAddon));
        extras.Add(UI.VStack(8, UI.Text(L.T("Inserisci una licenza aggiuntiva")),
            UI.HStack(8, UI.Fill(field), addAddon)));

        FrameworkElement[] rest =
        [
            Group(null,
                Setting("person.2", L.T("In uso"),
                    L.T("Il piano Avanzato include una gestione oltre alle tue finanze. Ogni licenza aggiuntiva ne aggiunge altre."),
                    UI.Amount(L.F("%lld di %lld", profiles.List.Profiles.Count, profiles.AllowedProfiles), null, 18)),
                ListCard(list.ToArray()),
                profileError is { } problem ? Outcome(problem, true) : null),
            Group(L.T("Licenze aggiuntive"), ListCard(extras.ToArray()),
                addonMessage is { } added ? Outcome(added.Message, added.IsError) : null,
                Footnote(L.T("Per gestire altre persone o nuclei familiari serve una licenza aggiuntiva.")),
                Leading(UI.Link(L.T("Chiedi informazioni"), () => Dialogs.OpenUrl("mailto:info@vendor.example?subject=LanraVia%3A%20licenza%20aggiuntiva%20per%20gestioni")))),
        ];
        return rest;
    }

    private HStack ProfileRow(string name, string symbol, ManagedProfile? profile)
    {
        // Own finances have no id. When no managed profile is current, both sides of the
        // comparison are null, so the own-finances row is the one marked as open.
        Guid? id = profile?.Id;
        bool selected = profiles.Current?.Id == id;
        // Own finances are always usable; a managed profile is usable only when the controller
        // says so.
        bool usable = profile is null || profiles.IsUsable(profile);
        TextBlock title = new() { Text = name, TextTrimming = TextTrimming.CharacterEllipsis };
        if (selected)
            title.FontWeight = FontWeights.SemiBold;
        // An unusable profile shows the add-on requirement, which takes precedence over the "open
        // now" caption.
        string? state = !usable ? L.T("Serve una licenza aggiuntiva") : selected ? L.T("Aperta ora") : null;
        HStack stack = UI.HStack(8,
            new IconBadge
            {
                Symbol = usable ? symbol : "lock.fill",
                Tint = id is null ? Tints.Blue : usable ? Tints.Purple : Tints.Gray,
                Size = 28,
                Margin = new Thickness(0, 0, 4, 0),
            },
            UI.Fill(UI.VStack(2, title, state is null ? null : UI.Caption(state))),
            !selected && usable ? UI.Button(L.T("Apri"), () => profiles.Open(id), "DialogButton") : null);
        // Edit and delete are offered only for managed profiles, not for one's own finances.
        if (profile is not null)
        {
            stack.Children.Add(UI.IconButton("pencil", L.T("Cambia nome o tipo"),
                () => new ProfileEditorWindow(profiles, profile).ShowOver(this), 13));
            stack.Children.Add(UI.IconButton("trash", L.T("Sposta questa gestione nel Cestino"), () =>
            {
                if (!Dialogs.Confirm(this, L.F("Eliminare «%@»?", profile.DisplayName),
                        L.T("Movimenti e allegati di questa gestione finiscono nel Cestino: finché non lo svuoti puoi recuperarli. I backup restano dove sono."),
                        L.T("Sposta nel Cestino"), destructive: true))
                    return;
                // Removal happens only after confirmation. Its result (an error or null) is stored
                // before the rebuild so the banner reflects this attempt.
                profileError = profiles.Remove(profile.Id);
                Rebuild();
            }, 13, "ExpenseBrush"));
        }
        return stack;
    }

    // Due colonne a larghezza uguale quando c'è posto, una sotto l'altra quando la finestra è stretta.
    private sealed class Columns : Panel
    {
        private const double Gap = 12;
        private const double MinColumnWidth = 240;
        /// <summary>
        /// Column count decided in MeasureOverride and reused by ArrangeOverride.
        /// </summary>
        private int count = 2;

        /// <summary>
        /// Collapsed children take no cell, so they do not leave a gap in the grid.
        /// </summary>
        private List<UIElement> Visible => [.. InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed)];

        protected override Size MeasureOverride(Size available)
        {
            var cards = Visible;
            // Two columns when width is unlimited or at least 240 × 2 + 12 = 492; otherwise one.
            count = double.IsInfinity(available.Width) || available.Width >= MinColumnWidth * 2 + Gap ? 2 : 1;
            // Each column gets an equal share after the gaps. For example, with 600 available
            // there are two columns of (600 - 12) / 2 = 294; with 450 there is one column of 450.
            double width = double.IsInfinity(available.Width) ? double.PositiveInfinity : (available.Width - Gap * (count - 1)) / count;
            double height = 0, widest = 0;
            // Cards are laid out in rows of count cards. Each row is as tall as its tallest card,
            // and a gap is added before every row except the first.
            for (int start = 0; start < cards.Count; start += count)
            {
                double rowHeight = 0;
                foreach (var child in cards.Skip(start).Take(count))
                {
                    child.Measure(new Size(width, double.PositiveInfinity));
                    rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                    widest = Math.Max(widest, child.DesiredSize.Width);
                }
                height += rowHeight + (start > 0 ? Gap : 0);
            }
            // With unlimited width, the panel asks for as many of the widest card as there are
            // columns, plus the gaps between them.
            return new Size(double.IsInfinity(available.Width) ? widest * count + Gap * (count - 1) : available.Width, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var cards = Visible;
            // Column width is recomputed from the final width with the count chosen during
            // measure.
            double width = (final.Width - Gap * (count - 1)) / count;
            double top = 0;
            for (int start = 0; start < cards.Count; start += count)
            {
                var row = cards.Skip(start).Take(count).ToList();
                // Le carte della stessa riga hanno la stessa altezza.
                double rowHeight = row.Max(child => child.DesiredSize.Height);
                for (int index = 0; index < row.Count; index++)
                    row[index].Arrange(new Rect(index * (width + Gap), top, width, rowHeight));
                // The next row starts after this row's height plus the gap.
                top += rowHeight + Gap;
            }
            return final;
        }
    }
}
