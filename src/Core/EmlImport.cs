/*
 * Copies a MIME message file into local storage under a fixed folder, named by a UID derived from
 * its SHA-256 hash, then writes a JSON manifest beside it and indexes it. The file is first parsed
 * to reject non-messages and then hashed. When a UID is taken by different content, the UID is
 * bumped until a free slot or an identical copy is found, so re-importing the same file reuses its
 * existing path. Both the copy and the manifest are published by non-overwriting moves from
 * temporary files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MimeKit;

namespace DesktopMail.Core;

public static class EmlImport
{
    public const string Folder = "[Local] Imported mail";

    public static async Task<string> ImportAsync(string source, MessageStorage storage, MailIndex index,
        CancellationToken ct)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, useAsync: true);
        using (var parsed = await MimeMessage.LoadAsync(ParserOptions.Default, input, true, ct).ConfigureAwait(false))
        {
            // A zero-byte or non-MIME file begins with neither headers nor body.
            if (parsed.Headers.Count == 0 || parsed.Body is null)
                throw new InvalidDataException("File does not contain a MIME message.");
        }
        // Parsing consumed the stream, so it is rewound for hashing and again for the later copy.
        input.Position = 0;
        byte[] digest = await SHA256.HashDataAsync(input, ct).ConfigureAwait(false);
        string hash = Convert.ToHexString(digest);
        input.Position = 0;
        // The UID is the first 8 hex digits of the hash; e.g. a hash starting 0000002A gives 42,
        // and 0 is mapped to 1.
        uint uid = Convert.ToUInt32(hash[..8], 16); if (uid == 0) uid = 1;
        string path;
        while (true)
        {
            path = storage.FileFor(Folder, "1", uid);
            if (!File.Exists(path)) break;
            await using var collided = File.OpenRead(path);
            string existingHash = Convert.ToHexString(await SHA256.HashDataAsync(collided, ct).ConfigureAwait(false));
            // An identical existing file means the message was already imported, and its path is
            // reused.
            if (existingHash == hash) break;
            // Wraps from uint.MaxValue to 1, skipping 0.
            uid = uid == uint.MaxValue ? 1u : uid + 1u;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
        {
            // Use a unique partial file. The destination is never truncated and
            // every complete file is published with a non-overwriting move.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                 bufferSize: 64 * 1024, useAsync: true))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                    await output.FlushAsync(ct).ConfigureAwait(false);
                }
                await using (var complete = File.OpenRead(temp))
                {
                    string copiedHash = Convert.ToHexString(
                        await SHA256.HashDataAsync(complete, ct).ConfigureAwait(false));
                    // Re-hashing the copy catches a source that changed after it was first hashed.
                    if (copiedHash != hash) throw new InvalidDataException("Source changed during import.");
                }
                ct.ThrowIfCancellationRequested();
                // If another import published this path in the meantime, the move throws and the
                // finally block removes the partial file.
                File.Move(temp, path, overwrite: false);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        // input.Length is the size of the source that was hashed.
        var manifest = new MessageManifest(Folder, "1", uid, hash, input.Length, "original-eml-import");
        if (!File.Exists(path + ".json"))
        {
            // The same non-overwrite rule applies to the sidecar.
            string temp = path + ".json.tmp";
            try
            {
                await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(manifest), ct)
                    .ConfigureAwait(false);
                File.Move(temp, path + ".json", overwrite: false);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        // The folder is registered before the message is indexed into it.
        index.EnsureFolderIfMissing(Folder, "1");
        await index.IndexMessageAsync(manifest, path, ct).ConfigureAwait(false);
        return path;
    }
}
