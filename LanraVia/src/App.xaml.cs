using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.ViewModels;
using LanraVia.Views;

namespace LanraVia;

/// <summary>
/// App entry point and long-lived shell. Owns the single instance, the profile
/// controller, and whichever of the main window / quick-add window is open.
/// </summary>
public partial class App : Application
{
    public static App Current => (App)Application.Current!;

    /// <summary>Launch option marking a relaunch, so acquiring the single instance waits for the old process to let go.</summary>
    public const string RelaunchArgument = "--riavvio";
    SingleInstance? instance;
    public ProfilesController? Profiles { get; private set; }
    public MainWindow? MainWindowIfOpen => mainWindow;
    MainWindow? mainWindow;
    QuickAddWindow? quickAdd;
    DispatcherTimer? dayTimer;
    DateTime today = DateTime.Today;

    static App()
    {
        // Set in the static constructor so it runs before any App instance exists, and thus before
        // any window is created.
        AppContext.SetSwitch("Switch.System.Windows.Appearance.DisableFluentThemeWindowBackdrop", true);
        Theme.UseAppFont();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppLanguages.ApplySaved(PreviewLanguage(e.Args));

        if (!IsPreview(e.Args))
        {
            // On a relaunch the signal wait covers the old process's shutdown and
            // lock release. Normal launch keeps the immediate handoff behaviour.
            instance = SingleInstance.Acquire(Array.Exists(e.Args, a => a == RelaunchArgument)
                ? TimeSpan.FromSeconds(15)
                : TimeSpan.Zero);
            // Another copy holds the single instance. Returning stops the rest of startup, so no
            // tray icon, handlers or window are set up.
            if (instance is null) { Shutdown(); return; }
        }

        // Attached only after the single-instance check, so failures before this point are not
        // logged.
        DispatcherUnhandledException += OnUnhandledException;

        var theme = PreviewTheme(e.Args);
        Theme.Apply(theme ?? Theme.Saved);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/LanraVia;component/Styles.xaml", UriKind.Relative) });
        TitleBar.Register();

        // Started before the profiles, whose model notifies the alerts found at launch.
        Notifier.Shared.Start(SettingsStore.Shared.GetBool(SettingsStore.ShowsTrayIcon) ?? true);
        // Must be set before the tray handlers and ShowMainWindow, which dereference Profiles.
        Profiles = MakeProfiles(e.Args);
        Notifier.Shared.OpenRequested += ShowMainWindow;
        Notifier.Shared.QuickAddRequested += ShowQuickAdd;
        Notifier.Shared.QuitRequested += Shutdown;

        // A duplicate launch arrives as a message rather than a second process.
        instance?.OnShowRequest(() => Dispatcher.BeginInvoke(ShowMainWindow));

        ShowMainWindow();

        // Catch switching back to the app and midnight ticks.
        Activated += (_, _) => RefreshForToday();
        dayTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background, (_, _) =>
        {
            // Checked every minute, so a date change is noticed within about a minute. Activation
            // refreshes without touching today, so only this tick runs Model.Refresh.
            if (DateTime.Today != today)
            {
                today = DateTime.Today;
                RefreshForToday();
                Profiles!.Model.Refresh();
            }
        }, Dispatcher);
    }

    void RefreshForToday()
    {
        if (Profiles is null) return;
        Profiles.Model.RefreshRecurring();
        Profiles.Model.BackupIfNeeded();
    }

    static ProfilesController MakeProfiles(string[] args) => ProfilesController.Live();

    /// <summary>
    /// Always false here, so the single instance is always acquired.
    /// </summary>
    static bool IsPreview(string[] args) => false;

    static AppTheme? PreviewTheme(string[] args) => null;

    static string? PreviewLanguage(string[] args) => null;

    public void ShowMainWindow()
    {
        if (mainWindow is null)
        {
            mainWindow = new MainWindow(Profiles!);
            // A closed WPF window cannot be shown again, so clearing the field makes the next
            // request build a new one.
            mainWindow.Closed += (_, _) => mainWindow = null;
        }
        mainWindow.Show();
        // Show alone leaves a minimized window minimized.
        if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
        mainWindow.Activate();
    }

    public void ShowQuickAdd()
    {
        if (quickAdd is null)
        {
            quickAdd = new QuickAddWindow(Profiles!);
            quickAdd.Closed += (_, _) => quickAdd = null;
        }
        quickAdd.ShowNearTray();
    }

    /// <summary>The main window went away with no other surface open: end if the menu bar item is off.</summary>
    public void MainWindowClosed()
    {
        if (!Notifier.Shared.ShowsIcon) Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flushed before the tray and lock are released, so pending data is written while this
        // process still owns the instance.
        Profiles?.Model.FlushPendingWrites();
        dayTimer?.Stop();
        Notifier.Shared.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }

    void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // Make the failure findable: without a log a silent crash looks like
            // the app just closed.
            Directory.CreateDirectory(LedgerStore.DefaultRoot);
            File.AppendAllText(Path.Combine(LedgerStore.DefaultRoot, "errori.log"),
                $"{DateTime.Now:O} {e.Exception}\n\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reporting the failure must not be able to take the app down too.
        }

        MessageBox.Show(L.F("Si è verificato un errore imprevisto: %@", e.Exception.Message),
            "LanraVia", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled keeps the app running after the dialog instead of terminating.
        e.Handled = true;
    }
}
