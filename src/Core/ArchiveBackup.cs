using System.Security.Cryptography;
using System.Text.Json;

namespace DesktopMail.Core;

/// <summary>
/// Backup and restore of an account's data folder. A backup is a plain copy of the folder with a
/// manifest of every file's length and SHA-256; BACKUP-COMPLETE.json is written last, so a folder
/// without it is an unfinished backup.
/// </summary>
public static class ArchiveBackup
{
    private const string ManifestName = "BACKUP-MANIFEST.json";
    private const string CompleteName = "BACKUP-COMPLETE.json";

    private sealed record Entry(string Path, long Bytes, string Sha256);

    public static async Task CreateAsync(MessageStorage storage, string destination, IProgress<string>? progress, CancellationToken ct)
    {
        var root = Path.GetFullPath(storage.Root);
        destination = Path.GetFullPath(destination);
        if (destination.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(destination, root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a backup destination outside the mail data folder.");
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Back up into a new folder.");
        // Pooled connections may hold the index open; the copy needs its files at rest.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(destination);
        var entries = new List<Entry>();
        foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            ct.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(root, file);
            var target = Within(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                await input.CopyToAsync(output, ct);
            entries.Add(new Entry(relative.Replace('\\', '/'), new FileInfo(target).Length, await HashAsync(target, ct)));
            if (entries.Count % 500 == 0) progress?.Report($"Backed up {entries.Count:N0} files…");
        }
        await File.WriteAllTextAsync(Path.Combine(destination, ManifestName), JsonSerializer.Serialize(entries), ct);
        await File.WriteAllTextAsync(Path.Combine(destination, CompleteName), JsonSerializer.Serialize(new
        {
            AccountDirectory = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)),
            Created = DateTimeOffset.Now,
            Files = entries.Count
        }), ct);
        progress?.Report($"Backed up {entries.Count:N0} files.");
    }

    /// <summary>Reads every file of a finished backup back against its manifest; returns how many
    /// files it holds.</summary>
    public static async Task<int> VerifyAsync(string backup, IProgress<string>? progress, CancellationToken ct)
    {
        if (!File.Exists(Path.Combine(backup, CompleteName))) throw new InvalidDataException("This folder is not a completed backup.");
        var entries = JsonSerializer.Deserialize<Entry[]>(await File.ReadAllTextAsync(Path.Combine(backup, ManifestName), ct))
            ?? throw new InvalidDataException("The backup manifest is unreadable.");
        int verified = 0;
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            var file = Within(backup, entry.Path);
            if (!File.Exists(file) || new FileInfo(file).Length != entry.Bytes || await HashAsync(file, ct) != entry.Sha256)
                throw new InvalidDataException("Backup file is missing or changed: " + entry.Path);
            if (++verified % 500 == 0) progress?.Report($"Verified {verified:N0} of {entries.Length:N0} files…");
        }
        return verified;
    }

    /// <summary>Copies a verified backup into a new folder; the copy is checked file by file and
    /// appears under its final name only once complete. Returns how many files it restored.</summary>
    public static async Task<int> RestoreAsync(string backup, string target, IProgress<string>? progress, CancellationToken ct)
    {
        await VerifyAsync(backup, progress, ct);
        target = Path.GetFullPath(target);
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("Restore into a new folder; the target already exists.");
        var entries = JsonSerializer.Deserialize<Entry[]>(await File.ReadAllTextAsync(Path.Combine(backup, ManifestName), ct))!;
        var staging = target + ".restoring";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        int restored = 0;
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            var output = Within(staging, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.Copy(Within(backup, entry.Path), output);
            if (await HashAsync(output, ct) != entry.Sha256) throw new InvalidDataException("Restored file differs from the backup: " + entry.Path);
            if (++restored % 500 == 0) progress?.Report($"Restored {restored:N0} of {entries.Length:N0} files…");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(staging, target);
        return restored;
    }

    /// <summary>A backup's account folder name, accepted only as one plain folder name.</summary>
    public static string AccountDirectoryName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new InvalidDataException("The backup names an unsafe account folder.");
        return name;
    }

    /// <summary>A relative path resolved inside root; a path that leads out of root is refused.</summary>
    public static string Within(string root, string relative)
    {
        var baseDirectory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(baseDirectory, relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
        if (Path.IsPathRooted(relative) || !full.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Unsafe path in archive: " + relative);
        return full;
    }

    private static async Task<string> HashAsync(string file, CancellationToken ct)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
}
