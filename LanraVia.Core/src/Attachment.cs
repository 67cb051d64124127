using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>A file attached to a movement, kept in the profile's attachments folder under <see cref="StoredName"/>.</summary>
public sealed record Attachment(Guid Id, string FileName, string StoredName, long Size, DateTime AddedAt)
{
    public JsonObject ToJson() => J.Obj(
        ("id", J.Id(Id)), ("fileName", J.Str(FileName)), ("storedName", J.Str(StoredName)),
        ("size", JsonValue.Create(Size)), ("addedAt", J.Date(AddedAt)));

    public static Attachment FromJson(JsonObject json) => new(
        J.ReqId(json, "id"), J.ReqStr(json, "fileName"), J.ReqStr(json, "storedName"),
        (long)(J.GetDouble(json, "size") ?? 0), J.GetDate(json, "addedAt") ?? Cal.DistantPast);
}

/// <summary>
/// The attachments folder of a profile («Allegati»). An imported file waits in a pending folder
/// until the ledger that refers to it has been saved, then <see cref="Commit"/> moves it in.
/// </summary>
public sealed class AttachmentStore
{
    /// <summary>The largest file that can be attached: 25 MB, as ErrorCode.AttachmentTooLarge says.</summary>
    public const long MaxSize = 25L * 1024 * 1024;

    public AttachmentStore(string folder) => Folder = folder;

    public string Folder { get; }

    private string Pending => Path.Combine(Folder, ".in-attesa");

    /// <summary>Copies the file in as pending; throws CoreException for a folder or a file too large.</summary>
    public Attachment ImportFile(string path, DateTime now)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (Directory.Exists(path)) throw CoreException.Of(ErrorCode.AttachmentNotAFile, name);
        var size = new FileInfo(path).Length;
        if (size > MaxSize) throw CoreException.Of(ErrorCode.AttachmentTooLarge, name);
        var id = Guid.NewGuid();
        var stored = J.GuidText(id) + Path.GetExtension(name).ToLowerInvariant();
        Directory.CreateDirectory(Pending);
        var destination = Path.Combine(Pending, stored);
        File.Copy(path, destination);
        File.SetLastWriteTime(destination, now);
        return new Attachment(id, name, stored, size, now);
    }

    /// <summary>Where the file is now, committed or pending; null when it is in neither place.</summary>
    public string? PathFor(Attachment attachment) =>
        new[] { Path.Combine(Folder, attachment.StoredName), Path.Combine(Pending, attachment.StoredName) }.FirstOrDefault(File.Exists);

    /// <summary>Moves the pending file of the attachment into the folder; nothing to do when it is already there.</summary>
    public void Commit(Guid attachmentId)
    {
        foreach (var file in FilesOf(Pending, attachmentId))
            File.Move(file, Path.Combine(Folder, Path.GetFileName(file)), overwrite: true);
    }

    public bool Exists(Guid attachmentId) => FilesOf(Folder, attachmentId).Any();

    /// <summary>
    /// Deletes the files no attachment in <paramref name="kept"/> refers to. Pending files younger
    /// than a day are spared, since a draft open elsewhere may still be using them.
    /// </summary>
    public void RemoveOrphans(IEnumerable<Attachment> kept, DateTime now)
    {
        var names = kept.Select(item => item.StoredName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files(Folder))
            if (!names.Contains(Path.GetFileName(file))) File.Delete(file);
        foreach (var file in Files(Pending))
            if (!names.Contains(Path.GetFileName(file)) && File.GetLastWriteTime(file) < now.AddDays(-1)) File.Delete(file);
    }

    private static IEnumerable<string> Files(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder) : [];

    private static IEnumerable<string> FilesOf(string folder, Guid id) =>
        Files(folder).Where(file => Path.GetFileName(file).StartsWith(J.GuidText(id), StringComparison.OrdinalIgnoreCase));
}
