/*
 * Caches the message list of each folder in one PST as JSON files, so lists can render without
 * rereading the store. The directory is named by a hash of the store path and each file by a hash
 * of the folder name. A cache is accepted only while the file's size and timestamps match those
 * captured at construction. Load and Save both check the source first, so a changed store raises
 * IOException. The adapter below uses reflection on XstReader to close its read stream and to drop
 * a message's cached fields.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using XstReader;

namespace DesktopMail.Core;

// Versioned per-store metadata for fast list rendering.
public sealed class PstMetadataCache
{
    /// <summary>
    /// _fingerprint is captured once, in the constructor, so every later check compares against the
    /// file state this instance first saw.
    /// </summary>
    private readonly string _source, _directory, _fingerprint;

    public PstMetadataCache(string source, string? directory = null)
    {
        _source = Path.GetFullPath(source);
        _fingerprint = Fingerprint();
        // Uppercasing before hashing gives paths that differ only in case, such as C:\Mail\a.pst
        // and c:\mail\A.PST, the same 64-character SHA-256 hex directory name.
        _directory = Path.Combine(directory ?? Path.Combine(Paths.ConfigDirectory, "pst-cache"), Hash(_source.ToUpperInvariant()));
    }
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    private string Fingerprint()
    {
        var info = new FileInfo(_source);
        // Length, last-write ticks and creation ticks are joined with colons, so a change to any
        // one of them fails ValidateSource.
        return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}:{info.CreationTimeUtc.Ticks}";
    }
    public void ValidateSource()
    {
        if (Fingerprint() != _fingerprint) throw new IOException("The PST has changed. Close and reopen this data file to refresh its cache.");
    }
    public PstCachedMessage[]? Load(string folder)
    {
        ValidateSource();
        try
        {
            string path = Path.Combine(_directory, Hash(folder) + ".json");
            if (!File.Exists(path)) return null;
            var cache = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path));
            // The cached list is returned only if it is version 1, carries this instance's
            // fingerprint, and every entry has a non-negative Index and non-null From, To and
            // Subject; otherwise null tells the caller to rebuild.
            return cache?.Version == 1 && cache.Fingerprint == _fingerprint && cache.Messages is { } messages &&
                   messages.All(m => m is not null && m.Index >= 0 && m.From is not null && m.To is not null && m.Subject is not null)
                ? messages : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
    public void Save(string folder, PstCachedMessage[] messages)
    {
        ValidateSource();
        Directory.CreateDirectory(_directory);
        // A unique temp name next to the target keeps concurrent saves from colliding, and readers
        // see either the old file or the complete new one.
        string final = Path.Combine(_directory, Hash(folder) + ".json"), temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally block removes the temp file whenever serialization or the move fails, so
        // partial files do not pile up.
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new CacheFile(1, _fingerprint, messages));
                // Flush(true) pushes the data to disk before the rename makes it visible.
                stream.Flush(true);
            }
            File.Move(temp, final, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private sealed record CacheFile(int Version, string Fingerprint, PstCachedMessage[] Messages);
}

// XstReader keeps an unexposed stream field. Isolate that dependency to one reviewed adapter.
public static class PstReaderLifetime
{
    /// <summary>
    /// The lookup runs in the static initializer, so a missing field surfaces as a
    /// TypeInitializationException on the first use of this class.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Stream = typeof(XstFile).GetField("_ReadStream", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
        ?? throw new NotSupportedException("The PST reader lifetime adapter requires review for this library version.");
    public static void Close(XstFile? file)
    {
        if (file is null) return;
        (Stream.GetValue(file) as IDisposable)?.Dispose();
        // Nulling the field after disposing it leaves no reference to the closed stream in the
        // XstFile.
        Stream.SetValue(file, null);
    }
    public static void ReleaseMessage(XstMessage message)
    {
        // DeclaredOnly hides inherited fields, so both XstMessage and its base XstElement are
        // scanned; names not found are skipped.
        foreach (Type type in new[] { typeof(XstMessage), typeof(XstElement) })
        foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            if (field.Name is "_Body" or "_NativeBody" or "_Recipients" or "_Properties" or "_Attachments" or "_SubNodeTreeProperties" or "SubNodeTreeProperties" or "<SubNodeTreeProperties>k__BackingField") field.SetValue(message, null);
    }
}
