using System.Globalization;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>One copy of the data file and its attachments, taken at <see cref="Date"/>.</summary>
public sealed record BackupInfo(string Folder, DateTime Date, Guid? ProfileId, string? ProfileName);

/// <summary>The managed profile a copy belongs to; copies without an owner are of the main finances.</summary>
public sealed record BackupOwner(Guid ProfileId, string ProfileName)
{
    public BackupOwner(ManagedProfile profile) : this(profile.Id, profile.DisplayName) { }
}

/// <summary>
/// The backup folder: dated copies of movimenti.json and of the attachments folder, each in a
/// folder of its own, kept apart per profile (under «Profili/&lt;id&gt;»), the last <see cref="Kept"/> of each.
/// </summary>
public sealed class BackupStore
{
    private const string Stamp = "yyyy-MM-dd HH-mm-ss-fff";

    /// <summary>How many copies are kept for each profile (and for the main finances); older ones go.</summary>
    public const int Kept = 10;

    public BackupStore(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>«LanraVia/Backup» in the documents folder; null where there is no documents folder.</summary>
    public static string? DefaultFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } documents
            ? Path.Combine(documents, "LanraVia", "Backup")
            : null;

    private string FolderOf(Guid? profileId) =>
        profileId is { } id ? Path.Combine(Folder, "Profili", J.GuidText(id)) : Folder;

    /// <summary>Whether the latest copy is older than <paramref name="minAgeSeconds"/>, or there is none.</summary>
    public bool NeedsBackup(DateTime now, double minAgeSeconds, Guid? profileId) =>
        List(profileId).FirstOrDefault() is not { } latest || (now - latest.Date).TotalSeconds >= minAgeSeconds;

    public void MakeBackup(string dataFile, string? attachmentsFolder, DateTime now, BackupOwner? owner)
    {
        var target = Path.Combine(FolderOf(owner?.ProfileId), now.ToString(Stamp, CultureInfo.InvariantCulture));
        Directory.CreateDirectory(target);
        File.Copy(dataFile, Path.Combine(target, "movimenti.json"));
        if (attachmentsFolder is not null && Directory.Exists(attachmentsFolder))
            FileUtil.CopyDirectory(attachmentsFolder, Path.Combine(target, "Allegati"));
        // Written last: a copy cut short has no backup.json and is not listed.
        File.WriteAllText(Path.Combine(target, "backup.json"),
            J.Obj(("profileName", J.OptStr(owner?.ProfileName))).ToJsonString(J.Pretty));
    }

    /// <summary>
    /// The complete copies of the profile (or of the main finances), newest first. Copies past the
    /// last <see cref="Kept"/> are removed here rather than when a copy is made, so the safety copy
    /// taken before a restore never removes the copy being restored.
    /// </summary>
    public List<BackupInfo> List(Guid? profileId)
    {
        var folder = FolderOf(profileId);
        if (!Directory.Exists(folder)) return [];
        var result = new List<BackupInfo>();
        foreach (var directory in Directory.GetDirectories(folder))
        {
            var info = Path.Combine(directory, "backup.json");
            if (!DateTime.TryParseExact(Path.GetFileName(directory), Stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || !File.Exists(info) || !File.Exists(Path.Combine(directory, "movimenti.json"))) continue;
            string? name;
            // An unreadable description costs the copy its name, not its place in the list.
            try { name = JsonNode.Parse(File.ReadAllText(info)) is JsonObject json ? J.GetStr(json, "profileName") : null; }
            catch (System.Text.Json.JsonException) { name = null; }
            result.Add(new BackupInfo(directory, date, profileId, name));
        }
        result = result.OrderByDescending(item => item.Date).ToList();
        foreach (var old in result.Skip(Kept))
        {
            try { Directory.Delete(old.Folder, recursive: true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return result.Take(Kept).ToList();
    }

    /// <summary>Puts the copy's data file and attachments in place of the current ones.</summary>
    public void Restore(BackupInfo backup, string dataFile, string attachmentsFolder)
    {
        FileUtil.WriteAtomic(dataFile, File.ReadAllBytes(Path.Combine(backup.Folder, "movimenti.json")));
        if (Directory.Exists(attachmentsFolder)) Directory.Delete(attachmentsFolder, recursive: true);
        var attachments = Path.Combine(backup.Folder, "Allegati");
        if (Directory.Exists(attachments)) FileUtil.CopyDirectory(attachments, attachmentsFolder);
    }
}
