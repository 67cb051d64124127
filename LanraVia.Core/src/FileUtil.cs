/*
 * Writes files through a uniquely named temporary file in the target's directory, which is flushed
 * and then moved over the target, and copies directory trees recursively.
 */
namespace LanraVia.Core;

public static class FileUtil
{
    /// <summary>Atomic save through a sibling temporary file.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The GUID keeps the temporary name unique, and staying in the target's directory keeps
        // the final move on one volume.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists, so this deletes it only when
            // writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Plain recursive copy of a directory; skips nothing.</summary>
    public static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // File.Copy without overwrite throws if the destination already has a file of that name.
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (var directory in Directory.EnumerateDirectories(source))
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
}
