/*
 * Builds a paywall for one paid feature. It looks up the edition that unlocks the feature and
 * lists up to five other features of that same edition in a card. It offers one button that closes
 * any host and then opens license entry, and one that starts an email. LockedFeatureView can sit
 * inside the main window through the window-based constructor, or inside UpsellWindow, which
 * passes its own Close so the sheet goes away before settings open.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;

namespace LanraVia.Views;

/// <summary>Per-feature paywall: names what it is, shows what the plan includes, and offers the two next steps.</summary>
public sealed class LockedFeatureView : ContentControl
{
    public LockedFeatureView(PaidFeature feature, Action openLicense, Action? close = null)
    {
        var edition = PaidFeatures.RequiredEdition(feature);
        // Keeps only features whose required edition equals the locked one, skips the feature
        // itself and caps the list at five so the card stays short. With fewer matches the card
        // just lists fewer rows.
        var others = PaidFeatures.All.Where(item => PaidFeatures.RequiredEdition(item) == edition && item != feature).Take(5).ToList();

        var details = UI.VStack(6, new TextBlock { Text = L.F("Con il piano %@ hai anche:", Editions.DisplayName(edition)), FontWeight = FontWeights.Medium });
        foreach (var other in others) details.Children.Add(UI.Label("checkmark.circle.fill", PaidFeatures.DisplayName(other), 14, "SecondaryTextBrush"));
        // The filter above lists only features whose required edition is exactly Advanced, so
        // Advanced gets an extra row saying the whole Pro plan is included.
        if (edition == Edition.Advanced) details.Children.Add(UI.Label("checkmark.circle.fill", L.T("Tutto il piano Pro"), 14, "SecondaryTextBrush"));

        var card = UI.Card(details, 16);
        card.Width = 360;

        // The primary action runs close first, when it is given, and then openLicense, so a
        // hosting sheet is gone before settings appear. With close null, only openLicense runs.
        var actions = UI.HStack(10,
            UI.Primary(L.T("Inserisci una licenza"), () => { close?.Invoke(); openLicense(); }),
            UI.Button(L.T("Chiedi informazioni"), () => Dialogs.OpenUrl("mailto:info@lanravia.example?subject=LanraVia%20Pro%20e%20Avanzato%3A%20informazioni"), "DialogButton"));
        actions.HorizontalAlignment = HorizontalAlignment.Center;

        // Pro features get an orange lock and every other edition a purple one.
        var center = UI.VStack(18,
            new IconBadge { Symbol = "lock.fill", Tint = edition == Edition.Pro ? Tints.Orange : Tints.Purple, Size = 56, HorizontalAlignment = HorizontalAlignment.Center },
            UI.VStack(6,
                new TextBlock { Text = PaidFeatures.DisplayName(feature), Style = UI.Style("SubtitleText"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None },
                new TextBlock { Text = L.F("È una funzione del piano %@. Inserisci una licenza per sbloccarla.", Editions.DisplayName(edition)), Style = UI.Style("SecondaryText"), TextAlignment = TextAlignment.Center }),
            card,
            actions);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        center.MaxWidth = 440;
        center.HorizontalAlignment = HorizontalAlignment.Center;
        center.VerticalAlignment = VerticalAlignment.Center;
        center.Margin = new Thickness(24);

        // The scroll viewer lets the content scroll vertically on a short window instead of being
        // cut off. Focusable false keeps the viewer itself out of the tab order.
        Content = new ScrollViewer { Content = center, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    /// <summary>
    /// Passes no close action, since the view lives inside the main window and only needs to switch
    /// settings to the License tab.
    /// </summary>
    public LockedFeatureView(PaidFeature feature, MainWindow window)
        : this(feature, () => window.OpenSettings(SettingsTab.License)) { }
}

/// <summary>A paywall as its own sheet, shown when a licensed feature is opened from outside the main window.</summary>
public sealed class UpsellWindow : SheetWindow
{
    public UpsellWindow(PaidFeature feature)
    {
        Width = 460;
        Title = PaidFeatures.DisplayName(feature) + " – LanraVia";
        // The main window may not be open, and owner is then null. The license button then only
        // closes the sheet.
        var owner = App.Current.MainWindowIfOpen;
        SetBody(new LockedFeatureView(feature, () => owner?.OpenSettings(SettingsTab.License), Close), UI.Button(L.T("Chiudi"), Close, "DialogButton"));
    }
}
