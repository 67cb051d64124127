using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// Managed profile repository: for each profile a dedicated folder with that profile's movements and
/// attachments. Without a profile, paths like the legacy flat layout are used.
/// </summary>
public sealed class ProfileStore
{
    public ProfileStore(string root) { Root = root; }

    public string Root { get; }

    public static string DefaultRoot => LedgerStore.DefaultRoot;

    internal string ListPath => Path.Combine(Root, "profili.json");

    /// <summary>Profile data folder (the ledger store root when <paramref name="id"/> is null).</summary>
    public string FolderFor(Guid? id) => id is { } guid
        ? Path.Combine(Root, "Profili", J.GuidText(guid))
        : Root;

    public LedgerStore LedgerStoreFor(Guid? id) => new(Path.Combine(FolderFor(id), "movimenti.json"));

    public AttachmentStore AttachmentStoreFor(Guid? id) => new(Path.Combine(FolderFor(id), "Allegati"));

    public ProfileList Load()
    {
        // A missing list file means no profiles yet, not an error.
        if (!File.Exists(ListPath)) return new();
        var root = (JsonNode.Parse(File.ReadAllBytes(ListPath)) as JsonObject)
            ?? throw new FormatException("profili.json non valido");
        return new(J.GetList(root, "profiles", ManagedProfile.FromJson));
    }

    public void Save(ProfileList list)
    {
        var root = J.Obj(("version", J.Int(1)), ("profiles", J.Arr(list.Profiles, p => p.ToJson())));
        // Written atomically so a failed save leaves the previous profile list in place.
        FileUtil.WriteAtomic(ListPath, System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(J.Pretty)));
    }

    /// <summary>Removes a profile's data folder: through the given recycle bin callback, otherwise
    /// deleted permanently.</summary>
    public void MoveToTrash(Guid id, Action<string>? moveToRecycleBin = null)
    {
        var folder = FolderFor(id);
        // A profile that never stored data has no folder; removing it is a no-op.
        if (!Directory.Exists(folder)) return;
        if (moveToRecycleBin is not null) moveToRecycleBin(folder);
        else Directory.Delete(folder, recursive: true);
    }
}
