using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.VisualBasic.FileIO;
using LanraVia.Core;
using System.IO;
using System.Text.Json;

namespace LanraVia.ViewModels;

/// <summary>The profile currently being worked on.</summary>
public sealed partial class ProfilesController : ObservableObject
{
    /// <summary>Where the profiles and their archives are kept.</summary>
    private readonly ProfileStore store;
    /// <summary>
    /// Shared with every model this controller builds, so each archive and the saved current
    /// profile read and write the same settings.
    /// </summary>
    private readonly SettingsStore settings;

    /// <summary>The raw keys of the addons installed on this computer, in the order they were given.</summary>
    private List<string> addonKeys;

    /// <summary>The profiles on this computer.</summary>
    public ProfileList List { get; private set; }

    public ProfilesController(LedgerViewModel model, ProfileStore store, SettingsStore? settings = null)
    {
        this.model = model;
        this.store = store;
        this.settings = settings ?? SettingsStore.Shared;
        // A list that cannot be read starts empty instead of stopping the app from opening.
        List = LoadList(store);
        addonKeys = this.settings.GetStrings("profileAddonKeys");
    }

    /// <summary>Read the saved list, or an empty one if it cannot be read.</summary>
    private static ProfileList LoadList(ProfileStore? store)
    {
        // Without a store nothing is on disk, so the list is empty and every change stays in
        // memory.
        if (store == null) return new ProfileList();
        try
        {
            return store.Load() ?? new ProfileList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or JsonException)
        {
            return new ProfileList();
        }
    }

