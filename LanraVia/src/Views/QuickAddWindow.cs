/*
 * Provides a small borderless, always-on-top window, placed near the tray, for entering one
 * expense or income into the current ledger without the main window. It listens to the profiles
 * controller, and any property change rebuilds the category list and refreshes the balance and
 * profile header. The subscription is removed on Closed. Add hands the raw amount, the selected
 * category and the note to the model, then shows either its error or a confirmation. On success it
 * clears the fields and refreshes the balance. The window closes on Escape, when it loses
 * activation, or when its link opens the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;

namespace LanraVia.Views;

/// <summary>
/// A movement without opening the main window, from the tray.
/// </summary>
public sealed class QuickAddWindow : Window
{
    readonly ViewModels.ProfilesController profiles;
    TransactionKind kind = TransactionKind.Expense;
    readonly TextBlock balance;
    readonly TextBox amount, note;
    readonly ContentControl categoryHost;
    /// <summary>
    /// A new picker replaces this one each time ResetCategory runs, and Add reads whichever picker
    /// is current at that moment.
    /// </summary>
    ComboBox categories = new ComboBox();
    readonly HStack message, profile;
    readonly TextBlock title;

    public QuickAddWindow(ViewModels.ProfilesController profiles)
    {
        this.profiles = profiles;
        Title = L.T("Nuovo movimento") + " – LanraVia";
        Width = 340;
        FontSize = 14;
        SetResourceReference(ForegroundProperty, "TextBrush");
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "CardBrush");
        SetResourceReference(BorderBrushProperty, "SeparatorBrush");
        BorderThickness = new Thickness(1);
        // Rounded corners can only be requested once the native handle exists. When Windows
        // accepts the request, the one-pixel border is dropped, and otherwise the square border
        // stays.
        SourceInitialized += (_, _) => { if (RoundCorners(this)) BorderThickness = new Thickness(0); };

        title = UI.Headline(L.T("Nuovo movimento"));
        profile = new HStack();
        balance = UI.Caption("");

        amount = UI.Field("", L.T("0,00"));
        amount.FontSize = 18;
        // Tabular digits give every numeral the same width, so the amount does not shift while
        // typing.
        amount.SetValue(System.Windows.Documents.Typography.NumeralAlignmentProperty, System.Windows.FontNumeralAlignment.Tabular);
        categoryHost = new ContentControl { Focusable = false };
        note = UI.Field("", L.T("Facoltativa"));
        message = new HStack { Visibility = Visibility.Collapsed };
        UI.AutomationName(amount, L.T("Importo (€)"));
        UI.AutomationName(note, L.T("Nota"));

        var picker = UI.Segmented(new[] { (TransactionKind.Expense, L.T("Uscita")), (TransactionKind.Income, L.T("Entrata")) }, kind, value =>
        {
            kind = value;
            // Expense and income draw on separate category lists, so the picker is rebuilt and any
            // selection is dropped.
            ResetCategory();
        });
        picker.HorizontalAlignment = HorizontalAlignment.Stretch;
        UI.AutomationName(picker, L.T("Scegli il tipo di movimento"));

        // Enter in the amount or note field adds the entry at once, and add.IsDefault covers Enter
        // pressed from the other controls.
        UI.OnEnter(amount, Add);
        UI.OnEnter(note, Add);

        var add = UI.Primary(L.T("Aggiungi"), Add);
        add.IsDefault = true;
        var open = UI.Link(L.T("Apri LanraVia"), () => { Close(); App.Current.ShowMainWindow(); });

        Content = UI.WithMargin(UI.VStack(10,
            UI.HStack(8, UI.Fill(UI.VStack(1, title, profile)), balance),
            picker,
            UI.FormRow(L.T("Importo (€)"), amount, labelWidth: 100),
            UI.FormRow(L.T("Categoria"), categoryHost, labelWidth: 100),
            UI.FormRow(L.T("Nota"), note, labelWidth: 100),
            message,
            UI.HStack(8, open, UI.Spacer(), add)), 16);
        categoryHost.HorizontalAlignment = HorizontalAlignment.Stretch;

        ResetCategory();
        Update();

        profiles.PropertyChanged += Profiles_PropertyChanged;
        Closed += (_, _) => profiles.PropertyChanged -= Profiles_PropertyChanged;
        // A click elsewhere closes the window. The IsVisible check limits this to a window that is
        // actually shown.
        Deactivated += (_, _) => { if (IsVisible) Close(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Read fresh on each use, so the ledger always belongs to the profile that is current at that
    /// moment.
    /// </summary>
    ViewModels.LedgerViewModel Model => profiles.Model;

    /// <summary>
    /// Rounded corners for a frameless window, where the program owns its own edges: Windows 11 draws
    /// them, and on anything older the window simply stays square rather than clipping its own content.
    /// </summary>
    static bool RoundCorners(Window window)
    {
        if (Environment.OSVersion.Version.Build < 22000) return false; // Windows 11 build numbers start at 22000.
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        int round = 2; // DWMWCP_ROUND
        // Returns true only when DWM accepts the corner preference, which it reports with a zero
        // result.
        return DwmSetWindowAttribute(handle, 33, ref round, sizeof(int)) == 0; // DWMWA_WINDOW_CORNER_PREFERENCE
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    void Profiles_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts to any property change, not a specific one, so a category chosen but not yet
        // added is lost when the controller raises a change.
        ResetCategory();
        Update();
    }

    void Update()
    {
        balance.Text = L.F("Saldo del mese %@", Fmt.Currency(Model.MonthTotals.Balance));
        profile.Children.Clear();
        if (profiles.Current is { } current)
        {
            profile.Children.Add(UI.Icon("person.crop.circle", 11, "SecondaryTextBrush"));
            profile.Children.Add(UI.Caption(current.DisplayName));
        }
        profile.Visibility = profiles.Current is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void ResetCategory()
    {
        // Passing null preselects no category, and Add then sends an empty string when the user
        // picks none.
        categories = UI.CategoryPicker(Model.Ledger.CategoriesFor(kind), null);
        categories.HorizontalAlignment = HorizontalAlignment.Stretch;
        categories.HorizontalContentAlignment = HorizontalAlignment.Left;
        UI.AutomationName(categories, L.T("Categoria"));
        categoryHost.Content = categories;
    }

    /// <summary>
    /// Bottom-right corner of the work area, next to the tray.
    /// </summary>
    public void ShowNearTray()
    {
        Show();
        // Forces a layout pass after Show so ActualWidth and ActualHeight reflect the
        // content-sized window before placement. For example, with a work area ending at 1920 by
        // 1040 and a 340 by 300 window, Left is 1568 and Top is 728.
        UpdateLayout();
        var work = SystemParameters.WorkArea;
        Left = work.Right - ActualWidth - 12;
        Top = work.Bottom - ActualHeight - 12;
        Activate();
        amount.Focus();
    }

    void Add()
    {
        // Null means the model accepted the entry, and any other value is the text to show in the
        // result line.
        var message = Model.QuickAdd(kind, amount.Text, UI.Selected<string>(categories) ?? "", note.Text);
        this.message.Children.Clear();
        var tint = message == null ? "IncomeBrush" : "ExpenseBrush";
        this.message.Children.Add(UI.Icon(message == null ? "checkmark.circle.fill" : "xmark.octagon", 12, tint));
        this.message.Children.Add(UI.Fill(UI.Colored(new TextBlock { Text = message ?? L.T("Aggiunto ai movimenti di oggi."), Style = UI.Style("CaptionText"), TextWrapping = TextWrapping.Wrap }, tint)));
        this.message.Visibility = Visibility.Visible;
        // On failure the fields keep their text so the user can correct the input.
        if (message == null)
        {
            amount.Text = "";
            note.Text = "";
            Update();
        }
        // Focus returns to the amount for the next entry. The repositioning below runs at Loaded
        // priority, after layout, so ActualHeight already includes the result line.
        amount.Focus();
        // The result line grew the window; keep the bottom edge where the tray is.
        Dispatcher.BeginInvoke(() => Top = SystemParameters.WorkArea.Bottom - ActualHeight - 12, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
