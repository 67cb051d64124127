using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using LanraVia.Core;
using LanraVia.ViewModels;

namespace LanraVia.Infrastructure;

/// <summary>The app's chosen language.</summary>
/// <remarks>The choice made in Impostazioni takes effect the next time the app starts; the window currently open
/// keeps the language it started with.</remarks>
public static class AppLanguages
{
    /// <summary>Automatic, Italiano and English.</summary>
    public static readonly IReadOnlyList<AppLanguage> All = [AppLanguage.System, AppLanguage.Italian, AppLanguage.English];

    /// <summary>
    /// The two language names stay in their own language; only the automatic choice is translated.
    /// </summary>
    public static string Title(this AppLanguage language) => language switch
    {
        AppLanguage.Italian => "Italiano",
        AppLanguage.English => "English",
        _ => L.T("Automatico (lingua di Windows)"),
    };

    /// <summary>The language kept for this account, or <see cref="AppLanguage.System"/> while nothing is saved.</summary>
    public static AppLanguage Saved => SettingsStore.Shared.GetString(SettingsStore.Language) switch
    {
        "it" => AppLanguage.Italian,
        "en" => AppLanguage.English,
        _ => AppLanguage.System,
    };

    /// <summary>Save the choice for the next start; <see cref="AppLanguage.System"/> forgets the override.</summary>
    public static void Save(this AppLanguage language) => SettingsStore.Shared.Set(SettingsStore.Language, language switch
    {
        AppLanguage.Italian => "it",
        AppLanguage.English => "en",
        _ => null,
    });

    /// <summary>The language this run is kept in — <see cref="AppLanguage.System"/> until a setting says otherwise.</summary>
    public static AppLanguage AtLaunch { get; private set; } = AppLanguage.System;

    /// <summary>
    /// Apply the saved choice to the catalogue, the UI culture and what WPF gives a control as its initial
    /// language — before any window is shown.
    /// </summary>
    /// <param name="preview">A language tag to apply instead of the saved choice.</param>
    public static void ApplySaved(string? preview = null)
    {
        // Read once, so a choice saved during this run does not change AtLaunch until the next
        // start.
        AtLaunch = Saved;
        var tag = preview ?? AtLaunch switch
        {
            AppLanguage.Italian => "it",
            AppLanguage.English => "en",
            _ when CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it" => "it",
            _ => "en",
        };
        // The catalogue language and the culture used for formatting are set separately; numbers
        // and dates keep the Windows culture.
        L.SetLanguage(tag, CultureInfo.CurrentCulture);

        // The UI culture is only ever it-IT or en-GB.
        var culture = CultureInfo.GetCultureInfo(tag == "it" ? "it-IT" : "en-GB");
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Metadata can only be overridden once per type, so a second call in the same process
        // would fail; it runs before windows exist because elements built earlier keep the old
        // default.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(L.Culture.IetfLanguageTag)));
    }

    /// <summary>Start the app again and close this run, so the new language takes effect.</summary>
    public static void Relaunch()
    {
        var path = Environment.ProcessPath;
        // Without a known executable path nothing is started and this run stays open.
        if (path == null) return;
        // The new process is started before shutdown so the app does not end without a running
        // copy.
        Process.Start(new ProcessStartInfo(path, App.RelaunchArgument) { UseShellExecute = false });
        Application.Current.Shutdown();
    }
}
