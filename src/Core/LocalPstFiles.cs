/*
 * Keeps two JSON files in the configuration directory, or in a directory passed in: a list of
 * manually opened PST paths and a map from path to display name. Each change reads the whole file,
 * edits it in memory, writes a .tmp copy flushed to disk, and then moves it over the original.
 * Paths are matched ignoring case in both files.
 */
using System.IO;
using System.Text.Json;
namespace DesktopMail.Core;

/// <summary>Records manually opened PST files and their display names.</summary>
public sealed class LocalPstFiles {
    private readonly string? _directory;
    public LocalPstFiles(string? directory = null) => _directory = directory;
    private string PathName => System.IO.Path.Combine(_directory ?? Paths.ConfigDirectory, "local-pst-files.json");
    private string NamesPath => System.IO.Path.Combine(_directory ?? Paths.ConfigDirectory, "local-pst-names.json");
    /// <summary>
    /// A missing file gives an empty map; the result is rebuilt with a case-insensitive comparer
    /// because deserialization creates a case-sensitive dictionary.
    /// </summary>
    private Dictionary<string, string> Names() => File.Exists(NamesPath) ? new(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(NamesPath)) ?? new(), StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Falls back to the file name without extension when no name has been stored.
    /// </summary>
    public string DisplayName(string path) => Names().TryGetValue(path, out var name) ? name : System.IO.Path.GetFileNameWithoutExtension(path);
    public void Rename(string path, string name) {
        name = name.Trim(); if (name.Length == 0 || name.Length > 100 || name.Any(char.IsControl)) throw new ArgumentException("Enter a name of 1–100 characters.");
        // The path need not appear in the PST list to receive a name.
        var names = Names(); names[path] = name; Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NamesPath)!);
        using (var file = new FileStream(NamesPath + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(file, names); file.Flush(true); }
        File.Move(NamesPath + ".tmp", NamesPath, true);
    }
    public IReadOnlyList<string> List() => File.Exists(PathName) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(PathName)) ?? Array.Empty<string>() : Array.Empty<string>();
    public void Add(string path) {
        path = System.IO.Path.GetFullPath(path);
        if (!File.Exists(path) || !System.IO.Path.GetExtension(path).Equals(".pst", StringComparison.OrdinalIgnoreCase)) throw new IOException("Select an existing PST file.");
        // Distinct keeps the first occurrence, so re-adding a listed path leaves the order
        // unchanged.
        Save(List().Append(path).Distinct(StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The argument is not made a full path, so it must match the stored full path apart from case.
    /// </summary>
    public void Remove(string path) => Save(List().Where(p => !p.Equals(path, StringComparison.OrdinalIgnoreCase)));
    private void Save(IEnumerable<string> paths) {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName)!);
        using (var file = new FileStream(PathName + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(file, paths.ToArray()); file.Flush(true); }
        File.Move(PathName + ".tmp", PathName, true);
    }
}
