/*
 * Keeps a per-account on-disk archive of IMAP messages as .eml files with JSON manifests beside
 * them, plus folders for pending and archived outgoing messages. DownloadAsync stores each message
 * at a path derived from folder, UIDVALIDITY and UID. It streams the message in chunks to a
 * temporary file, renames that file only when its length equals the server-reported size, and then
 * records a SHA-256 manifest. ReadManifests and VerifyAsync later walk those manifests and recheck
 * length and digest. SavePendingOutgoingAsync returns the path that MoveToOutgoingArchive later
 * takes.
 */
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopMail.Core;

public sealed class MessageStorage
{
    public string Root { get; }
    public string AccountEmail { get; }
    public bool MirroredMailbox { get; }
    /// <summary>
    /// With a bare local root, AccountEmail stays empty and MirroredMailbox stays false.
    /// </summary>
    public MessageStorage(string localRoot)
    {
        Root=Path.GetFullPath(localRoot);AccountEmail="";Directory.CreateDirectory(Root);
    }
    public MessageStorage(AccountSettings account)
    {
        AccountEmail=account.EmailAddress;
        MirroredMailbox=account.IsMicrosoft365;
        Root=StorageLayout.Resolve(account);
        StorageLayout.Initialize(account,Root);
    }
    /// <summary>The data directory whose "accounts" folder holds this account's folder.</summary>
    public string DataDirectory=>Path.GetFileName(Path.GetDirectoryName(Root)) is "accounts"?Path.GetDirectoryName(Path.GetDirectoryName(Root))!:Root;
    public string OutboxMimePath(string accountEmail,Guid id)=>new OutboxStore(this).MimePath(id);
    public string IndexPath=>Path.Combine(Root,"mail-index.db");
    public string MessagesPath=>Path.Combine(Root,"Messages");
    /// <summary>
    /// The same folder, UIDVALIDITY and UID always hash to the same path, so a repeated download
    /// finds the file already there. A hash starting "ab" lands in Messages/ab/.
    /// </summary>
    public string FileFor(string folder,string uidValidity,uint uid)
    {
        var hash=Hash(folder+"\n"+uidValidity+"\n"+uid);
        return Path.Combine(MessagesPath,hash[..2],hash+".eml");
    }
    public async Task<string> DownloadAsync(IMailFolder remoteFolder,UniqueId uid,string folder,string uidValidity,CancellationToken ct,uint? knownSize=null,Action<long,long>? byteProgress=null)
    {
        var destination=FileFor(folder,uidValidity,uid.Id);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The size comes from the caller, or else from a FETCH of the message's size. A missing or
        // zero size stops before anything is written.
        var expectedSize=knownSize??(await remoteFolder.FetchAsync([uid],MessageSummaryItems.Size,ct)).FirstOrDefault(s=>s.UniqueId==uid)?.Size;
        if(expectedSize is null or 0)throw new InvalidDataException("Server did not provide a nonzero RFC822 size; message was not archived.");
        // An existing file is not fetched again, but it still goes through the length check and
        // manifest step below.
        if(!File.Exists(destination))
        {
            const int chunk=4*1024*1024;
            // A unique suffix together with CreateNew keeps concurrent downloads of the same
            // message from sharing a temp file.
            var temp=destination+"."+Guid.NewGuid().ToString("N")+".partial";
            try
            {
                await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan))
                {
                    int offset=0;
                    var progressClock=Stopwatch.StartNew();
                    var buffer=ArrayPool<byte>.Shared.Rent(128*1024);
                    try
                    {
                        while(true)
                        {
                            ct.ThrowIfCancellationRequested();
                            // Each pass fetches up to 4 MiB starting at offset. For a 10 MiB
                            // message the passes return 4, 4 and 2 MiB.
                            await using var remote=await remoteFolder.GetStreamAsync(uid,offset,chunk,ct);
                            int got=0;
                            while(true)
                            {
                                int read=await remote.ReadAsync(buffer.AsMemory(0,buffer.Length),ct);
                                if(read<=0)break;
                                await output.WriteAsync(buffer.AsMemory(0,read),ct);
                                got+=read;
                                // Progress reports are throttled to at most one every 250 ms.
                                if(progressClock.ElapsedMilliseconds>=250){byteProgress?.Invoke(output.Position,expectedSize.Value);progressClock.Restart();}
                            }
                            // The loop ends when the written total reaches the expected size, or
                            // when a pass returns less than a full chunk.
                            if(output.Position==expectedSize.Value || got<chunk)break;
                            // offset is an int, so it is checked before adding to keep it from
                            // overflowing.
                            if(offset>int.MaxValue-chunk)throw new NotSupportedException("Single messages larger than 2 GB are not yet supported.");
                            offset+=got;
                        }
                    }
                    finally{ArrayPool<byte>.Shared.Return(buffer);}
                    await output.FlushAsync(ct);
                }
                // On a mismatch the throw leaves the temp file for the finally block to delete, so
                // no partial .eml is ever archived.
                if(new FileInfo(temp).Length!=expectedSize.Value)throw new InvalidDataException("Downloaded message size differs from the server. Partial file was not archived.");
                // The move does not overwrite, so it fails if the destination appeared in the
                // meantime.
                File.Move(temp,destination);
            }
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        var manifestPath=destination+".json";
        if(new FileInfo(destination).Length!=expectedSize.Value)throw new InvalidDataException("Existing archive size differs from the server. Existing EML was preserved for investigation.");
        // The manifest is written once, hashing the file as it sits on disk. It goes to a temp
        // file first and is then moved into place.
        if(!File.Exists(manifestPath))
        {
            await using var archive=File.OpenRead(destination);
            var digest=Convert.ToHexString(await SHA256.HashDataAsync(archive,ct));
            var manifestTemp=manifestPath+".tmp";
            try{await File.WriteAllTextAsync(manifestTemp,JsonSerializer.Serialize(new MessageManifest(folder,uidValidity,uid.Id,digest,expectedSize.Value,"original-imap")),ct);File.Move(manifestTemp,manifestPath,true);}
            finally{if(File.Exists(manifestTemp))File.Delete(manifestTemp);}
        }
        return destination;
    }
    /// <summary>
    /// Each pending message gets a random GUID name, and CreateNew refuses to reuse an existing
    /// file.
    /// </summary>
    public async Task<string> SavePendingOutgoingAsync(MimeMessage message,CancellationToken ct)
    {
        var folder=Path.Combine(Root,"OutgoingPending");Directory.CreateDirectory(folder);
        var file=Path.Combine(folder,Guid.NewGuid().ToString("N")+".eml");
        await using var stream=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous);
        await message.WriteToAsync(stream,ct);await stream.FlushAsync(ct);return file;
    }
    public string MoveToOutgoingArchive(string pendingPath)
    {
        var folder=Path.Combine(Root,"OutgoingArchive");Directory.CreateDirectory(folder);
        // The archived copy keeps the pending file name and overwrites any file with that name.
        var destination=Path.Combine(folder,Path.GetFileName(pendingPath));File.Move(pendingPath,destination,true);return destination;
    }
    public IEnumerable<(MessageManifest Manifest,string File)> ReadManifests()
    {
        if(!Directory.Exists(MessagesPath))yield break;
        foreach(var manifestPath in Directory.EnumerateFiles(MessagesPath,"*.eml.json",SearchOption.AllDirectories))
        {
            // Manifests that cannot be read or parsed are skipped without error.
            MessageManifest? manifest;try{manifest=JsonSerializer.Deserialize<MessageManifest>(File.ReadAllText(manifestPath));}catch(Exception ex) when(ex is IOException or JsonException){continue;}
            // Dropping the ".json" suffix gives the .eml path. Manifests whose .eml is gone are
            // skipped.
            var file=manifestPath[..^5];if(manifest is not null && File.Exists(file))yield return(manifest,file);
        }
    }
    public static async Task VerifyAsync(string file,MessageManifest manifest,CancellationToken ct)
    {
        await using var stream=File.OpenRead(file);
        // Each check runs only if the manifest carries that value. Reading Length does not move
        // the stream, so hashing still starts at byte zero.
        if(manifest.Bytes is { } bytes && stream.Length!=bytes)throw new InvalidDataException("Archive length check failed: "+Path.GetFileName(file));
        if(manifest.Sha256 is {Length:>0} checksum)
        {
            var actual=Convert.ToHexString(await SHA256.HashDataAsync(stream,ct));
            if(!actual.Equals(checksum,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Archive checksum failed: "+Path.GetFileName(file));
        }
    }
    /// <summary>
    /// Lowercase hex of the UTF-8 SHA-256, 64 characters long.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
