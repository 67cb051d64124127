/*
 * Creates a uniquely named directory under the system temp path, writes named text files into it,
 * and deletes the whole tree on dispose.
 */
namespace LanraVia.Tests;

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanravia-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string File(string name, string text = "")
    {
        var path = System.IO.Path.Combine(Path, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // The existence check lets Dispose run twice without throwing.
        if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true);
    }
}
