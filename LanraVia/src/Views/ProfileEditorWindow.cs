/*
 * Shows a sheet that adds a new managed profile or edits an existing one. When adding is no longer
 * allowed, it shows an upgrade prompt in place of the form. The kind picker drives SetKind, which
 * hides the first-name row for households, relabels the last-name field and rewrites the footer.
 * The rows must exist before SetKind runs, so the constructor calls it after SetBody. Save builds
 * the profile from the current fields and hands it to the controller: a null result closes the
 * sheet, and any other result is text shown in the error line.
 */
using System.Windows;
using System.Windows.Controls;
using LanraVia.Controls;
using LanraVia.Core;
using LanraVia.Infrastructure;
using LanraVia.Views.Screens;

namespace LanraVia.Views;

/// <summary>
/// Creates or renames a managed profile.
/// </summary>
public sealed class ProfileEditorWindow : SheetWindow
{
    /// <summary>Where someone goes to ask about an additional license for managing another person's finances.</summary>
    public const string InfoMail = "mailto:info@lanravia.example?subject=LanraVia%3A%20licenza%20aggiuntiva%20per%20gestioni";

    readonly ViewModels.ProfilesController profiles;
    /// <summary>
    /// Null when creating. Otherwise it is the profile being changed, which Save copies with the
    /// new values through a with expression.
    /// </summary>
    readonly ManagedProfile? editing;
    ProfileKind kind;
    readonly TextBox firstName, lastName;
    readonly TextBlock footer, error;
    /// <summary>
    /// Assigned only when the form is built. On the limit screen it stays null, and SetKind checks
    /// for that.
    /// </summary>
    readonly FrameworkElement? firstNameRow;
    /// <summary>
    /// Typed as Grid so SetKind can reach its first child and, if that child is a TextBlock,
    /// replace the caption text.
    /// </summary>
    readonly Grid? lastNameRow;

    public ProfileEditorWindow(ViewModels.ProfilesController profiles, ManagedProfile? editing = null)
    {
        this.profiles = profiles;
        this.editing = editing;
        Width = 540;
        Title = (editing is null ? L.T("Nuova gestione") : L.T("Cambia nome o tipo")) + " – LanraVia";
        kind = editing?.Kind ?? ProfileKind.Person;

        firstName = UI.Field(editing?.FirstName ?? "", L.F("Per esempio %@", "Mario"));
        lastName = UI.Field(editing?.LastName ?? "", L.F("Per esempio %@", "Rossi"));
        UI.AutomationName(firstName, L.T("Nome"));
        footer = UI.WithMargin(UI.Caption(""), 4, 0, 4, 0);
        error = Screens.Parts.ErrorLine();
        // Only a new profile is blocked by the limit, and editing an existing one always shows the
        // form. The early return skips the picker, the rows and SetKind.
        if (editing is null && !profiles.CanAddProfile)
        {
            SetBody(LimitReached(), UI.Button(L.T("Chiudi"), Close, "DialogButton"));
            return;
        }
        var picker = UI.Segmented(new[] { (ProfileKind.Person, L.T("Una persona")), (ProfileKind.Household, L.T("Un nucleo familiare")) }, kind, value =>
        {
            // After a switch, focus moves to the first field still visible: the first name for a
            // person, the last name for a household, whose first-name row is collapsed.
            SetKind(value);
            (value == ProfileKind.Person ? (UIElement)firstName : lastName).Focus();
        });
        picker.HorizontalAlignment = HorizontalAlignment.Stretch;
        UI.AutomationName(picker, L.T("Gestisci le finanze di"));
        firstNameRow = UI.FormRow(L.T("Nome"), firstName, labelWidth: Screens.Parts.LabelWidth);
        lastNameRow = UI.FormRow(L.T("Cognome"), lastName, labelWidth: Screens.Parts.LabelWidth);

        var stack = UI.VStack(8,
            Screens.Parts.Section(null, null,
                UI.FormRow(L.T("Gestisci le finanze di"), picker, labelWidth: Screens.Parts.LabelWidth),
                firstNameRow,
                lastNameRow,
                error),
            footer);
        SetBody(stack, UI.Button(L.T("Annulla"), Close, "DialogButton"), UI.Primary(editing is null ? L.T("Aggiungi") : L.T("Salva"), Save));
        // Runs once after the body is built so the initial visibility, label and footer match the
        // starting kind, which is the edited profile's kind or Person.
        SetKind(kind);
        // Focus waits for Loaded because the fields cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => (kind == ProfileKind.Person ? (UIElement)firstName : lastName).Focus();
    }