    /// <summary>
    /// The controller of the running app. The profile chosen last time is reopened, as long as it is there and still usable.
    /// </summary>
    public static ProfilesController Live()
    {
        ProfileStore? store;
        // A root folder that cannot be opened leaves the app running on the usual archive without
        // profiles.
        try { store = new ProfileStore(ProfileStore.DefaultRoot); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { store = null; }

        var controller = new ProfilesController(LedgerViewModel.Live(), store);
        // A saved identifier that no longer parses, is gone from the list or is beyond the allowed
        // count leaves the usual archive open.
        if (Guid.TryParse(controller.settings.GetString(SettingsStore.CurrentProfile), out var id) &&
            controller.List.IsUsable(id, controller.AllowedProfiles))
            controller.Open(id);
        return controller;
    }

    // MARK: - Licence

    /// <summary>The addons installed on this computer, re-verified against the current licence every time they are used.</summary>
    public List<ProfileAddonInfo> Addons
    {
        get
        {
            // Without licence information no addon counts, whatever keys are saved.
            if (Model.License.Info is not { } licence) return [];
            var valid = new List<ProfileAddonInfo>();
            // A key that no longer verifies against this licence is skipped but stays saved, so it
            // counts again if the licence comes back.
            foreach (var key in addonKeys)
                try { valid.Add(ProfileAddonKey.Verify(key, licence, publicKey: null)); }
                catch (CoreException) { }
            return valid;
        }
    }

    /// <summary>How many profiles this computer is allowed, counting what each installed addon adds.</summary>
    public int AllowedProfiles => Model.License.AllowedProfiles(Addons);

    /// <summary>Adding a profile is a paid feature; a computer that is already at its limit cannot add another until an addon is installed.</summary>
    public bool CanAddProfile => Model.Allows(PaidFeature.ManagedProfiles) && List.Profiles.Count < AllowedProfiles;

    /// <summary>A profile this computer may open within the allowed number of profiles.</summary>
    public bool IsUsable(ManagedProfile profile) => List.IsUsable(profile.Id, AllowedProfiles);

    // MARK: - Selection

    /// <summary>The model of the archive the window is working on.</summary>
    [ObservableProperty]
    private LedgerViewModel model;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isAddingProfile;

    /// <summary>The profile on screen — <c>null</c> is the archive in the usual place.</summary>
    public ManagedProfile? Current => Model.Profile;

    /// <summary>The header's name: a profile's own name, otherwise «Le mie finanze».</summary>
    public string CurrentName => Current?.DisplayName ?? L.T("Le mie finanze");

    /// <summary>Change the profile in the window.</summary>
    public void Open(Guid? id)
    {
        // Opening what is already on screen does nothing, so the archive is not rebuilt and
        // pending writes are not flushed again.
        if (id == Current?.Id) return;

        // A profile that is no longer on the list is not opened.
        ManagedProfile? profile = null;
        if (id is { } chosen)
        {
            // An identifier missing from the list is ignored without a message.
            if (List.Profile(chosen) is not { } found) return;
            if (!List.IsUsable(chosen, AllowedProfiles))
            {
                ErrorMessage = L.F("Per aprire «%@» serve una licenza aggiuntiva per gestioni.", found.DisplayName);
                return;
            }
            profile = found;
        }

        Reopen(profile);
    }

    /// <summary>Build and load the archive of a profile (or of none), remembering it for the next start.</summary>
    private void Reopen(ManagedProfile? profile)
    {
        // Pending writes go to the old archive before its model is replaced; flushing afterwards
        // would reach the new one.
        Model.FlushPendingWrites();

        // The screen stays where it was; only the archive changes underneath it.
        var screen = Model.SidebarSelection;
        var replacement = MakeModel(profile);
        replacement.SidebarSelection = screen;
        Model = replacement;

        settings.Set(SettingsStore.CurrentProfile, profile?.Id.ToString());
        // An empty name tells bindings that every property changed, since Current, CurrentName and
        // the limits all follow from Model.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The model of a profile's archive, or of the usual one.</summary>
    private LedgerViewModel MakeModel(ManagedProfile? profile)
        => store is { } persistence
            ? new LedgerViewModel(persistence.LedgerStoreFor(profile?.Id), persistence.AttachmentStoreFor(profile?.Id), profile, settings)
            : new LedgerViewModel(null, profile: profile, settings: settings);

    // MARK: - Managing profiles

    /// <summary>Add a profile and open it. Returns a message if the licence or the disk said no.</summary>
    public string? Add(ManagedProfile profile)
    {
        if (!Model.Allows(PaidFeature.ManagedProfiles)) return PaidFeatures.DisplayName(PaidFeature.ManagedProfiles);

        // Changes are made on a copy and only kept once the save succeeds, so a failed save leaves
        // List as it was.
        var list = List.Clone();
        try
        {
            // The list itself checks the allowed count, so this method does not repeat the limit
            // check.
            var added = list.Add(profile, AllowedProfiles);
            store?.Save(list);
            List = list;
            Open(added.Id);
            OnPropertyChanged(string.Empty);
            return null;
        }
        catch (CoreException e) { return e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
    }

    /// <summary>Save a profile's name, colour and sections.</summary>
    public string? Update(ManagedProfile profile)
    {
        var list = List.Clone();
        try
        {
            list.Update(profile);
            store?.Save(list);
        }
        catch (CoreException e) { return e.Message; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }

        List = list;
        // The profile on screen is reloaded so it shows the new name and colour.
        if (Current?.Id == profile.Id) Reopen(list.Profile(profile.Id));
        OnPropertyChanged(string.Empty);
        return null;
    }

    /// <summary>Remove a profile from this computer and move its archive to the Recycle Bin.</summary>
    public string? Remove(Guid id)
    {
        // The profile on screen is closed first so its archive is flushed and no longer in use
        // before it is moved.
        if (Current?.Id == id) Reopen(null);
        var list = List.Clone();
        list.Remove(id);
        try
        {
            store?.Save(list);
            List = list;
            OnPropertyChanged(string.Empty);
            // The list is already saved without the profile by this point, so a failure here only
            // leaves the folder behind.
            store?.MoveToTrash(id, folder => FileSystem.DeleteDirectory(
                folder, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return L.F("Non riesco a spostare l'archivio nel Cestino: %@", e.Message);
        }
    }

    // MARK: - Addons

    /// <summary>
    /// Install a key for more profiles, exactly as it was given. Returns a message if the text does not verify
    /// against the licence, or if it is already installed.
    /// </summary>
    public string? AddAddon(string text)
    {
        // Addons are accepted only on an Advanced licence that has its information loaded.
        if (Model.License.Info is not { } licence || Model.License.Edition != Edition.Advanced)
            return CoreException.Describe(ErrorCode.AddonNeedsAdvanced);
        try
        {
            var addon = ProfileAddonKey.Verify(text, licence, publicKey: null);
            // The same addon given in another spelling is caught by its identifier, not by
            // comparing the text.
            if (Addons.Any(item => item.Id == addon.Id))
                return L.T("Questa licenza aggiuntiva è già inserita.");

            // The canonical spelling, so the same key never turns up twice in the list.
            addonKeys.Add(LicenseKey.Normalized(text));
            settings.Set("profileAddonKeys", addonKeys);
            OnPropertyChanged(string.Empty);
            return null;
        }
        catch (CoreException e) { return e.Message; }
    }

    /// <summary>Uninstall an addon. The profiles it was counted for come off the licence unless some other installed addon covers them.</summary>
    public void RemoveAddon(Guid id)
    {
        // Verified with no licence, so a key is matched by the identifier it grants even after it
        // stops applying to this licence; a key that cannot be read at all has a null identifier
        // and is kept.
        addonKeys = addonKeys.Where(key => VerifiedId(key) != id).ToList();
        settings.Set("profileAddonKeys", addonKeys);

        // Profiles beyond the licence stay on the list but not open: the one on screen falls back to «Le mie finanze».
        if (Current is { } profile && !List.IsUsable(profile.Id, AllowedProfiles)) Reopen(null);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The identifier each installed key grants, or <c>null</c> once it no longer verifies.</summary>
    private static Guid? VerifiedId(string key)
    {
        try { return ProfileAddonKey.Verify(key, license: null, publicKey: null).Id; }
        catch (CoreException) { return null; }
    }
}