    void SetKind(ProfileKind value)
    {
        kind = value;
        if (firstNameRow is not null) firstNameRow.Visibility = kind == ProfileKind.Person ? Visibility.Visible : Visibility.Collapsed;
        var lastNameLabel = kind == ProfileKind.Person ? L.T("Cognome") : L.T("Cognome della famiglia");
        // If the row's first child is not a TextBlock, the visible caption stays as it is and only
        // the automation name below changes.
        if (lastNameRow?.Children[0] is TextBlock lastNameCaption) lastNameCaption.Text = lastNameLabel;
        UI.AutomationName(lastName, lastNameLabel);
        footer.Text = kind == ProfileKind.Person
            ? L.T("Ogni gestione ha movimenti, allegati e backup separati dai tuoi. Nei backup compaiono nome e cognome, così si riconoscono subito.")
            : L.T("Ogni gestione ha movimenti, allegati e backup separati dai tuoi. Nei backup compare il cognome della famiglia, così si riconoscono subito.");
    }

    void Save()
    {
        // Households are saved with an empty first name, so turning an existing person into a
        // household drops the first name. The text goes in exactly as typed, and a non-null result
        // from Add or Update is the message to show.
        var problem = editing is null
            ? profiles.Add(new ManagedProfile { Kind = kind, FirstName = kind == ProfileKind.Person ? firstName.Text : "", LastName = lastName.Text })
            : profiles.Update(editing with { Kind = kind, FirstName = kind == ProfileKind.Person ? firstName.Text : "", LastName = lastName.Text });
        if (problem is null) Close();
        else Screens.Parts.ShowError(error, problem);
    }

    /// <summary>Shown instead of the form when no further profile can be added.</summary>
    FrameworkElement LimitReached()
    {
        // True when the plan already includes managed profiles, so only the count is the limit and
        // the button leads to the Profiles tab for an extra license. Otherwise the feature itself
        // is locked and the button leads to the License tab.
        bool canUpgrade = profiles.Model.Allows(PaidFeature.ManagedProfiles);
        var main = App.Current.MainWindowIfOpen;
        var call = UI.HStack(10,
            UI.Primary(canUpgrade ? L.T("Inserisci una licenza aggiuntiva") : L.T("Inserisci una licenza"), () =>
            {
                // The sheet closes before settings open. main is captured when this screen is
                // built and may be null, in which case only the close happens.
                Close();
                main?.OpenSettings(canUpgrade ? SettingsTab.Profiles : SettingsTab.License);
            }),
            UI.Button(L.T("Chiedi informazioni"), () => Dialogs.OpenUrl(InfoMail), "DialogButton"));
        call.HorizontalAlignment = HorizontalAlignment.Center;

        // The count text pairs current profiles with allowed ones. For example, with one profile
        // and one allowed it reads 1 of 1.
        return UI.VStack(16,
            new IconBadge { Symbol = "person.2.badge.plus", Tint = Tints.Purple, Size = 52, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = canUpgrade ? L.T("Serve una licenza aggiuntiva") : PaidFeatures.DisplayName(PaidFeature.ManagedProfiles),
                            Style = UI.Style("SubtitleText"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None },
            new TextBlock { Text = canUpgrade
                ? L.F("Hai raggiunto le gestioni consentite: %lld di %lld. Il piano Avanzato ne include una oltre alle tue finanze; per gestire un'altra persona o un altro nucleo familiare serve una licenza aggiuntiva.",
                      profiles.List.Profiles.Count, profiles.AllowedProfiles)
                : L.T("Gestire le finanze di altre persone o di altri nuclei familiari è una funzione del piano Avanzato."),
                Style = UI.Style("SecondaryText"), TextAlignment = TextAlignment.Center },
            call);
    }
}
